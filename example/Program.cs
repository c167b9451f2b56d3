// The host's part: loads LLBTweaker as BepInEx would, then an example mod that registers tweaks,
// and runs one frame as the engine would for each line read.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using LLBML.GameEvents;
using LLBT;
using LLBT.Tweaks;
using Multiplayer;
using UnityEngine;

namespace Example {
    // The values the example tweaks change.
    public class ExampleGame {
        public int speed = 1;

        /// <summary>
        /// NoInlining keeps each of these a real call, so the Harmony postfixes below reach every
        /// caller instead of an inlined constant.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Gravity() => 10;
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Jump() => 4;
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Run() => 3;

        public override string ToString() => $"gravity {Gravity()}, jump {Jump()}, run {Run()}, speed {speed}";
    }

    [HarmonyPatch(typeof(ExampleGame), nameof(ExampleGame.Gravity))]
    static class GravityPatch {
        /// <summary>
        /// Doubles the returned value, so with this patch applied Gravity gives 20 instead of 10.
        /// JumpPatch and RunPatch do the same, turning 4 into 8 and 3 into 6.
        /// </summary>
        static void Postfix(ref int __result) => __result *= 2;
    }

    [HarmonyPatch(typeof(ExampleGame), nameof(ExampleGame.Jump))]
    static class JumpPatch {
        static void Postfix(ref int __result) => __result *= 2;
    }

    [HarmonyPatch(typeof(ExampleGame), nameof(ExampleGame.Run))]
    static class RunPatch {
        static void Postfix(ref int __result) => __result *= 2;
    }

    /// <summary>
    /// One tweak holds two patch classes, and each can be switched alone under a
    /// PatchToggles.MovementTweak section of TweakConfigs.cfg.
    /// </summary>
    public class MovementTweak : HarmonyTweak {
        public MovementTweak() : base("MovementTweak", "Movement") {
            AddPatchClass(typeof(JumpPatch), true);
            AddPatchClass(typeof(RunPatch), true);
        }
    }

    [BepInPlugin("example.mod", "ExampleMod", "1.0.0")]
    public class ExampleMod : BaseUnityPlugin {
        public readonly ExampleGame game = new ExampleGame();

        /// <summary>
        /// The registration order sets the tweaks' places: GravityPatch first, MovementTweak second
        /// and the speed field third. The live keys cycle through them in this order.
        /// </summary>
        private void Awake() {
            LLBTweaker.AddTweak(HarmonyTweak.Create(typeof(GravityPatch)));
            LLBTweaker.AddTweak(new MovementTweak());
            // While enabled, this sets speed on this game instance to 5, and disabling it puts
            // back 1.
            LLBTweaker.AddTweak(FieldTweak<ExampleGame, int>.Create(AccessTools.Field(typeof(ExampleGame), nameof(ExampleGame.speed)), 5, game));
        }
    }

    public static class Program {
        public static LLBTweaker plugin;
        public static ExampleMod mod;

        /// <summary>
        /// Order matters here. ConfigPath must be set before either plugin is built, because the
        /// base constructor opens its config file there. P2P must be started before LLBTweaker
        /// wakes. The example mod's Awake must register its tweaks before LLBTweaker's Start runs.
        /// </summary>
        public static void Load(int localPlayerNr, int playerCount, string configPath) {
            Paths.ConfigPath = configPath;
            // A new player gets the live tweaking keys turned on.
            var config = Path.Combine(configPath, LLBT.PluginInfos.PLUGIN_ID + ".cfg");
            // The file is written only when absent, so a file already in place keeps its settings.
            if (!File.Exists(config)) {
                Directory.CreateDirectory(configPath);
                File.WriteAllText(config, "[General]\nenableLiveTweaking = true\n");
            }
            P2P.Start(localPlayerNr, playerCount);
            plugin = new LLBTweaker();
            plugin.SendMessage("Awake");
            mod = new ExampleMod();
            mod.SendMessage("Awake");
            plugin.SendMessage("Start");
        }

        // A KeyCode name presses that key, `lobby` enters the lobby, `stage` opens stage select.
        public static void Frame(string line) {
            if (line == "lobby") LobbyEvents.EnterLobby();
            else if (line == "stage") LobbyEvents.OpenStageSelect();
            else if (Enum.TryParse(line, out KeyCode key)) Input.keysDown.Add(key);
            // Received messages are handled before Update sees this frame's key. Clearing the set
            // after OnGUI keeps a key down for one frame only.
            P2P.HandleReceived();
            plugin.SendMessage("Update");
            plugin.SendMessage("OnGUI");
            Input.keysDown.Clear();
            Console.WriteLine(mod.game);
        }

        static void Main(string[] args) {
            // args[0] is this process's player number and args[1] the player count, and each
            // player keeps its config under config/p followed by its number.
            Load(int.Parse(args[0]), int.Parse(args[1]), Path.Combine("config", "p" + args[0]));
            // Runs one frame per line until standard input ends.
            for (string line; (line = Console.ReadLine()) != null;) Frame(line.Trim());
        }
    }
}
