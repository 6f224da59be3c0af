/*
 * Drives a hop from the current session to another Steam lobby as a static state machine over
 * Stage. Check requests the lobby's data and enters Checking. OnLobbyData validates the reply and
 * moves to Confirming with Target set. Confirm then either asks the host (Asking, with the answer
 * polled by ReadAnswer) or enters Joining through JoinWhenData, which fetches the data again and
 * joins once it arrives. Update must run every frame to time out Checking and Joining and to
 * detect arrival. Stop resets the stage and reports through Said.
 */
using System;
using Steamworks;
using UnityEngine;

namespace RoomHop
{
    internal enum HopStage { None, Checking, Confirming, Asking, Joining }

    internal static class Hopper
    {
        private const float CheckSeconds = 10f;
        private const float JoinSeconds = 60f;
        private const float StartSeconds = 3f;

        /// <summary>
        /// Lobby id being checked or joined; Stop leaves it in place, but IsWaitingFor also
        /// requires a matching stage.
        /// </summary>
        private static ulong _lobby;
        private static CSteamID _host = CSteamID.Nil;
        private static Callback<LobbyDataUpdate_t>? _dataCallback;
        private static ulong _from;
        /// <summary>
        /// True during Joining until fresh lobby data arrives and Join runs.
        /// </summary>
        private static bool _joinWhenData;
        private static float _started;
        /// <summary>
        /// Deadline shared by the stages: 10 s for a data request, then 60 s once Join starts the
        /// actual join.
        /// </summary>
        private static float _until;

        public static HopStage Stage { get; private set; } = HopStage.None;
        public static SessionInfo? Target { get; private set; }
        public static string TargetName { get; private set; } = "";

        // Raised with each message meant for the player
        public static event Action<string>? Said;

        private static bool Debug => Plugin.Settings.DebugLog.Value;

        public static bool Busy => Stage == HopStage.Checking || Stage == HopStage.Joining;
        /// <summary>
        /// True only while a data request for that lobby is pending: in Checking, or in Joining
        /// before its data came.
        /// </summary>
        public static bool IsWaitingFor(ulong lobby) => lobby == _lobby &&
            (Stage == HopStage.Checking || (Stage == HopStage.Joining && _joinWhenData));

        public static void Check(ulong lobby, string? name)
        {
            // A new check while Checking or Confirming replaces the earlier one, but one during
            // Asking or Joining is ignored.
            if (Stage == HopStage.Asking || Stage == HopStage.Joining) return;
            if (!Game.SteamReady) { Say("Steam isn't ready yet"); return; }
            if (lobby == Game.Lobby.m_SteamID) { Say("You're already in that session"); return; }

            _dataCallback ??= Callback<LobbyDataUpdate_t>.Create(OnLobbyData);
            // Clearing first means a rejected request leaves the stage at None with no stale
            // Target.
            Stage = HopStage.None;
            Target = null;
            TargetName = name ?? "";

            var id = new CSteamID(lobby);
            // A false result from RequestLobbyData is reported as an invalid code.
            if (!SteamMatchmaking.RequestLobbyData(id)) { Say("That isn't a session code"); return; }

            _lobby = lobby;
            _until = Time.unscaledTime + CheckSeconds;
            Stage = HopStage.Checking;
            Log($"Checking session {lobby}.");
        }

        public static void Confirm()
        {
            if (Stage != HopStage.Confirming || Target == null) return;
            try
            {
                // The session being left is remembered, so Update can see when the game stays in
                // it and TellOthers knows where to post.
                _from = Game.Lobby.m_SteamID;
                if (Target.Ask)
                {
                    string ownerText = SteamMatchmaking.GetLobbyData(new CSteamID(Target.Id), "owner");
                    // A missing, unparsable or zero owner value ends the hop before any request is
                    // sent.
                    if (!ulong.TryParse(ownerText, out ulong owner) || owner == 0)
                    { Stop("Couldn't find that session's host"); return; }
                    _host = new CSteamID(owner);
                    Stage = HopStage.Asking;
                    Game.AskToJoin(Target.Id);
                    Log($"Asked {owner} to join session {Target.Id}.");
                    return;
                }
                Log($"Hopping to session {Target.Id}.");
                // The data is fetched again rather than reusing Target, so the closed and version
                // checks repeat right before the join.
                JoinWhenData();
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); Stop("Something went wrong. See the BepInEx log."); }
        }

