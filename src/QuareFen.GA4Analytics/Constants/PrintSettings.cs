/*
 * String values telling whether print settings were default or custom.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class PrintSettings
{
  public const string Default = "default";
  public const string Custom = "custom";
}
