/*
 * Holds the measurement id, API secret and debug flag for sending events; null strings throw
 * ArgumentNullException, while empty strings are accepted.
 */
namespace QuareFen.GA4Analytics;

public sealed class TransportConfig
{
  public string MeasurementId { get; }
  public string ApiSecret { get; }
  public bool Debug { get; }

  public TransportConfig(string measurementId, string apiSecret, bool debug = false)
  {
    this.MeasurementId = measurementId ?? throw new ArgumentNullException(nameof(measurementId));
    this.ApiSecret = apiSecret ?? throw new ArgumentNullException(nameof(apiSecret));
    this.Debug = debug;
  }
}
