// Stand-in for ModMenu: only its plugin ID, which LLBTweaker names as a soft dependency.
namespace ModMenu {
    public static class PluginInfos {
        public const string PLUGIN_ID = "ModMenu";
    }
}
