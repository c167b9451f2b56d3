/*
 * Holds the name, ID and version constants for the plugin attribute.
 */
namespace LLBT {
    public static class PluginInfos {
        public const string PLUGIN_NAME = "LLBTweaker";
        public const string PLUGIN_ID = "fr.dramelia.plugins.llb.llbtweaker";

        public const string PLUGIN_VERSION = "0.1.3";
    }
}
