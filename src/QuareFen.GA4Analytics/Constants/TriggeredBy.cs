/*
 * String values for what triggered an open or save, grouped into open event, save event and file
 * menu.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class TriggeredBy
{
  // Open event
  public const string NewBlank = "new_blank";
  public const string NewTemplate = "new_template";
  public const string Existing = "existing";

  // Save event
  public const string SaveButton = "save_button";
  public const string CloseInstance = "close_instance";

  // File menu
  public const string FileMenu = "file_menu";
  public const string Share = "share";
  public const string AutoSave = "autosave";
}
