/*
 * Drives the example host in this process, and each fact restarts the plugin through Start, runs
 * frames from lines as the console loop would, and checks the values the patched methods and the
 * field give. In online cases the absent player is played by hand over UDP. Send forges its
 * messages to the local process, and Listen binds its port so that what the plugin sends it can be
 * read back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Example;
using LLBML.States;
using LLBT;
using Multiplayer;
using Xunit;

// The plugin is static, so its tests run one after another, each starting it as the example does.
public class PluginTests {
    /// <summary>
    /// These go through the patched methods, so they show which patches are applied at that moment.
    /// </summary>
    static int Gravity => ExampleGame.Gravity();
    static int Jump => ExampleGame.Jump();
    static int Run => ExampleGame.Run();
    static int Speed => Program.mod.game.speed;

    static string dir;

    /// <summary>
    /// DisableAll takes off the previous fact's patches, and inLobby is reset because it is static.
    /// A new temporary directory keeps earlier files out. Files written here are in place before
    /// Load, so Load's default config does not replace them and the plugin reads them at Start.
    /// </summary>
    static void Start(int localPlayerNr = 0, int playerCount = 1, string tweakConfigs = null, string config = null) {
        Program.plugin?.DisableAll();
        GameStates.inLobby = false;
        dir = Directory.CreateTempSubdirectory().FullName;
        if (tweakConfigs != null) File.WriteAllText(Path.Combine(dir, "TweakConfigs.cfg"), tweakConfigs);
        if (config != null) File.WriteAllText(Path.Combine(dir, PluginInfos.PLUGIN_ID + ".cfg"), config);
        Program.Load(localPlayerNr, playerCount, dir);
    }

    // Runs one frame per line and returns what it showed.
    static string Frames(params string[] lines) {
        // Console output is captured because both the GUI labels and the per-frame game line go to
        // the console.
        var screen = new StringWriter();
        Console.SetOut(screen);
        foreach (var line in lines) Program.Frame(line);
        return screen.ToString();
    }

    static void Send(int toPlayerNr, LLBT_MSGCODES code, int fromPlayerNr, string json = null) {
        var data = json == null ? null : Encoding.ASCII.GetBytes(json);
        // With no json, obSize is -1, so HandleReceived reads no payload bytes.
        P2P.SendToPlayerNr(toPlayerNr, new Message((Msg)code, fromPlayerNr, toPlayerNr, data, data?.Length ?? -1));
    }

    /// <summary>
    /// The five-second timeout makes Receive throw rather than hang when nothing is sent.
    /// </summary>
    static UdpClient Listen(int playerNr) => new UdpClient(new IPEndPoint(IPAddress.Loopback, P2P.basePort + playerNr)) { Client = { ReceiveTimeout = 5000 } };

    static string Received(UdpClient player) {
        IPEndPoint from = null;
        return Encoding.ASCII.GetString(player.Receive(ref from));
    }

    [Fact]
    public void StartAppliesOnlyTheTweaksToggledOnInTheFile() {
        // GravityPatch off leaves 10, the doubled Jump and Run give 8 and 6, and the field tweak
        // gives speed 5.
        Start(tweakConfigs: "[TweakToggles]\nHarmonyTweak_GravityPatch = False\n");
        Assert.Equal((10, 8, 6, 5), (Gravity, Jump, Run, Speed));
    }

    [Fact]
    public void LiveKeysToggleCycleBothWaysAndReloadOffline() {
        Start();
        // The live keys start on the first tweak, GravityPatch, so Backslash turns it off.
        // RightBracket then reaches speed, the last tweak, so the cycle wraps. Backspace reloads
        // the file, which still has every tweak on.
        Frames("Backslash");
        Assert.Equal(10, Gravity);
        Assert.Contains("Current Tweak: speed", Frames("RightBracket"));
        Assert.Contains("Current Tweak: GravityPatch", Frames("LeftBracket"));
        Frames("RightBracket", "Backslash");
        Assert.Equal(1, Speed);
        Frames("Backspace");
        Assert.Equal((20, 5), (Gravity, Speed));
    }

    [Fact]
    public void FieldTweakSetsItsFieldAndRestoresIt() {
        Start();
        // Index 2 is the field tweak, the third one ExampleMod.Awake registers.
        var fieldTweak = Program.plugin.tweaks[2];
        Assert.Equal((5, true), (Speed, fieldTweak.IsEnabled));
        fieldTweak.Disable();
        Assert.Equal((1, false), (Speed, fieldTweak.IsEnabled));
    }

    [Fact]
    public void PatchToggleOffInTheFileUnpatchesOnlyThatClassOnReload() {
        Start();
        var file = Path.Combine(dir, "TweakConfigs.cfg");
        File.WriteAllText(file, File.ReadAllText(file).Replace("JumpPatch = True", "JumpPatch = False"));
        Frames("Backspace");
        // Only JumpPatch is unpatched, back to 4, while RunPatch keeps Run at 6.
        Assert.Equal((4, 6), (Jump, Run));
    }

    [Fact]
    public void OnlineOnlyPlayerZeroInALobbyMayToggle() {
        // As player 1, or as player 0 outside a lobby, Backslash changes nothing. Player 1 reads
        // the next two datagrams: the first names GravityPatch and the second, after the toggle,
        // does not.
        Start(1, 2);
        Frames("lobby", "Backslash");
        Assert.Equal(20, Gravity);
        Start(0, 2);
        Frames("Backslash");
        Assert.Equal(20, Gravity);
        using var client = Listen(1);
        Frames("lobby", "Backslash");
        Assert.Equal(10, Gravity);
        Assert.Contains("GravityPatch", Received(client));
        Assert.DoesNotContain("GravityPatch", Received(client));
    }

    [Fact]
    public void ClientTakesTheHostsLobbyStateAndReportsUnknownTweaks() {
        Start(0, 2, "[TweakToggles]\nHarmonyTweak_GravityPatch = False\n[PatchToggles.MovementTweak]\nJumpPatch = False\n");
        // The host's payload is built with GravityPatch and JumpPatch off. It is sent as index 0,
        // the place of the first registered lobby payload.
        var payload = Network.OnSendLobbyState(new PlayerLobbyState { playerNr = 0 });
        Start(1, 2);
        Program.plugin.tweaks.RemoveAt(2); // This client lacks the field tweak.
        using var host = Listen(0);
        P2P.SendToPlayerNr(1, new Message(Msg.LOBBY_STATE, 0, 0, payload, payload.Length));
        Frames("");
        // The client applies the host's toggles and reports back the tweak it does not have.
        Assert.Equal((10, 4, 6), (Gravity, Jump, Run));
        Assert.Contains("[\"FieldPatch_speed\"]", Received(host));
    }

    [Fact]
    public void UnknownTweaksAreTurnedOff() {
        Start(0, 2);
        // A report with no payload changes nothing. One naming MovementTweak turns only that tweak
        // off.
        Send(0, LLBT_MSGCODES.UNKNOWN_TWEAKS, 1);
        Frames("");
        Assert.Equal((20, 8), (Gravity, Jump));
        Send(0, LLBT_MSGCODES.UNKNOWN_TWEAKS, 1, "[\"MovementTweak\"]");
        Frames("");
        Assert.Equal((20, 4), (Gravity, Jump));
    }

    [Fact]
    public void StageSelectTurnsTweaksOffInAVanillaLobbyOrOnAbort() {
        Start(1, 2);
        // Player 1 opening stage select turns every tweak off. Player 0 keeps them only after
        // player 1 has checked in, and without that it turns them off too.
        Frames("lobby", "stage");
        Assert.Equal((10, 4, 1), (Gravity, Jump, Speed));
        Start(0, 2);
        Frames("lobby", "");
        Send(0, LLBT_MSGCODES.CHECKIN, 1);
        Frames("", "stage", "");
        Assert.Equal((20, 8, 5), (Gravity, Jump, Speed));
        Start(0, 2);
        Frames("lobby", "", "stage", "");
        Assert.Equal((10, 4, 1), (Gravity, Jump, Speed));
    }

    [Fact]
    public void VanillaWarningShowsUntilEveryPresentPlayerCheckedIn() {
        // Player 0 needs a CHECKIN from player 1 and player 1 needs a CHECKIN_ACK from player 0
        // before the warning goes.
        Start(0, 2);
        Assert.Contains("Warning", Frames("lobby"));
        Send(0, LLBT_MSGCODES.CHECKIN, 1);
        Assert.DoesNotContain("Warning", Frames(""));
        Start(1, 2);
        Assert.Contains("Warning", Frames("lobby"));
        Send(1, LLBT_MSGCODES.CHECKIN_ACK, 0);
        Assert.DoesNotContain("Warning", Frames(""));
    }

    [Fact]
    public void EnteringTheLobbyRestoresTheFileWhenSetTo() {
        Start(config: "[General]\nenableLiveTweaking = True\nrestoreConfigsOnEnteringLobby = True\n");
        Frames("Backslash");
        // The live toggle turns gravity back to 10, and entering the lobby reloads the file,
        // giving 20 again.
        Assert.Equal(10, Gravity);
        Frames("lobby");
        Assert.Equal(20, Gravity);
    }
}
