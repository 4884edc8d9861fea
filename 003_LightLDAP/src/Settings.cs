using Sitecore.Data;
using Sitecore.Diagnostics;

namespace LightLDAP
{
  /// <summary>
  /// The static class incapsulating the <see cref="Sitecore.Configuration.Settings"/> calls
  /// and defines the defalt values for every setting
  /// </summary>
  public static class Settings
  {
    /// <summary> 
    /// Gets a value indicating whether debug should be logged on </summary>
    /// <value><c>true</c> if debug; otherwize, <c>false</c>.</value>
    public static bool Debug
    {
      get
      {
        // Defaults to false when the setting is missing.
        return Sitecore.Configuration.Settings.GetBoolSetting("LDAP.Debug", false);
      }
    }

    /// <summary>
    /// Gets a value indicating whether indirect membership should be resolved.
    /// </summary>
    /// <value><c>true</c> resolve indirect membership; otherwise, <c>false</c>.</value>
    public static bool IndirectMembership
    {
      get
      {
        return Sitecore.Configuration.Settings.GetBoolSetting("LDAP.IncludeIndirectMembership", false);
      }
    }

    /// <summary>
    /// Gets the default profile item id.
    /// </summary>
    /// <value>The default profile item id.</value>
    public static string DefaultProfileItemId
    {
      get
      {
        // An empty result means no default profile. A non-empty value that does not parse as an ID
        // is logged and also turned into an empty string.
        string result = Sitecore.Configuration.Settings.GetSetting("LDAP.DefaultProfile", string.Empty);

        ID temp;
        if (!string.IsNullOrEmpty(result) && !ID.TryParse(result, out temp))
        {
          Log.Warn("LDAP.DefaultProfileItemId: The provided value is not a valid ID", typeof(Settings));
          result = string.Empty;
        }

        return result;
      }
    }
  }
}
