/*
 * Hosts the BepInEx plugin that owns the shared list of tweaks and drives it through Unity's
 * lifecycle. Awake publishes the static logger and instance and creates the separate tweak config
 * file, which tweak constructors read, so tweaks can only be built after it has run. Start applies
 * each tweak whose stored toggle is on, then starts networking. Update and OnGUI run every frame:
 * they refresh the lobby warning and, when live tweaking is on, read the keybinds that step
 * through, toggle or reload tweaks.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using LLBT.Tweaks;

namespace LLBT {
    [BepInPlugin(PluginInfos.PLUGIN_ID, PluginInfos.PLUGIN_NAME, PluginInfos.PLUGIN_VERSION)]
    [BepInDependency(LLBML.PluginInfos.PLUGIN_ID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ModMenu.PluginInfos.PLUGIN_ID, BepInDependency.DependencyFlags.SoftDependency)]
    public class LLBTweaker : BaseUnityPlugin {
        /// <summary>
        /// Plugin-level logger; tweaks log through TweakLog instead, a separate "Tweaks" source
        /// that TweakBase.Logger returns.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        internal static ManualLogSource TweakLog { get; private set; }

        /// <summary>
        /// Set in Awake; AddTweak and every tweak constructor reach the plugin through it, so they
        /// fail if used before Awake.
        /// </summary>
        internal static LLBTweaker Instance { get; private set; }

        /// <summary>
        /// Separate TweakConfigs.cfg holding tweak toggles and settings, kept apart from the
        /// plugin's own Config, which holds keybinds and general options.
        /// </summary>
        internal ConfigFile TweakConfig { get; private set; }
        /// <summary>
        /// Filled by AddTweak; list order is the order the cycle keys step through.
        /// </summary>
        internal List<TweakBase> tweaks = new List<TweakBase>();
        /// <summary>
        /// Index into tweaks for live tweaking, kept in 0..Count-1 by the wraparound in
        /// HandleLiveTweaking.
        /// </summary>
        int currentTweakIndex;

        internal ConfigEntry<KeyCode> cycleTweaksNextKey;
        internal ConfigEntry<KeyCode> cycleTweaksPreviousKey;
        internal ConfigEntry<bool> enableLiveTweaking;
        internal ConfigEntry<bool> restoreConfigsOnEnteringLobby;
        internal ConfigEntry<KeyCode> reloadTweaksStateKey;
        internal ConfigEntry<KeyCode> toggleCurrentTweakKey;

        /// <summary>
        /// Recomputed every frame by Network.OnUpdate while in an online lobby and cleared
        /// everywhere else.
        /// </summary>
        internal bool showVanillaWarning = false;

        private void Awake() {
            Log = this.Logger;
            Instance = this;
            Logger.LogInfo("Hello, world!");

            InitConfigs();

            TweakLog = BepInEx.Logging.Logger.CreateLogSource("Tweaks");
            // The second argument makes BepInEx write the file on creation if it is missing.
            TweakConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "TweakConfigs.cfg"), true, Info.Metadata);
        }

        private void Start() {
            // With saving on set turned off, toggles changed by keys, DisableAll or the host's
            // lobby payload stay in memory only, so ReloadAllTweaksStates can bring back what is
            // on disk.
            TweakConfig.SaveOnConfigSet = false;
            // For example, a tweak whose TweakToggles entry is false fails ShouldPatch and stays
            // unapplied.
            foreach (var tweak in tweaks.Where(tweak => tweak.ShouldPatch())) {
                Logger.LogDebug("Applying tweak " + tweak.ID);
                tweak.Enable();
            }

            Network.Init();
            LLBML.Utils.ModDependenciesUtils.RegisterToModMenu(this.Info);
        }

        private void Update() {
            if (LLBML.States.GameStates.IsInOnlineLobby()) {
                Network.OnUpdate();
            }
            else {
                showVanillaWarning = false;
            }

            // The count check keeps HandleLiveTweaking from indexing an empty list.
            if (enableLiveTweaking.Value && tweaks.Count > 0) {
                HandleLiveTweaking();
            }
        }

        private void OnGUI() {
            // The style is rebuilt on every OnGUI call, which Unity can make several times per
            // frame.
            var debugStyle = new GUIStyle {
                fontStyle = FontStyle.Bold,
                fontSize = 24,
                normal = { textColor = Color.red }
            };
            if (showVanillaWarning) {
                GUI.Label(new Rect(20, 80, 600, 25), "Warning: not every player runs LLBTweaker, this lobby will play without tweaks.", debugStyle);
            }
            // Returning here on an empty list keeps tweaks[currentTweakIndex] from throwing.
            if (!enableLiveTweaking.Value || tweaks.Count == 0) return;

            var currentTweak = tweaks[currentTweakIndex];
            GUI.Label(new Rect(20, 20, 400, 25), "Current Tweak: " + currentTweak.Name, debugStyle);
            GUI.Label(new Rect(20, 50, 200, 25), "Is Tweak Enabled: " + currentTweak.IsEnabled, debugStyle);
        }

        private void HandleLiveTweaking() {
            if (Input.GetKeyDown(toggleCurrentTweakKey.Value)) {
                // Online, only player 0 in a lobby may toggle; the state is then re-sent so peers
                // get the new set through OnSendLobbyState. Offline, anyone may toggle.
                if (LLBML.Networking.NetworkApi.IsOnline) {
                    LLBML.Players.Player player = LLBML.Players.Player.GetLocalPlayer();
                    if (player.nr == 0 && LLBML.States.GameStates.IsInLobby()) {
                        tweaks[currentTweakIndex].Toggle();
                        LLBML.States.GameStatesLobbyUtils.SendPlayerState(player);
                    }
                }
                else tweaks[currentTweakIndex].Toggle();
            }

            if (Input.GetKeyDown(cycleTweaksPreviousKey.Value)) {
                // Wraps backward: with 3 tweaks, index 0 goes to -1 and then to 2.
                currentTweakIndex--;
                if (currentTweakIndex < 0) {
                    currentTweakIndex = tweaks.Count - 1; // Cycle to the last tweak
                }
            }
            if (Input.GetKeyDown(cycleTweaksNextKey.Value)) {
                // Wraps forward: with 3 tweaks, index 2 goes to 3 and then back to 0.
                currentTweakIndex++;
                if (currentTweakIndex >= tweaks.Count) {
                    currentTweakIndex = 0; // Cycle back to the first tweak
                }
            }

            if (Input.GetKeyDown(reloadTweaksStateKey.Value)) {
                ReloadAllTweaksStates();
            }
        }

        /// <summary>
        /// Only registers the tweak; tweaks added after Start are not applied until something calls
        /// Enable, Toggle or Reload on them.
        /// </summary>
        public static void AddTweak(TweakBase tweak) {
            Instance.tweaks.Add(tweak);
        }

        /// <summary>
        /// Each Disable clears the tweak's stored toggle in memory as well as unpatching it.
        /// </summary>
        internal void DisableAll() {
            Logger.LogDebug("Disabling all tweaks.");
            foreach (var tweak in tweaks) {
                tweak.Disable();
            }
        }

        internal void ReloadAllTweaksStates() {
            // The file is re-read first, so each tweak's Reload re-applies from the values on disk
            // rather than from in-memory changes.
            TweakConfig.Reload();
            Logger.LogDebug("Reloading all tweaks states.");
            foreach (var tweak in tweaks) {
                tweak.Reload();
            }
        }

        private void InitConfigs() {
            toggleCurrentTweakKey = Config.Bind("Keybinds", "toggleCurrentTweak", KeyCode.Backslash);
            cycleTweaksNextKey = Config.Bind("Keybinds", "cycleTweaksNext", KeyCode.LeftBracket);
            cycleTweaksPreviousKey = Config.Bind("Keybinds", "cycleTweaksPrevious", KeyCode.RightBracket);
            reloadTweaksStateKey = Config.Bind("Keybinds", "reloadTweaksState", KeyCode.Backspace);

            // Bound only for its "modmenu_header" tag; the returned entry is discarded.
            _ = Config.Bind("General", "headerGeneral", "General:",
                new ConfigDescription("", null, "modmenu_header"));
            enableLiveTweaking = Config.Bind("General", "enableLiveTweaking", false);
            // Read by Network.OnLobbyEnteredHandler to restore file values on each lobby entry.
            restoreConfigsOnEnteringLobby = Config.Bind("General", "restoreConfigsOnEnteringLobby", false);
        }
    }
}
