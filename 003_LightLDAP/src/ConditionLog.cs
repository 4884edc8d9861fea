namespace LightLDAP
{
  /// <summary>
  /// The static class, consists the set on logging methods
  /// with the regards to the verbosity settings <see cref="Settings.Debug"/>
  /// </summary>
  public static class ConditionLog
  {
    /// <summary>
    /// Logs the debug message with the defined <paramref name="messageFormat"/> depending on if
    /// <see cref="Settings.Debug"/> is true
    /// </summary>
    /// <param name="messageFormat">The message format expression</param>
    /// <param name="args">The message format args.</param>
    public static void Debug(string messageFormat, params object[] args)
    {
      // Reads the setting on every call, so a change to LDAP.Debug applies without a restart.
      Debug(messageFormat, Settings.Debug, args);
    }

    /// <summary>
    /// Logs the debug message with the defined <paramref name="messageFormat"/> depending on if
    /// <paramref name="logVerbosely"/> is true
    /// </summary>
    /// <param name="messageFormat">The message format expression</param>
    /// <param name="logVerbosely">if set to <c>true</c> log verbosely.</param>
    /// <param name="args">The message format args.</param>
    private static void Debug(string messageFormat, bool logVerbosely, params object[] args)
    {
      if (logVerbosely)
      {
        // String.Format is applied only when logging is enabled, so a format/argument mismatch
        // stays hidden while debug is off.
        Sitecore.Diagnostics.Log.Debug(string.Format(messageFormat, args));
      }
    }

    /// <summary>
    /// Logs the debug message depending on if
    /// <see cref="Settings.Debug"/> is true
    /// </summary>
    /// <param name="message">The message.</param>
    public static void Debug(string message)
    {
      Debug(message, Settings.Debug);
    }

    /// <summary>
    /// Logs the debug message depending on if
    /// <paramref name="logVerbosely"/> is true
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="logVerbosely">if set to <c>true</c> logging verbosely.</param>
    private static void Debug(string message, bool logVerbosely)
    {
      if (logVerbosely)
      {
        Sitecore.Diagnostics.Log.Debug(message);
      }
    }
  }
}
