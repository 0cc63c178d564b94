namespace StackFix
{
    /// <summary>
    /// Plugin identity constants.
    /// Keep PLUGIN_GUID stable, because chainloader lookups go by this string.
    /// </summary>
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "com.solnoto.stackfix";
        public const string PLUGIN_NAME = "Stack Fix";
        public const string PLUGIN_VERSION = "2.6.1";
    }
}
