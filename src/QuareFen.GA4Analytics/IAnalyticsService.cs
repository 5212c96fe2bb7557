/*
 * Contract for sending events and pausing or resuming tracking; disposable.
 */
namespace QuareFen.GA4Analytics;

public interface IAnalyticsService : IDisposable
{
  void SendEvent(EventRequest request, TransportConfig config);

  void ResumeTracking();
  void PauseTracking();
}
