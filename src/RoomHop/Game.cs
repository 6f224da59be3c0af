using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace RoomHop
{
    /// <summary>Everything this mod asks of the game and its services.</summary>
    internal static class Game
    {
        /// <summary>
        /// Build index of the world scene. Outside it, Lobby is Nil and IsHost and GameIsJoining
        /// are false.
        /// </summary>
        private const int WorldScene = 2;

        // The game's one-lobby check flag does not time out — it has to be taken as a
        // hint that resolves by itself, never as truth.
        private const float CheckSeconds = 20f;
        /// <summary>
        /// -1 means no check is under way.
        /// </summary>
        private static float _checkingSince = -1f;
        /// <summary>
        /// A private field read through Harmony. Null if the field is not found; the game then
        /// never counts as joining.
        /// </summary>
        private static readonly AccessTools.FieldRef<SteamLobbyManager, bool> CheckingOneLobby = CheckingOneLobbyField();
        private static readonly Dictionary<ulong, string> NameTags = new Dictionary<ulong, string>();

        public static bool InWorld =>
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex == WorldScene;

        public static bool SteamReady => SteamManager.Initialized;

        /// <summary>The game's version string, lower-cased.</summary>
        public static string Version => (ConstData.Version ?? "").ToLowerInvariant();

        /// <summary>
        /// The room you are actually standing in, if any.
        /// </summary>
        public static CSteamID Lobby
        {
            get
            {
                if (!InWorld) return CSteamID.Nil;
                try
                {
                    var mm = MonoSingleton<MultiplayerManager>.I;
                    // LobbyCode holds the lobby id as decimal text. Unparsable text or 0 means no
                    // room.
                    return mm != null && ulong.TryParse(mm.LobbyCode, out ulong lobby) && lobby != 0
                        ? new CSteamID(lobby) : CSteamID.Nil;
                }
                catch (System.Exception) { return CSteamID.Nil; }
            }
        }

        private static SteamLobbyManager _steamLobby;
        private static float _nextSteamLobbyLookup;

        private static SteamLobbyManager SteamLobby()
        {
            // Looked up at most once a second until found.
            if (_steamLobby == null && Time.unscaledTime >= _nextSteamLobbyLookup)
            {
                _nextSteamLobbyLookup = Time.unscaledTime + 1f;
                _steamLobby = MonoSingleton<SteamLobbyManager>.I;
            }
            return _steamLobby;
        }

        public static bool IsHost
        {
            get
            {
                if (!InWorld) return false;
                var tcm = NetworkSingleton<TextChannelManager>.I;
                return tcm != null && tcm.isHost;
            }
        }

        /// <summary>True when a Steam game id is ours — Steamworks' own help for that, not a cast.</summary>
        public static bool IsThisGame(CGameID game)
        {
            // Compares only the app id part of the game id.
            return game.AppID() == SteamUtils.GetAppID();
        }

        /// <summary>The game is checking a lobby — trusted for at most CheckSeconds.</summary>
        public static bool GameIsJoining
        {
            get
            {
                if (!InWorld) return false;
                try
                {
                    var manager = SteamLobby();
                    if (manager == null || CheckingOneLobby == null || !CheckingOneLobby(manager))
                    {
                        // Reset whenever the flag drops, so the next check gets its full 20 s.
                        _checkingSince = -1f;
                        return false;
                    }

                    float now = Time.unscaledTime;
                    if (_checkingSince < 0) _checkingSince = now;
                    // For example, a flag first seen at 30 s reads true until 50 s, then false
                    // even if still set.
                    return now - _checkingSince < CheckSeconds;
                }
                catch (System.Exception) { return false; }
            }
        }

        private static AccessTools.FieldRef<SteamLobbyManager, bool> CheckingOneLobbyField()
        {
            try { return AccessTools.FieldRefAccess<SteamLobbyManager, bool>("_isCheckOneLobby"); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// What the game calls a player — the styled name its own player panel shows.
        /// </summary>
        public static string PlayerName(CSteamID id)
        {
            try
            {
                var panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel != null && panel.PlayerSteamIDs != null && panel.PlayerControllers != null)
                {
                    // The panel keeps Steam ids as strings, parallel to its controllers. The index
                    // is checked against both lists.
                    int idx = panel.PlayerSteamIDs.IndexOf(id.ToString());
                    string name = idx >= 0 && idx < panel.PlayerControllers.Count
                        ? PeldaDex.Shared.PlayerNames.Of(panel.PlayerControllers[idx]) : null;
                    // Each name found is kept per id for later lookups.
                    if (name != null) return NameTags[id.m_SteamID] = name;
                }
            }
            catch (System.Exception) { }

            // Not in a room they share — the name from their last one is still theirs.
            if (NameTags.TryGetValue(id.m_SteamID, out string last)) return last;

            // The raw Steam name, minus anything that would open an escape of its own.
            string raw = SteamFriends.GetFriendPersonaName(id);
            return PeldaDex.Shared.PlayerNames.Plain(string.IsNullOrEmpty(raw) ? "Someone" : raw);
        }

        public static ulong Me
        {
            get
            {
                if (!SteamReady) return 0;
                return SteamUser.GetSteamID().m_SteamID;
            }
        }

        /// <summary>What Steam itself says one of your friends is called — not the session's styled name.</summary>
        public static string SteamName(ulong id)
        {
            string name = SteamFriends.GetFriendPersonaName(new CSteamID(id));
            // A blank name or "[unknown]" reads as no name.
            return !string.IsNullOrWhiteSpace(name) && name != "[unknown]" ? name : null;
        }

        public static void RequestSteamName(ulong id)
        {
            // true asks Steam for the name only, not the avatar.
            SteamFriends.RequestUserInformation(new CSteamID(id), true);
        }

        /// <summary>
        /// True while the player is writing in the game.
        /// </summary>
        public static bool IsTyping()
        {
            var tasks = MonoSingleton<TaskManager>.I;
            return tasks != null && tasks.IsWriting;
        }

        /// <summary>
        /// TagKeys and TagNames pair by index, so both must keep the same length and order.
        /// </summary>
        public static readonly string[] TagKeys = { "focus", "mature", "chill", "break", "modded" };
        public static readonly string[] TagNames = { "focus", "mature", "chill", "break", "modded" };

        /// <summary>A name ready to show — filtered, with its open tags closed.</summary>
        public static string StyledName(string name)
        {
            string shown = Filter(name);
            // A name that is empty once tags are stripped shows a dimmed "(no name)", with alpha
            // reset after it.
            return string.IsNullOrWhiteSpace(PeldaDex.Shared.PlayerNames.WithoutTags(shown))
                ? "<alpha=#99>(no name)<alpha=#FF>"
                : PeldaDex.Shared.PlayerNames.ForText(shown.Trim());
        }

        /// <summary>The same name with no TMP tags, for places that draw their own styling.</summary>
        public static string PlainName(string name)
        {
            return PeldaDex.Shared.PlayerNames.WithoutTags(Filter(name)).Trim();
        }

        private static string Filter(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var filter = MonoSingleton<BadWordFilterManager>.I;
            // Without the filter, the name passes unchanged. A null result reads as empty.
            return filter != null ? filter.FilterString(name) ?? "" : name;
        }

        public static void JoinFromWorld(ulong lobby)
        {
            // The id goes as decimal text, the same form Lobby parses back.
            MonoSingleton<MultiplayerManager>.I.JoinByCode(lobby.ToString(), true);
        }

        /// <summary>
        /// The game's own ask-to-join path, without its waiting panel.
        /// </summary>
        public static void AskToJoin(ulong lobby)
        {
            MonoSingleton<LobbyRequestManager>.I.RequestToJoin(lobby.ToString());
            var loading = MonoSingleton<LoadingScreenManager>.I;
            if (loading != null) loading.SetRequestWaitingPanel(false);
        }

        public static void CancelAsk()
        {
            var lrm = MonoSingleton<LobbyRequestManager>.I;
            if (lrm != null) lrm.CancelJoinRequest();
        }
    }
}
