/*
 * Reads sessions from Steam lobby data and runs the session search. SessionInfo.Read turns one
 * lobby's data keys into typed fields. SessionSearch sends one lobby-list request at a time: the
 * three distance bands nearest first, then, if the widest band came back full, up to five lookups
 * for favourite hosts not yet found. Start begins a search, and Update must be called each frame
 * to send the next request and to notice timeouts. Finish either publishes Results or marks the
 * search Failed; a failed search leaves the earlier Results in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace RoomHop
{
    /// <summary>
    /// A session as its lobby's own data tells it: its people, its size, and
    /// the flags its host has set for it.
    /// </summary>
    internal sealed class SessionInfo
    {
        public ulong Id;
        public string Name = "";
        public int Members;
        public int Limit;
        public bool Ask;
        public bool Voice;
        public bool Public;
        /// <summary>
        /// One slot per Game.TagKeys entry, in the same order; Read fills each one.
        /// </summary>
        public readonly bool[] Tags = new bool[Game.TagKeys.Length];
        public string Version = "";
        public ulong Owner;

        /// <summary>
        /// Which of the search's distance bands found it, counting from 1;
        /// 0 when it was read outside a search.
        /// </summary>
        public int Band;

        /// <summary>
        /// Limit minus one, never below 0. With Limit 8 there are 7 places, so 7 members make the
        /// session Full. A Limit of 0 or 1 gives 0 places, and such a session always counts as
        /// full.
        /// </summary>
        public int Places { get { return Math.Max(0, Limit - 1); } }
        public bool Full { get { return Members >= Places; } }

        /// <summary>
        /// Both names are built from Name on first use and then cached, so a later change to Name
        /// doesn't update them.
        /// </summary>
        public string StyledName { get { return _styled ?? (_styled = Game.StyledName(Name)); } }
        public string PlainName { get { return _plain ?? (_plain = Game.PlainName(Name)); } }

        private string _styled;
        private string _plain;

        /// <summary>
        /// Name is kept raw. The flags go through Data, which trims and lowercases them, so " T "
        /// reads as true. Owner stays 0 when the owner key isn't a number, and Band is passed
        /// through unchanged.
        /// </summary>
        public static SessionInfo Read(CSteamID lobby, int band)
        {
            var info = new SessionInfo
            {
                Id = lobby.m_SteamID,
                Name = SteamMatchmaking.GetLobbyData(lobby, "Name") ?? "",
                Members = SteamMatchmaking.GetNumLobbyMembers(lobby),
                Limit = SteamMatchmaking.GetLobbyMemberLimit(lobby),
                Ask = Data(lobby, "request") == "t",
                Voice = Data(lobby, "voice") == "t",
                Public = Data(lobby, "public") == "t",
                Band = band,
                Version = Data(lobby, "version"),
            };
            ulong.TryParse(Data(lobby, "owner"), out info.Owner);
            for (var t = 0; t < Game.TagKeys.Length; t++)
                info.Tags[t] = Data(lobby, Game.TagKeys[t]) == "t";
            return info;
        }

        static string Data(CSteamID lobby, string key)
        {
            // A missing key reads as an empty string.
            return (SteamMatchmaking.GetLobbyData(lobby, key) ?? "").Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Steam's own answer to a search, read from its own lobby data.
    /// </summary>
    internal sealed class SessionSearch
    {
        /// <summary>
        /// Only the latest request's CallResult is kept. OnList ignores answers tied to any other,
        /// so a late reply from an earlier step or search is dropped.
        /// </summary>
        private CallResult<LobbyMatchList_t> _call;
        private readonly List<SessionInfo> _found = new List<SessionInfo>();
        /// <summary>
        /// Lobby ids already added in this search, across all bands and lookups. A lobby found
        /// nearby is not added again from a wider band, so it keeps the nearer band number.
        /// </summary>
        private readonly HashSet<ulong> _seen = new HashSet<ulong>();
        private int _band = -1;       // Which distance band's search is in flight, -1 when idle.
        private float _answerBy;
        /// <summary>
        /// Set by OnList when another request is due; the next Update clears it and sends that
        /// request.
        /// </summary>
        private bool _askNext;
        private readonly Queue<ulong> _owners = new Queue<ulong>();  // Hosts the favourite-host follow-ups still to ask.
        /// <summary>
        /// The host the current follow-up asks about, used only in the debug log.
        /// </summary>
        private ulong _owner;

        /// <summary>
        /// Filled by the caller with the favourite hosts to look up when the widest band is cut
        /// short.
        /// </summary>
        public List<ulong> WantedOwners { get; set; } = new List<ulong>();

        public List<SessionInfo> Results { get; private set; } = new List<SessionInfo>();
        public float FinishedAt { get; private set; } = -1000f;
        public bool Searching { get { return _band >= 0; } }
        public bool HasSearched { get; private set; }
        public bool Failed { get; private set; }

        // A search was sent a moment ago, so lobby answers may be its own.
        public static bool JustAsked { get { return Time.unscaledTime - _askedAt < 5f; } }
        /// <summary>
        /// Static, so JustAsked covers every search. It stays true for 5 seconds after any request,
        /// and InviteCheckPatch uses it to keep such answers from the game.
        /// </summary>
        private static float _askedAt = -1000f;

        /// <summary>
        /// Steam's distance bands, nearest first, each searched in turn.
        /// </summary>
        static readonly ELobbyDistanceFilter[] Bands = {
            ELobbyDistanceFilter.k_ELobbyDistanceFilterClose,
            ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault,
            ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide,
        };
        const int PerBand = 50;
        const int MaxOwnerLookups = 5;   // Favourite hosts looked up on their own after the bands.
        const float AnswerSeconds = 15f;

        /// <summary>
        /// Ignored while a search runs or Steam isn't ready. The working sets are cleared here, but
        /// Results stays as it was until the next successful Finish.
        /// </summary>
        public void Start()
        {
            if (Searching || !Game.SteamReady) return;
            _found.Clear();
            _seen.Clear();
            _owners.Clear();
            _owner = 0ul;
            _band = 0;
            _askNext = false;
            Request();
        }

        public void Update()
        {
            if (!Searching) return;
            try
            {
                if (_askNext)
                {
                    _askNext = false;
                    Request();
                }
                else if (Time.unscaledTime > _answerBy)
                {
                    // When _band equals Bands.Length, the search is in the favourite-host
                    // follow-ups.
                    var from = _band < Bands.Length ? "band " + (_band + 1) + " of " + Bands.Length :
                               "a favourite host";
                    Plugin.Log.LogWarning("Steam didn't answer the session search (" + from + ", " + _found.Count + " found so far).");
                    // A timeout counts as failed only if nothing was found. If bands 1 and 2
                    // answered with 30 sessions and band 3 timed out, Results becomes those 30.
                    Finish(_found.Count == 0);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); Finish(true); }
        }

        private void Request()
        {
            // The game's own filters: its public index, its version, and the
            // sessions that haven't started their game yet.
            SteamMatchmaking.AddRequestLobbyListStringFilter("public", "t", ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListStringFilter("version", Game.Version, ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListStringFilter("Started", "False", ELobbyComparison.k_ELobbyComparisonEqual);

            // A band request caps its answer at 50 lobbies. A follow-up asks for one lobby whose
            // owner key matches, at any distance.
            if (_band < Bands.Length)
            {
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(PerBand);
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(Bands[_band]);
            }
            else
            {
                // The follow-ups: one favourite host's session, asked at any
                // distance.
                _owner = _owners.Dequeue();
                // Only reached with hosts queued, since OnList sets _askNext past the bands only
                // when _owners isn't empty.
                SteamMatchmaking.AddRequestLobbyListStringFilter("owner", _owner.ToString(), ELobbyComparison.k_ELobbyComparisonEqual);
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(1);
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            }
            // The band is copied and the call is captured by the closure, so OnList can tell this
            // answer from one meant for a later request.
            var band = _band;
            CallResult<LobbyMatchList_t> call = null;
            call = CallResult<LobbyMatchList_t>.Create((result, ioFailure) => OnList(call, band, result, ioFailure));
            _call = call;
            call.Set(SteamMatchmaking.RequestLobbyList());

            _askedAt = Time.unscaledTime;
            _answerBy = Time.unscaledTime + AnswerSeconds;
        }

        private void OnList(CallResult<LobbyMatchList_t> call, int band, LobbyMatchList_t result, bool ioFailure)
        {
            if (!Searching || call != _call || band != _band) return;
            try
            {
                if (ioFailure)
                {
                    Plugin.Log.LogWarning("Steam couldn't run the session search.");
                    Finish(_found.Count == 0);
                    return;
                }

                // The results are read by index, from 0 up to the count Steam reports.
                var matching = (int)result.m_nLobbiesMatching;
                for (var i = 0; i < matching; i++)
                {
                    var lobby = SteamMatchmaking.GetLobbyByIndex(i);
                    if (lobby.m_SteamID == 0 || !_seen.Add(lobby.m_SteamID)) continue;

                    // Bands are numbered 1 to 3. During follow-ups _band is 3, so 3 + 1 is capped
                    // to 3 and a host's session counts as worldwide.
                    _found.Add(SessionInfo.Read(lobby, Math.Min(_band + 1, Bands.Length)));
                }
                if (Plugin.Settings.DebugLog.Value)
                {
                    var from = _band < Bands.Length ? "Band " + (_band + 1) : "Host " + _owner;
                    Plugin.Log.LogInfo(from + ": Steam sent " + matching + " sessions, " + _found.Count + " in all.");
                }

                // When the widest band came back full, the favourite hosts it
                // didn't show are looked up on their own, one at a time.
                if (_band == Bands.Length - 1 && matching >= PerBand)
                {
                    // Only after the worldwide band returns 50 or more, which means its list may
                    // be cut short. Queued hosts are nonzero, own no session found so far, appear
                    // once each, and number at most five.
                    foreach (var owner in WantedOwners
                        .Where(o => o != 0 && _found.All(s => s.Owner != o))
                        .Distinct().Take(MaxOwnerLookups))
                        _owners.Enqueue(owner);
                }

                // _band stops at Bands.Length, so every follow-up is sent with band 3 and its
                // answer passes the check in OnList. The search finishes once the queue is empty.
                if (_band < Bands.Length) _band++;
                if (_band < Bands.Length || _owners.Count > 0)
                {
                    _askNext = true;
                    _answerBy = Time.unscaledTime + AnswerSeconds;
                }
                else
                {
                    Finish(false);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); Finish(true); }
        }

        private void Finish(bool failed)
        {
            // Clears the in-flight state so Searching turns false. Results and HasSearched change
            // only on success, so a failure keeps the last good list.
            _band = -1;
            _askNext = false;
            _call = null;
            _owner = 0ul;
            _owners.Clear();
            Failed = failed;
            FinishedAt = Time.unscaledTime;

            if (!failed)
            {
                Results = new List<SessionInfo>(_found);
                HasSearched = true;
                if (Plugin.Settings.DebugLog.Value) Plugin.Log.LogInfo("Found " + Results.Count + " sessions.");
            }
        }
    }
}
