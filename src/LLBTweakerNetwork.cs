/*
 * Keeps online lobbies in agreement about which tweaks run. The host attaches its enabled tweaks
 * and their settings as JSON to its lobby state; a receiving player turns all its tweaks off,
 * loads the listed ones and reports any IDs it lacks, which the host then turns off before
 * resending. When a lobby becomes ready online, each player checks in with player 0, which
 * acknowledges. playerStatuses and InVanillaLobby record those replies, drive the lobby warning,
 * and decide at stage select whether tweaks are dropped locally or the host tells everyone to drop
 * them.
 */
using BepInEx.Logging;
using System.Collections.Generic;
using System.Text;
using System.IO;
using LLBML.Messages;
using Multiplayer;
using LLBML.Utils;
using LLBML.States;
using LLBML.Players;
using LLBML.GameEvents;
using BepInEx;
using LLBT.Tweaks;
using TinyJson;
using System.Linq;
using LLBML.Networking;

namespace LLBT {
    /// <summary>
    /// Custom message IDs registered with MessageApi and cast to Msg when sending; peers must use
    /// the same values for messages to match.
    /// </summary>
    internal enum LLBT_MSGCODES : ushort {
        CHECKIN = 380,
        CHECKIN_ACK = 381,
        UNKNOWN_TWEAKS = 382,
        ABORT = 383,
    }

    internal static class Network {
        /// <summary>
        /// Called once from LLBTweaker.Start, after Awake has set Instance and Log.
        /// </summary>
        internal static void Init() {
            var thisPluginInfo = LLBTweaker.Instance.Info;

            // OnSendLobbyState builds this plugin's part of each outgoing lobby state, and
            // OnReceiveLobbyState consumes it on arrival.
            PlayerLobbyState.RegisterPayload(thisPluginInfo, OnSendLobbyState, OnReceiveLobbyState);

            MessageApi.RegisterCustomMessage(thisPluginInfo, (ushort)LLBT_MSGCODES.CHECKIN, "LLBTCheckIn", ReceiveCheckIn);
            MessageApi.RegisterCustomMessage(thisPluginInfo, (ushort)LLBT_MSGCODES.CHECKIN_ACK, "LLBTCheckInAck", ReceiveCheckInAck);
            MessageApi.RegisterCustomMessage(thisPluginInfo, (ushort)LLBT_MSGCODES.UNKNOWN_TWEAKS, "LLBTUnknownTweaks", ReceiveUnknownTweaks);
            MessageApi.RegisterCustomMessage(thisPluginInfo, (ushort)LLBT_MSGCODES.ABORT, "LLBTAbort", ReceiveAbort);

            LobbyEvents.OnLobbyEntered += OnLobbyEnteredHandler;
            LobbyEvents.OnLobbyReady += OnLobbyReadyHandler;
            LobbyEvents.OnStageSelectOpen += OnStageSelectOpened;
        }

        internal static void OnUpdate() {
            // Runs every frame while in an online lobby.
            LLBTweaker.Instance.showVanillaWarning = !AllPeersTweaked();
        }

        /// <summary>
        /// Returns true offline (no local peer). Otherwise each other peer in a slot that is
        /// neither NONE nor DISCONNECTED must have its flag set: with P1 checked in and P2
        /// connected but silent, the result is false.
        /// </summary>
        internal static bool AllPeersTweaked() {
            if (Multiplayer.P2P.localPeer == null) return true;
            var allTweaked = true;
            P2P.localPeer.ForAllOthers(peer => {
                PlayerStatus playerStatus = Player.GetPlayer(peer.playerNr).playerStatus;
                if (playerStatus != PlayerStatus.NONE && playerStatus != PlayerStatus.DISCONNECTED) {
                    if (!playerStatuses[peer.playerNr]) {
                        allTweaked = false;
                    }
                }
            });
            return allTweaked;
        }

