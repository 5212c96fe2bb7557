/*
 * Holds the string keys used as event parameter names, grouped by comments into session, access,
 * download, license purchase and first-open installation context.
 */
namespace QuareFen.GA4Analytics.Constants;

public static class EventParameter
{
  /// <summary>
  /// These are compile-time constants, so another assembly that uses them keeps the old key until
  /// that assembly is rebuilt.
  /// </summary>
  public const string EngagementTimeMsec = "engagement_time_msec";
  public const string SessionId = "session_id";

  public const string Module = "module";

  // Session
  public const string EngagedSessionEvent = "engaged_session_event";

  // Access
  public const string SessionEngaged = "session_engaged";
  public const string Channel = "channel";
  public const string AbTestGroup = "ab_test_group";
  public const string LoggedIn = "logged_in";
  public const string AppVersion = "app_version";
  public const string ApplicationId = "application_id";
  public const string UpdateChannel = "updateChannel";

  // Access - download
  public const string DeploymentType = "deployment_type";
  public const string DownloadWebSite = "download_web_site";
  public const string DownloadPagePath = "download_page_path";

  // Access - license purchase
  public const string LicenseLevel = "license_level";

  // Access - first open installation context
  public const string InstallationSource = "installation_source";
  /// <summary>
  /// The sent key is the short form iid, so code that reads the payload must look for iid.
  /// </summary>
  public const string InstallationId = "iid";
}
