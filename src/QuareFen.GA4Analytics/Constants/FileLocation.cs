/*
 * String values for file location: local folder, mobi_drive, or temp.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class FileLocation
{
  public const string LocalFolder = "local_folder";
  public const string MobiDrive = "mobi_drive";
  public const string Temp = "temp";
}
