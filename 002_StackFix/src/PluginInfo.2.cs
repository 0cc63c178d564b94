namespace StackFix {
  /// <summary>
  /// Plugin identity constants.
  /// </summary>
  public static class PluginInfo {
    public const string PLUGIN_GUID = "com.solnoto.stackfix";
    public const string PLUGIN_NAME = "Stack Fix";
    public const string PLUGIN_VERSION = "1.0.1";
  }
}
