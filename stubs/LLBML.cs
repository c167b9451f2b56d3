// Stand-in for LLBML, the game's modding library: game states, players, custom messages, lobby state
// payloads and lobby events, over the game stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LLBML.Networking;
using LLBML.Players;
using LLBML.States;
using Multiplayer;

namespace LLBML {
    public static class PluginInfos {
        public const string PLUGIN_ID = "LLBML";
    }
}

namespace LLBML.Utils {
    public static class ModDependenciesUtils {
        // ModMenu is not loaded by this host, so there is nothing to register with.
        public static void RegisterToModMenu(PluginInfo info) { }
    }

    public static class ArrayExtensions {
        public static void Fill<T>(this T[] array, T value) => Array.Fill(array, value);
    }
}

namespace LLBML.Networking {
    public static class NetworkApi {
        public static bool IsOnline => P2P.playerCount > 1;
    }
}

namespace LLBML.Players {
    public class Player {
        public int nr;

        public static Player GetPlayer(int nr) => new Player { nr = nr };
        public static Player GetLocalPlayer() => GetPlayer(P2P.localPeer?.playerNr ?? 0);

        public PlayerStatus playerStatus => nr < P2P.playerCount ? PlayerStatus.PRESENT : PlayerStatus.NONE;
        public Peer peer => nr == P2P.localPeer?.playerNr ? P2P.localPeer : new Peer { playerNr = nr };
    }
}

namespace LLBML.Messages {
    public static class MessageApi {
        public static void RegisterCustomMessage(PluginInfo pluginInfo, ushort code, string name, Action<Message> onReceive) {
            P2P.handlers[(Msg)code] = onReceive;
        }
    }
}

namespace LLBML.States {
    public static class GameStates {
        public static bool inLobby;

        public static bool IsInLobby() => inLobby;
        public static bool IsInOnlineLobby() => inLobby && NetworkApi.IsOnline;
    }

    public class PlayerLobbyState {
        public int playerNr;
        // Keyed by plugin GUID; a message names a payload by its place here, the same in every process.
        internal static readonly Dictionary<string, (Func<PlayerLobbyState, byte[]> onSend, Action<PlayerLobbyState, byte[]> onReceive)> payloads = new();

        public static void RegisterPayload(PluginInfo pluginInfo, Func<PlayerLobbyState, byte[]> onSend, Action<PlayerLobbyState, byte[]> onReceive) {
            payloads[pluginInfo.Metadata.GUID] = (onSend, onReceive);
            P2P.handlers[Msg.LOBBY_STATE] = message =>
                payloads.Values.ElementAt(message.index).onReceive(new PlayerLobbyState { playerNr = message.playerNr }, (byte[])message.ob);
        }
    }

    public static class GameStatesLobbyUtils {
        public static bool ready;

        public static void MakeSureReadyIs(bool value) => ready = value;

        // Each non-null payload of this player's state goes to every other player.
        public static void SendPlayerState(Player player) {
            var state = new PlayerLobbyState { playerNr = player.nr };
            var index = 0;
            foreach (var (onSend, _) in PlayerLobbyState.payloads.Values) {
                var payload = onSend(state);
                if (payload != null) {
                    P2P.localPeer?.ForAllOthers(peer => P2P.SendToPlayerNr(peer.playerNr, new Message(Msg.LOBBY_STATE, player.nr, index, payload, payload.Length)));
                }
                index++;
            }
        }
    }
}

namespace LLBML.GameEvents {
    public class LobbyEventArgs : EventArgs { }

    public class LobbyReadyArgs : EventArgs {
        public bool isOnline;
    }

    public class OnStageSelectOpenArgs : EventArgs { }

    public static class LobbyEvents {
        public static event Action<object, LobbyEventArgs> OnLobbyEntered;
        public static event Action<object, LobbyReadyArgs> OnLobbyReady;
        public static event Action<HDLIJDBFGKN, OnStageSelectOpenArgs> OnStageSelectOpen;

        // The game enters its lobby: online, the local player's state then goes to the others.
        public static void EnterLobby() {
            GameStates.inLobby = true;
            OnLobbyEntered?.Invoke(null, new LobbyEventArgs());
            OnLobbyReady?.Invoke(null, new LobbyReadyArgs { isOnline = NetworkApi.IsOnline });
            if (NetworkApi.IsOnline) GameStatesLobbyUtils.SendPlayerState(Player.GetLocalPlayer());
        }

        public static void OpenStageSelect() => OnStageSelectOpen?.Invoke(new HDLIJDBFGKN(), new OnStageSelectOpenArgs());
    }
}
