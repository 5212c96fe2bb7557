/*
 * Holds the one event name constant, print, for print events.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class PrintEvents
{
  public const string Print = "print";
}
