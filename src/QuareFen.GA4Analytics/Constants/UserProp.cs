/*
 * Holds string keys for user properties: locale and referrer, storage tier and size, operating
 * system and device details, and screen resolution.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class UserProp
{
  public const string Country = "country";
  public const string Language = "language";
  public const string Referrer = "referrer";
  public const string StorageTier = "storage_tier";
  public const string StorageSize = "storage_size";

  public const string OS = "os";
  public const string OSVersion = "os_version";
  public const string Manufacturer = "manufacturer";
  public const string Model = "model";

  public const string OSSystemType = "os_system_type";
  public const string DeviceForm = "device_form";
  public const string ScreenResolution = "screen_resolution";
}