        /// <summary>
        /// Only the host produces a payload; other players return null.
        /// </summary>
        internal static byte[] OnSendLobbyState(PlayerLobbyState pls) {
            byte[] payload = null;
            // If is host
            if (LLBML.Players.Player.GetPlayer(pls.playerNr).peer is LocalHost) {
                // Dictionary.Add throws on a repeated key, so enabled tweak IDs must be unique.
                Dictionary<string, TweakConfigJson> activeTweaks = new();
                foreach (var tweak in LLBTweaker.Instance.tweaks.Where(tweak => tweak.IsEnabled)) {
                    activeTweaks.Add(tweak.ID, tweak.ConfigToJson());
                }
                using (var mem = new MemoryStream()) {
                    using (var writer = new BinaryWriter(mem)) {

                        var _config = JSONWriter.ToJson(activeTweaks);
                        Logger.LogDebug($"Sending Lobby State: {_config}");
                        // BinaryWriter.Write(string) adds a length prefix, which the reader's
                        // ReadString relies on.
                        writer.Write(_config);
                    }
                    // MemoryStream.ToArray still works after the disposed writer has closed the
                    // stream.
                    payload = mem.ToArray();
                }
            }
            return payload;
        }

        internal static void OnReceiveLobbyState(PlayerLobbyState pls, byte[] payload) {
            List<string> unkownTweaks = new();

            using (var mem = new MemoryStream(payload)) {
                using (var reader = new BinaryReader(mem)) {
                    // Everything is switched off first, so any tweak the host did not list stays
                    // off.
                    LLBTweaker.Instance.DisableAll();

                    var _payload = reader.ReadString();
                    Logger.LogDebug($"Receiving LobbyState: {_payload}");

                    foreach (var jTweakConfig in JSONParser.FromJson<Dictionary<string, TweakConfigJson>>(_payload)) {
                        Logger.LogDebug($"{jTweakConfig.Key}:\n{jTweakConfig.Value}");
                        var localTweak = LLBTweaker.Instance.tweaks.Find(_tweak => _tweak.ID == jTweakConfig.Key);
                        if (localTweak != null) {
                            // Sets the tweak's toggle and settings from the host's values, then
                            // re-applies it.
                            localTweak.LoadJsonConfig(jTweakConfig.Value);
                        }
                        else {
                            unkownTweaks.Add(jTweakConfig.Key);
                        }
                    }
                }
            }

            // The host is only messaged when at least one listed ID has no local match.
            if (unkownTweaks.Count > 0) {
                SendUnkownTweaksMessage(unkownTweaks);
            }
        }

        internal static void OnLobbyEnteredHandler(object source, LobbyEventArgs args) {
            if (LLBTweaker.Instance.restoreConfigsOnEnteringLobby.Value) {
                // Restores toggles and settings from disk, undoing values loaded from a previous
                // host.
                LLBTweaker.Instance.ReloadAllTweaksStates();
            }
            // Check-ins are per lobby, so all flags are cleared and the lobby counts as vanilla
            // until an acknowledgement arrives.
            playerStatuses.Fill(false);
            InVanillaLobby = true;
        }

        internal static void OnLobbyReadyHandler(object source, LobbyReadyArgs args) {
            // Check-ins are only exchanged in online lobbies.
            if (args.isOnline) {
                SendCheckIn();
            }
        }

        internal static void OnStageSelectOpened(HDLIJDBFGKN source, OnStageSelectOpenArgs args) {
            if (!NetworkApi.IsOnline) return;

            // No acknowledgement from player 0 came, so the local player plays without tweaks.
            if (InVanillaLobby) {
                Logger.LogDebug($"Entering Stage Select and current lobby is vanilla.");
                LLBTweaker.Instance.DisableAll();
            }
            else if (LLBML.Players.Player.GetLocalPlayer().peer is LocalHost && !AllPeersTweaked()) {
                Multiplayer.P2P.SendAll(new Message((Msg)LLBT_MSGCODES.ABORT, 0, -1, null, -1));
            }
        }

        internal static void SendCheckIn() {
            // Every player checks in with player 0, putting its own number in the message.
            var localPlayerNr = Multiplayer.P2P.localPeer.playerNr;
            Logger.LogDebug($"[P{localPlayerNr}] Sending CheckIn to P0.");
            Multiplayer.P2P.SendToPlayerNr(0, new Message((Msg)LLBT_MSGCODES.CHECKIN, localPlayerNr, 0, null, -1));
        }

