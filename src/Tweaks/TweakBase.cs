/*
 * Defines the lifecycle every tweak follows: a stored toggle in the tweak config file says what is
 * wanted, IsEnabled says what is applied, and UpdateState reconciles the two through the
 * subclass's DoPatch or DoUnpatch. Extra settings registered with AddConfig travel with the toggle
 * through ConfigToJson and LoadJsonConfig, which is how the host's lobby payload reaches each
 * tweak. The two structs give the JSON shape of that payload.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;

namespace LLBT.Tweaks {
    public abstract class TweakBase {
        public static ManualLogSource Logger => LLBTweaker.TweakLog;
        /// <summary>
        /// Both accessors go through LLBTweaker, so tweaks must be constructed after the plugin's
        /// Awake.
        /// </summary>
        protected static ConfigFile Config => LLBTweaker.Instance.TweakConfig;

        public string ID { get; protected set; }
        public string Name { get; protected set; }
        /// <summary>
        /// Set only by subclasses, after a patch actually succeeds or is undone.
        /// </summary>
        public bool IsEnabled { get; protected set; }

        protected ConfigEntry<bool> tweakEnabled;
        public Dictionary<ConfigDefinition, ConfigEntryBase> tweakConfigs;

        protected TweakBase(string tweakID, string tweakName) {
            ID = tweakID;
            Name = tweakName;

            // Binding the same ID twice returns the same entry, so tweaks sharing an ID share one
            // toggle.
            tweakEnabled = Config.Bind("TweakToggles", tweakID, true);
            tweakConfigs = new Dictionary<ConfigDefinition, ConfigEntryBase>();

            Logger.LogInfo($"{ID} settedUp");
        }

        /// <summary>
        /// Toggle on and not applied gives ShouldPatch; applied and toggle off gives ShouldUnpatch.
        /// </summary>
        public bool ShouldPatch() => !IsEnabled && tweakEnabled.Value;
        public bool ShouldUnpatch() => IsEnabled && !tweakEnabled.Value;

        public void UpdateState() {
            // At most one of the two checks can hold, so one call patches, unpatches or does
            // nothing.
            if (ShouldPatch()) DoPatch();
            if (ShouldUnpatch()) DoUnpatch();
        }

        public void Enable() {
            tweakEnabled.Value = true;
            UpdateState();
        }

        public void Disable() {
            tweakEnabled.Value = false;
            UpdateState();
        }

        public void Toggle() {
            tweakEnabled.Value = !tweakEnabled.Value;
            UpdateState();
        }

        public void Reload() {
            // Forcing an unpatch first makes a tweak that stays on re-apply, picking up changed
            // settings.
            DoUnpatch();
            UpdateState();
        }

        protected abstract void DoPatch();
        protected abstract void DoUnpatch();

        public void AddConfig(ConfigEntryBase config) {
            // Dictionary.Add throws if a definition is registered twice.
            tweakConfigs.Add(config.Definition, config);
        }

        /// <summary>
        /// Captures the toggle plus each setting as its serialized string.
        /// </summary>
        public TweakConfigJson ConfigToJson() {
            TweakConfigJson jTweak = new TweakConfigJson {
                enabled = tweakEnabled.Value
            };
            List<ConfigEntryJson> jConfigs = new ();
            foreach (var config in tweakConfigs.Values) {
                ConfigEntryJson jConfig = new ConfigEntryJson {
                    Key = config.Definition.Key,
                    Section = config.Definition.Section,
                    value = config.GetSerializedValue()
                };
                jConfigs.Add(jConfig);
            }
            jTweak.configs = jConfigs;
            return jTweak;

        }

        public void LoadJsonConfig(TweakConfigJson jTweakObject) {
            // Toggle and settings are set first; the final Reload applies them together.
            tweakEnabled.Value = jTweakObject.enabled;
            foreach (var jConfig in jTweakObject.configs) {
                var configDef = new ConfigDefinition(jConfig.Section, jConfig.Key);
                if (tweakConfigs.TryGetValue(configDef, out var configEntry)) {
                    configEntry.SetSerializedValue(jConfig.value);
                }
                else {
                    // Settings the local tweak does not define are skipped, so the rest still
                    // load.
                    Logger.LogWarning($"{ID} has no config [{jConfig.Section}.{jConfig.Key}]. Ignoring.");
                }
            }
            Reload();
        }
    }

    /// <summary>
    /// TinyJson maps fields by name, so renaming a field changes the lobby payload.
    /// </summary>
    public struct TweakConfigJson {
        public bool enabled;
        public List<ConfigEntryJson> configs;

        public override string ToString() {
            return $"enabled: {enabled}\n" + "Configs:\n\t" + configs.Join(ce => ce.ToString(), "\n\t");
        }
    }
    public struct ConfigEntryJson {
        public string Section;
        public string Key;
        public string value;

        public override string ToString() {
            return $"[{Section}.{Key}]: {value}";
        }
    }
}
