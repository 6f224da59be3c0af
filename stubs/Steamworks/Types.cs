// Stand-in for Steamworks.NET's types: the ids, enums and callback structs that src/ reads, and
// Callback<T> / CallResult<T>, which SteamAPI.RunCallbacks feeds from the in-memory SteamNetwork.
using System;
using System.Globalization;

namespace Steamworks
{
    public record struct CSteamID(ulong m_SteamID)
    {
        public ulong m_SteamID = m_SteamID;
        public static readonly CSteamID Nil = default;
        public override string ToString() => m_SteamID.ToString(CultureInfo.InvariantCulture);
    }

    public record struct AppId_t(uint m_AppId)
    {
        public uint m_AppId = m_AppId;
    }

    // A game id keeps its app id in the low 24 bits.
    public record struct CGameID(ulong m_GameID)
    {
        public ulong m_GameID = m_GameID;
        public CGameID(AppId_t app) : this(app.m_AppId & 0xFFFFFFul) { }
        public AppId_t AppID() => new AppId_t((uint)(m_GameID & 0xFFFFFF));
    }

    public record struct SteamAPICall_t(ulong m_SteamAPICall)
    {
        public ulong m_SteamAPICall = m_SteamAPICall;
    }

    public enum EFriendFlags { k_EFriendFlagImmediate }
    public enum ELobbyComparison { k_ELobbyComparisonEqual }
    // In order, nearest first: a band returns the lobbies at that distance or nearer.
    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterClose, k_ELobbyDistanceFilterDefault, k_ELobbyDistanceFilterFar, k_ELobbyDistanceFilterWorldwide }
    public enum EChatEntryType { k_EChatEntryTypeChatMsg = 1 }
    public enum EP2PSend { k_EP2PSendReliable }

    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public byte m_bSuccess; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby; public uint m_iChatID; }
    public struct FriendGameInfo_t { public CGameID m_gameID; public CSteamID m_steamIDLobby; }

    // call is 0 for a callback (goes to every Callback<T> of its type), else the SteamAPICall_t it answers.
    internal interface IListener { void Deliver(ulong call, object payload); }

    public sealed class Callback<T> : IListener where T : struct
    {
        private readonly Action<T> _run;
        private Callback(Action<T> run) { _run = run; }

        // Registered at once, until SteamNetwork.Reset.
        public static Callback<T> Create(Action<T> run)
        {
            var callback = new Callback<T>(run);
            SteamNetwork.Listeners.Add(callback);
            return callback;
        }

        void IListener.Deliver(ulong call, object payload) { if (call == 0 && payload is T t) _run(t); }
    }

    public sealed class CallResult<T> : IListener where T : struct
    {
        private readonly Action<T, bool> _run;   // (result, ioFailure)
        private ulong _call;
        private CallResult(Action<T, bool> run) { _run = run; }

        public static CallResult<T> Create(Action<T, bool> run) => new CallResult<T>(run);

        // Waits for that call's result, once; a later Set replaces the call waited for.
        public void Set(SteamAPICall_t call)
        {
            _call = call.m_SteamAPICall;
            if (!SteamNetwork.Listeners.Contains(this)) SteamNetwork.Listeners.Add(this);
        }

        void IListener.Deliver(ulong call, object payload)
        {
            if (call == 0 || call != _call || payload is not T t) return;
            _call = 0;
            SteamNetwork.Listeners.Remove(this);
            _run(t, false);
        }
    }
}