        internal static void ReceiveCheckIn(Message payload) {
            var localPlayerNr = Multiplayer.P2P.localPeer.playerNr;
            var peerNr = payload.playerNr;
            Logger.LogDebug($"[P{localPlayerNr}] Received CheckIn from P{peerNr}.");
            // playerStatuses has 4 slots, so any number outside 0..3 would index out of range.
            if (peerNr < 0 || peerNr >= playerStatuses.Length) {
                LLBTweaker.Log.LogWarning($"Received a CheckIn with an invalid player number ({peerNr}). Ignoring.");
                return;
            }
            playerStatuses[peerNr] = true; // Have successfully checked in.
            Logger.LogDebug($"[P{localPlayerNr}] Sending CheckInAck to P{peerNr}.");

            // The acknowledgement is addressed back to the sender's player number.
            Multiplayer.P2P.SendToPlayerNr(peerNr, new Message((Msg)LLBT_MSGCODES.CHECKIN_ACK, localPlayerNr, peerNr, null, -1));
        }

        internal static void ReceiveCheckInAck(Message payload) {
            var localPlayerNr = Multiplayer.P2P.localPeer.playerNr;
            var peerNr = payload.playerNr;
            Logger.LogDebug($"[P{localPlayerNr}] Received CheckInAck from P{peerNr}.");

            // Hearing from the host marks the lobby as tweaked, so OnStageSelectOpened keeps the
            // tweaks, and flags the sender.
            InVanillaLobby = false;
            playerStatuses[peerNr] = true;
        }

        internal static void SendUnkownTweaksMessage(List<string> unknownTweaks) {
            var localPlayerNr = Multiplayer.P2P.localPeer.playerNr;
            // The unknown IDs travel as an ASCII JSON list; characters outside ASCII turn into '?'
            // and would no longer match.
            var _unkownTweaks = JSONWriter.ToJson(unknownTweaks);
            Logger.LogDebug($"[P{localPlayerNr}] Sending UnkownTweaks to P0 with content:\n{_unkownTweaks}");
            byte[] data = Encoding.ASCII.GetBytes(_unkownTweaks);
            Multiplayer.P2P.SendToPlayerNr(0, new Message((Msg)LLBT_MSGCODES.UNKNOWN_TWEAKS, Multiplayer.P2P.localPeer.playerNr, 0, data, data.Length));
        }

        internal static void ReceiveUnknownTweaks(Message payload) {
            // A message with no data carries no IDs, so nothing changes.
            if (payload.ob == null) {
                LLBTweaker.Log.LogWarning("Received a null payload on an UnkownTweaks message. Ignoring.");
                return;
            }

            var localPlayerNr = Multiplayer.P2P.localPeer.playerNr;
            var peerNr = payload.playerNr;

            var _unkownTweaks = Encoding.ASCII.GetString(payload.ob as byte[]);
            Logger.LogDebug($"[P{localPlayerNr}] Received UnknownTweaks from P{peerNr} with content:\n{_unkownTweaks}");

            var unkownTweaks = JSONParser.FromJson<List<string>>(_unkownTweaks);

            // Clears the local ready flag, turns off the tweaks the peer lacks, then resends the
            // lobby state, whose payload leaves them out because it lists only enabled tweaks.
            GameStatesLobbyUtils.MakeSureReadyIs(false);

            TmpRemoveMissingTweaks(unkownTweaks);

            GameStatesLobbyUtils.SendPlayerState(Player.GetLocalPlayer());
        }

        /// <summary>
        /// Holds the value LLBTweaker.Log had when these static fields were initialized.
        /// </summary>
        static readonly BepInEx.Logging.ManualLogSource Logger = LLBTweaker.Log;
        /// <summary>
        /// One check-in flag per player slot, set by a check-in or acknowledgement and cleared on
        /// lobby entry.
        /// </summary>
        static bool[] playerStatuses = new bool[4];
        /// <summary>
        /// Stays true from lobby entry until an acknowledgement from player 0 arrives.
        /// </summary>
        static bool InVanillaLobby = true;
        /// <summary>
        /// Each tweak whose ID is listed is disabled; unlisted tweaks are left as they are.
        /// </summary>
        internal static void TmpRemoveMissingTweaks(List<string> missingTweakIDs) {
            foreach (var tweak in LLBTweaker.Instance.tweaks) {
                if (missingTweakIDs.Contains(tweak.ID)) {
                    Logger.LogDebug($"Unpatching {tweak.Name} on request.");
                    tweak.Disable();
                }
            }
        }
        internal static void ReceiveAbort(Message payload) {
            var localPlayerNr = Multiplayer.P2P.localPeer.playerNr;
            var peerNr = payload.playerNr;

            Logger.LogDebug($"[P{localPlayerNr}] Received Abort from P{peerNr}.");

            // Sent by the host at stage select when some player has not checked in.
            LLBTweaker.Instance.DisableAll();
        }
    }
}