        public static void Cancel()
        {
            // Joining has no cancel path, and None does nothing.
            switch (Stage)
            {
                case HopStage.Checking:
                case HopStage.Confirming: Stop(null); break;
                case HopStage.Asking:
                    Game.CancelAsk();
                    Stop("Request cancelled");
                    break;
            }
        }

        public static void Update()
        {
            switch (Stage)
            {
                case HopStage.Checking:
                    if (Time.unscaledTime > _until) Stop("Couldn't reach that session");
                    break;
                case HopStage.Asking:
                    // Leaving the world while a request is pending withdraws it without a message.
                    if (!Game.InWorld) { Game.CancelAsk(); Stop(null); }
                    break;
                case HopStage.Joining:
                    // Until the data arrives, only the 10-second deadline applies.
                    if (_joinWhenData) { if (Time.unscaledTime > _until) Stop("Couldn't reach that session"); break; }

                    if (Game.InWorld)
                    {
                        ulong now = Game.Lobby.m_SteamID;
                        // Arrival is the current lobby matching the target. Staying in the old
                        // session more than 3 s after Join started, while not connecting, counts
                        // as failure: started at 100, still there at 103.5 and idle, the hop
                        // stops.
                        if (now == _lobby) { Log("Arrived."); Stop(null); }
                        else if (now == _from && now != 0 && Time.unscaledTime > _started + StartSeconds
                                 && !MonoSingleton<MultiplayerManager>.I.IsConnecting)
                            Stop("The game didn't join that session");
                    }
                    // The 60-second cap ends the hop quietly; the Stage test skips it when a
                    // branch above has already stopped.
                    if (Stage == HopStage.Joining && Time.unscaledTime > _until) Stop(null);
                    break;
            }
        }

        private static void JoinWhenData()
        {
            Stage = HopStage.Joining;
            _joinWhenData = true;
            _until = Time.unscaledTime + CheckSeconds;
            // A refused request ends the hop at once instead of waiting out the deadline.
            if (!SteamMatchmaking.RequestLobbyData(new CSteamID(_lobby))) Stop("Couldn't reach that session");
        }

