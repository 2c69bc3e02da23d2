namespace RealBackroomsPatch {
    // This is here for the sake of "BepInPlugin"
    public static class PluginInfo {
        /// <summary>
        /// Keep this GUID stable; BepInEx identifies the plugin by it.
        /// </summary>
        public const string PLUGIN_GUID = "ZaldaNix.RealBackroomsPatch";
        public const string PLUGIN_NAME = "RealBackroomsPatch";
        public const string PLUGIN_VERSION = "1.1.0";
    }
}
