/*
 * Contract for sending one event with a config and a timeout.
 */
namespace QuareFen.GA4Analytics;

public interface IBlockingEventSender
{
  void Send(EventRequest request, TransportConfig config, TimeSpan timeout);
}