        private static void OnLobbyData(LobbyDataUpdate_t data)
        {
            if (data.m_ulSteamIDLobby != _lobby) return;

            // While Joining waits, every reply for the lobby goes to Join, including failed ones,
            // which Join itself rejects.
            if (Stage == HopStage.Joining && _joinWhenData)
            { Join(data); return; }
            if (Stage != HopStage.Checking) return;

            try
            {
                if (data.m_bSuccess == 0) { Stop("That session has closed"); return; }
                var info = SessionInfo.Read(new CSteamID(_lobby), 0);
                string name = Game.StyledName(info.Name);
                // A version value without a "v" is treated as not an open session of this game.
                if (!info.Version.Contains("v"))
                { Stop("That isn't an open On-Together session"); return; }
                if (info.Version != Game.Version)
                { Stop(name + " runs another version of the game"); return; }
                // Full is only believed when the lobby reports members, so a zero-member lobby is
                // not rejected as full.
                if (info.Members > 0 && info.Full)
                { Stop(name + " is full"); return; }

                Target = info;
                TargetName = info.Name;
                Stage = HopStage.Confirming;
                Log($"Session {_lobby}: {info.Members}/{info.Places}, ask to join {info.Ask}.");
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); Stop("Something went wrong. See the BepInEx log."); }
        }

        private static void Join(LobbyDataUpdate_t data)
        {
            // Cleared first so later data updates don't re-enter Join and Update switches to its
            // arrival checks.
            _joinWhenData = false;
            try
            {
                // A missing version becomes empty, which fails the "v" test and reads as closed.
                string version = (SteamMatchmaking.GetLobbyData(new CSteamID(_lobby), "version") ?? "").Trim().ToLowerInvariant();
                if (data.m_bSuccess == 0 || !version.Contains("v")) { Stop("That session has closed"); return; }
                if (version != Game.Version) { Stop("That session runs another version of the game"); return; }

                // Start time for the 3-second grace in Update; the deadline grows to 60 s.
                _started = Time.unscaledTime;
                _until = Time.unscaledTime + JoinSeconds;
                Log($"Joining session {_lobby}.");
                // Posted before the join call, while the player is still in the old session.
                TellOthers();
                Game.JoinFromWorld(_lobby);
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); Stop("Something went wrong. See the BepInEx log."); }
        }

        // Leaves a note in the session you're leaving, so the others still there can follow.
        // Only a public target is shared, and only when someone else is in the old session.
        private static void TellOthers()
        {
            try
            {
                // Skipped when the setting is off, there is no old session, or the target is that
                // same session.
                if (!Plugin.Settings.TellOthers.Value || _from == 0 || _from == _lobby) return;
                var mine = new CSteamID(_from);
                // The target counts as public only when its "public" value is "t" after trimming
                // and lowercasing.
                bool open = (SteamMatchmaking.GetLobbyData(new CSteamID(_lobby), "public") ?? "").Trim().ToLowerInvariant() == "t";
                // Under two members means nobody but the player is there to tell.
                if (!open || SteamMatchmaking.GetNumLobbyMembers(mine) < 2) return;
                bool sent = HopChannel.SendHop(mine, _lobby);
                Log(sent ? "Told the others here where you're hopping."
                         : "Steam didn't send the note to the others.");
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        // Reads the host's answer to a join request; only packets from the host count.
        public static void ReadAnswer()
        {
            if (Stage != HopStage.Asking || !Game.InWorld || !Game.SteamReady) return;
            // Reads at most one packet from channel 1 per call, so it has to be polled repeatedly.
            if (!SteamNetworking.IsP2PPacketAvailable(out uint size, 1) || size == 0) return;

            var buffer = new byte[size];
            if (!SteamNetworking.ReadP2PPacket(buffer, size, out uint len, out CSteamID from, 1)) return;
            // A packet from anyone else has already been read and is dropped.
            if (from != _host) return;

            string answer = System.Text.Encoding.UTF8.GetString(buffer, 0, (int)len);
            string name = Game.StyledName(TargetName);
            Log("The host answered: " + answer);
            if (answer.StartsWith("ACCEPT", StringComparison.Ordinal))
            {
                Game.CancelAsk();
                Say("Let in! Hopping to " + name);
                // Acceptance still goes through JoinWhenData, so the session is checked once more
                // before joining.
                JoinWhenData();
            }
            else if (answer.StartsWith("REJECT", StringComparison.Ordinal))
            {
                Game.CancelAsk();
                string[] parts = answer.Split(' ');
                // A bare or unparsable reason counts as Full: "REJECT Banned" gives Banned,
                // "REJECT" gives Full.
                var why = RejectReason.Full;
                if (parts.Length > 1 && Enum.TryParse(parts[1].Trim(), out RejectReason parsed)) why = parsed;
                switch (why)
                {
                    case RejectReason.Banned: Stop("You're banned from " + name); break;
                    case RejectReason.Closed: Stop(name + "'s host said no"); break;
                    case RejectReason.Full: Stop(name + " is full"); break;
                    default: Stop(name + "'s host isn't there anymore"); break;
                }
            }
        }

        private static void Stop(string? message)
        {
            // _lobby, _from and TargetName are left as they were and are overwritten by the next
            // Check or Confirm.
            Stage = HopStage.None;
            Target = null;
            _host = CSteamID.Nil;
            _joinWhenData = false;
            if (message != null) Say(message);
        }

        private static void Say(string message)
        {
            Log(message);
            Said?.Invoke(message);
        }

        private static void Log(string message)
        {
            // Only logs when the DebugLog setting is on; Said is raised regardless.
            if (Debug) Plugin.Log.LogInfo(message);
        }
    }
}
