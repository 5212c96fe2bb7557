/*
 * Holds the one event name constant, file_open, for open events.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class OpenEvents
{
  public const string FileOpen = "file_open";
}
