/*
 * Holds the two save event name constants: save and save_as.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class SaveEvents
{
  public const string Save = "save";
  public const string SaveAs = "save_as";
}
