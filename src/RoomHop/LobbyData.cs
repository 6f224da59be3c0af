using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace RoomHop
{
    /// <summary>
    /// Whether a lobby still exists, and what its own data says, as Steam
    /// answers about it one lobby at a time.
    /// </summary>
    internal static class LobbyData
    {
        /// <summary>
        /// Get never asks about one lobby more often than this, however small its maxAge.
        /// </summary>
        private const float MinGap = 3f;           // The shortest time between two requests about one lobby.
        private const float WaitSeconds = 5f;      // How long an answer that hasn't come is still called soon.
        private const float ForgetAfter = 600f;    // Unused entries are dropped after this.
        private const float OursSeconds = 15f;     // How long a lobby this mod just asked about counts as its own.
        private static Callback<LobbyDataUpdate_t> _callback;
        private static float _nextPrune;

        // Each lobby asked about, and when.
        private static readonly Dictionary<ulong, Entry> Entries = new Dictionary<ulong, Entry>();

        /// <summary>
        /// Nothing is asked while a hop or one of the game's own joins is
        /// under way.
        /// </summary>
        public static bool Paused
        {
            get { return Hopper.Busy || Game.GameIsJoining; }
        }

        /// <summary>
        /// What's known about a lobby, asking Steam again once the last
        /// request is older than <paramref name="maxAge"/>.
        /// </summary>
        public static Entry Get(ulong lobby, float maxAge)
        {
            var now = Time.unscaledTime;
            if (!Entries.TryGetValue(lobby, out var entry))
                Entries[lobby] = entry = new Entry();
            // Every read refreshes UsedAt, so Prune only drops lobbies nobody has looked at for
            // ForgetAfter seconds.
            entry.UsedAt = now;

            // With maxAge 1 a lobby is still asked about at most every 3 s. When Steam isn't ready
            // or asking is paused, AskedAt stays as it was, so the next Get tries again.
            if (now - entry.AskedAt >= Mathf.Max(maxAge, MinGap) && Game.SteamReady && !Paused)
            {
                // The callback is made on the first request and kept for the rest of the game.
                if (_callback == null)
                    _callback = Callback<LobbyDataUpdate_t>.Create(OnData);
                // AskedAt is set before asking, so IsOurs and Waiting count the request at once.
                entry.AskedAt = now;
                // Steam turning the request down means the lobby's gone;
                // otherwise the answer comes through OnData.
                if (!SteamMatchmaking.RequestLobbyData(new CSteamID(lobby)))
                {
                    entry.Gone = true;
                    entry.Info = null;
                    entry.AnsweredAt = now;
                }
            }
            Prune(now);
            return entry;
        }

        /// <summary>
        /// Asked about by this mod a moment ago.
        /// </summary>
        public static bool IsOurs(ulong lobby)
        {
            return Entries.TryGetValue(lobby, out var entry) && Time.unscaledTime - entry.AskedAt < OursSeconds;
        }

        /// <summary>A lobby's own data, once Steam has answered about it.</summary>
        internal sealed class Entry
        {
            public SessionInfo Info;
            public bool Gone;
            public float UsedAt;

            /// <summary>
            /// Asked about a short while ago, and Steam hasn't said.
            /// </summary>
            public bool Waiting
            {
                get { return Info == null && !Gone && Time.unscaledTime - AskedAt < WaitSeconds; }
            }
            /// <summary>
            /// -1000 puts a new entry's last request far past any maxAge, so the first Get always
            /// asks, and Waiting starts false.
            /// </summary>
            public float AskedAt = -1000f;
            public float AnsweredAt = -1000f;
        }

        /// <summary>
        /// Steam's answer about a lobby: gone, or its data. A lobby whose
        /// version doesn't read as one counts as gone.
        /// </summary>
        private static void OnData(LobbyDataUpdate_t data)
        {
            // Entries only come from Get, so answers about lobbies never asked through Get are
            // ignored here.
            if (!Entries.TryGetValue(data.m_ulSteamIDLobby, out var entry)) return;
            try
            {
                entry.AnsweredAt = Time.unscaledTime;
                if (data.m_bSuccess == 0) { entry.Gone = true; entry.Info = null; return; }

                var info = SessionInfo.Read(new CSteamID(data.m_ulSteamIDLobby), 0);
                // Read lowercases the version, so an upper-case V counts too.
                entry.Gone = !info.Version.Contains("v");
                entry.Info = entry.Gone ? null : info;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        // Once a minute, drops the entries that haven't been used for a while.
        static void Prune(float now)
        {
            // Pruning only runs from inside Get. With no Get calls, nothing is dropped.
            if (now < _nextPrune) return;
            _nextPrune = now + 60f;
            // The keys are copied with ToList first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var lobby in Entries.Where(e => now - e.Value.UsedAt > ForgetAfter).Select(e => e.Key).ToList())
                Entries.Remove(lobby);
        }
    }
}
