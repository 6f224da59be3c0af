using System;
using System.Collections.Generic;
using System.Linq;
using PeldaDex.Shared;
using Steamworks;
using UnityEngine;

namespace RoomHop
{
    /// <summary>
    /// Steam's friends in this game grouped by the rooms they are in, plus which of
    /// them just left yours for another, and who plays with no room at all.
    /// </summary>
    internal sealed class FriendWatch
    {
        /// <summary>
        /// Friends are scanned every 5 s. Leaving counts as a hop only within 300 s of last being
        /// seen here.
        /// </summary>
        private const float ScanSeconds = 5f;
        private const float WithSeconds = 300f;

        public event Action<ulong, ulong> Hopped;   // friend, the room they went to

        public bool HasScanned { get; private set; }
        /// <summary>Whether any room's data is still being waited for.</summary>
        public bool Waiting { get; private set; }

        /// <summary>Scan again at once and ask for fresh room data.</summary>
        public void Refresh()
        {
            _nextScan = 0f;
            _askAgain = true;
        }

        /// <summary>The room this friend is in now — from the latest scan.</summary>
        public ulong LobbyOf(ulong friend)
        {
            return _lobbyOf.TryGetValue(friend, out ulong lobby) ? lobby : 0;
        }

        public void Update(CSteamID myLobby, bool scan, bool hops)
        {
            // A change of room clears who was with you, so leaving the old room is not reported as
            // a hop.
            if (myLobby.m_SteamID != _myLobby)
            {
                _myLobby = myLobby.m_SteamID;
                _with.Clear();
            }
            // The next scan time is set before Scan runs, so a scan that throws is retried in 5 s,
            // not every frame.
            if (!scan || !Game.SteamReady || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanSeconds;
            try { Scan(hops); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        /// <summary>The rooms worth showing, yours first — refreshed for what is shown right now.</summary>
        public List<FriendSession> Sessions(SessionInfo here, float maxAge)
        {
            // Built once per frame. Later calls in the same frame get the same list.
            if (_shownFrame == Time.frameCount) return _shown;
            _shownFrame = Time.frameCount;

            // Refresh is used once: the next call asks every room anew with a max age of 0.
            bool fresh = _askAgain; _askAgain = false;
            bool waiting = false;
            var filled = new List<FriendSession>();
            foreach (FriendSession g in _groups)
            {
                if (here != null && g.Lobby == here.Id) g.Info = here;   // it is right here, now
                else
                {
                    LobbyData.Entry e = LobbyData.Get(g.Lobby, fresh ? 0f : maxAge);
                    g.Info = e.Info;
                    waiting |= e.Waiting;
                }
                // Rooms with no data yet, or none in them, are left out.
                if (g.Info != null && g.Info.Members > 0) filled.Add(g);
            }
            Waiting = waiting;
            ulong mine = here != null ? here.Id : 0;
            // Your room first, then rooms with more friends, then by name.
            return _shown = filled.OrderBy(g => g.Lobby == mine ? 0 : 1)
                .ThenByDescending(g => g.Friends.Count)
                .ThenBy(g => g.Info.PlainName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private ulong _myLobby;
        private float _nextScan;
        private bool _askAgain;
        /// <summary>
        /// Replaced whole by each scan, never edited in place.
        /// </summary>
        private Dictionary<ulong, ulong> _lobbyOf = new Dictionary<ulong, ulong>();
        private List<FriendSession> _groups = new List<FriendSession>();
        private List<FriendSession> _shown = new List<FriendSession>();
        private int _shownFrame = -1;
        public float ScannedAt { get; private set; } = -1000f;
        public List<string> NotInSession { get; private set; } = new List<string>();
        /// <summary>The friend, and when they were last seen in our room.</summary>
        private readonly Dictionary<ulong, float> _with = new Dictionary<ulong, float>();

        private void Scan(bool watch)
        {
            float now = Time.unscaledTime;
            var groups = new Dictionary<ulong, FriendSession>();
            var lobbyOf = new Dictionary<ulong, ulong>();
            var notInSession = new List<string>();
            int count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            for (int i = 0; i < count; i++)
            {
                CSteamID id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                // Friends not playing this game are skipped.
                if (!SteamFriends.GetFriendGamePlayed(id, out FriendGameInfo_t info) || !Game.IsThisGame(info.m_gameID)) continue;
                string name = SteamFriends.GetFriendPersonaName(id) ?? "";
                ulong lobby = info.m_steamIDLobby.m_SteamID;
                if (lobby == 0) { notInSession.Add(name); continue; }   // the game, with no room to speak of

                if (!groups.TryGetValue(lobby, out var group)) groups[lobby] = group = new FriendSession { Lobby = lobby };
                group.Friends.Add(new Friend { Id = id.m_SteamID, Name = name });
                lobbyOf[id.m_SteamID] = lobby;

                if (lobby == _myLobby)
                {   // here with you
                    // When last seen here, renewed on every scan while they stay.
                    _with[id.m_SteamID] = now;
                    Game.PlayerName(id);   // the game's own name for them once it has one
                }
                else if (_with.TryGetValue(id.m_SteamID, out float left))
                {   // they were here and are not now
                    _with.Remove(id.m_SteamID);
                    // Removed either way, so a hop fires once. For example, seen here at 100 s and
                    // elsewhere at 105 s: reported.
                    if (watch && now - left <= WithSeconds) Hopped?.Invoke(id.m_SteamID, lobby);
                }
            }
            // Friends who go offline are never seen in another room. They drop out here after 300
            // s.
            foreach (ulong gone in _with.Where(w => now - w.Value > WithSeconds).Select(w => w.Key).ToList())
                _with.Remove(gone);
            // Carries each room's last info into the new group for the same lobby.
            foreach (FriendSession g in _groups)
            {
                if (groups.TryGetValue(g.Lobby, out var group)) group.Info = g.Info;
            }
            _groups = groups.Values.ToList();
            _lobbyOf = lobbyOf;
            notInSession.Sort(StringComparer.OrdinalIgnoreCase);
            NotInSession = notInSession;
            HasScanned = true;
            ScannedAt = now;
            // Makes the next Sessions call rebuild from the new groups.
            _shownFrame = -1;
        }
    }
}
