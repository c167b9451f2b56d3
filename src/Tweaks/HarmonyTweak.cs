/*
 * Applies a set of Harmony patch classes as one tweak. Each tweak gets its own Harmony instance,
 * named after its ID unless one is passed in. Patching runs PatchAll for each class, skipping any
 * class whose optional per-class toggle is off, and unpatching removes everything that instance
 * applied.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace LLBT.Tweaks {
    public class HarmonyTweak : TweakBase {
        private readonly Harmony harmonyInstance;
        protected List<Type> patchClasses;

        public static HarmonyTweak Create(Type patchClass) {
            // A class named FooPatch yields ID "HarmonyTweak_FooPatch"; no per-class toggle is
            // added.
            var _tweakID = "HarmonyTweak_" + patchClass.Name;
            var _patchName = patchClass.Name;
            var tweak = new HarmonyTweak(_tweakID, _patchName);
            tweak.AddPatchClass(patchClass);
            return tweak;
        }

        public HarmonyTweak(string tweakID, string tweakName, Harmony harmonyInstance = null) : base(tweakID, tweakName) {
            // A shared instance would also share UnpatchSelf, which removes patches from every
            // tweak using it.
            this.harmonyInstance = harmonyInstance ?? new Harmony(tweakID);
            patchClasses = new List<Type>();
        }

        protected void AddPatchClass(Type patchClass, bool addConfig = false) {
            patchClasses.Add(patchClass);
            if (addConfig) {
                // Per-class toggles live in section "PatchToggles.<ID>", default on, and are
                // registered in tweakConfigs so they travel in the lobby payload.
                var patchConfig = Config.Bind("PatchToggles." + ID, patchClass.Name, true);
                AddConfig(patchConfig);
            }
        }

        protected override void DoPatch() {
            if (!IsEnabled) {
                Logger.LogDebug("Applying " + Name);
                foreach (var patchClass in patchClasses) {
                    // A patch class whose toggle is off stays unpatched.
                    if (tweakConfigs.TryGetValue(new ConfigDefinition("PatchToggles." + ID, patchClass.Name), out var toggle) && !((ConfigEntry<bool>)toggle).Value) continue;
                    // A class with no toggle entry is patched; an entry found under that
                    // definition is cast to a bool entry.
                    harmonyInstance.PatchAll(patchClass);
                }
                IsEnabled = true;
            }
        }

        protected override void DoUnpatch() {
            if (IsEnabled) {
                Logger.LogDebug("Unpatching " + Name);
                // Removes every patch this Harmony ID made, whichever class applied it.
                harmonyInstance.UnpatchSelf();
                IsEnabled = false;
            }
        }
    }
}
