// Stand-in for the Steam network itself (not a Steamworks API): an in-memory world of users,
// lobbies, friends, lobby chat and P2P packets that the example host and the tests fill, and that
// the Steamworks stand-in classes (SteamMatchmaking, SteamFriends, ...) read and change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Steamworks
{
    public sealed class Lobby
    {
        public ulong Id;
        public ulong Owner;
        public int Limit;
        public ELobbyDistanceFilter Distance;
        public readonly List<ulong> Members = new List<ulong>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    // Lobby ids follow Steam's id layout for a lobby: universe 1 (top 8 bits), account type 8 = chat
    // (next 4 bits) and the lobby instance flags (next 20 bits, top nibble 6), so the top 16 bits are
    // 0x0186: 109775240917090304 <= id <= 110056715893800959, e.g. 109775241000000001. AddLobby
    // refuses any other id, and RequestLobbyData is false for one.
    public static class SteamNetwork
    {
        private const ulong MadeUpBase = 76561199900000000; // SetMemberCount's made-up members count up from here

        public static ulong Me { get; set; }
        public static event Action<ulong, ulong, int, byte[]>? PacketSent;   // from, to, channel, data
        public static event Action<ulong, ulong, byte[]>? ChatSent;   // lobby, from, data: every lobby chat message

        internal const uint AppId = 2000000;   // this game's
        internal static readonly List<Lobby> Lobbies = new List<Lobby>();  // in the order they were added
        private static readonly HashSet<ulong> MadeUp = new HashSet<ulong>();
        private static ulong _madeUpCount;
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        internal static readonly List<ulong> Friends = new List<ulong>();
        internal static readonly HashSet<ulong> Offline = new HashSet<ulong>();   // friends not playing
        internal static readonly List<(ulong Lobby, ulong From, byte[] Data)> ChatLog = new List<(ulong, ulong, byte[])>(); // index = chat id
        internal static readonly Dictionary<int, Queue<(ulong From, byte[] Data)>> Packets = new Dictionary<int, Queue<(ulong, byte[])>>();

        // Registered Callback<T>s and waiting CallResult<T>s, and what RunCallbacks is to deliver:
        // (call id, or 0 for a callback; the struct; for a lobby list, the lobby ids it found).
        internal static readonly List<IListener> Listeners = new List<IListener>();
        private static readonly List<(ulong Call, object Payload, List<ulong>? Found)> Queue = new List<(ulong, object, List<ulong>?)>();
        private static ulong _lastCall;

        // The lobby list request being built, and the last list delivered (GetLobbyByIndex).
        internal static readonly List<(string Key, string Value)> Filters = new List<(string, string)>();
        internal static int MaxResults = -1;
        internal static ELobbyDistanceFilter Band = ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault;
        internal static List<ulong> LastList = new List<ulong>();

        public static void Reset()
        {
            Me = 0;
            PacketSent = null;
            ChatSent = null;
            Lobbies.Clear(); MadeUp.Clear(); _madeUpCount = 0;
            Names.Clear(); Friends.Clear(); Offline.Clear(); ChatLog.Clear(); Packets.Clear();
            Listeners.Clear(); Queue.Clear(); _lastCall = 0;
            Filters.Clear(); MaxResults = -1; Band = ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault;
            LastList = new List<ulong>();
        }

        internal static bool IsLobbyId(ulong id) => id >> 48 == 0x0186;

        public static void SetName(ulong user, string name) => Names[user] = name ?? "";

        public static Lobby AddLobby(ulong id, ulong owner, int limit, ELobbyDistanceFilter distance)
        {
            if (!IsLobbyId(id)) throw new ArgumentException("not a lobby id (its top 16 bits must be 0x0186, e.g. 109775241000000001): " + id);
            Close(id);
            var lobby = new Lobby { Id = id, Owner = owner, Limit = limit, Distance = distance };
            Lobbies.Add(lobby);
            Join(id, owner);
            return lobby;
        }

        public static Lobby? Find(ulong id) => id == 0 ? null : Lobbies.FirstOrDefault(l => l.Id == id);

        public static void SetMemberCount(ulong lobby, int count)
        {
            var l = Find(lobby);
            if (l == null) return;
            for (int i = l.Members.Count - 1; i >= 0 && l.Members.Count > count; i--)
                if (l.Members[i] != l.Owner && MadeUp.Remove(l.Members[i])) l.Members.RemoveAt(i);
            while (l.Members.Count < count)
            {
                ulong id = MadeUpBase + ++_madeUpCount;
                MadeUp.Add(id);
                l.Members.Add(id);
            }
        }

        public static void Close(ulong lobby) => Lobbies.RemoveAll(l => l.Id == lobby);

        // Join(0, user) is Leave(user); a lobby that doesn't exist changes nothing. Joining ignores
        // the member limit: the joiner checks it.
        public static void Join(ulong lobby, ulong user)
        {
            var to = Find(lobby);
            if (lobby != 0 && to == null || to != null && to.Members.Contains(user)) return;
            Leave(user);
            to?.Members.Add(user);
        }

        private static void Leave(ulong user)
        {
            var from = Lobbies.FirstOrDefault(l => l.Members.Contains(user));
            if (from == null) return;
            from.Members.Remove(user);
            if (from.Members.Count == 0) Close(from.Id);
            else if (from.Owner == user) from.Owner = from.Members[0];
        }

        public static ulong LobbyOf(ulong user) => Lobbies.FirstOrDefault(l => l.Members.Contains(user))?.Id ?? 0;

        // A friend who isn't playing is in no lobby.
        public static void AddFriend(ulong id, string name, ulong lobby, bool playing)
        {
            if (!Friends.Contains(id)) Friends.Add(id);
            if (playing) Offline.Remove(id);
            else Offline.Add(id);
            SetName(id, name);
            Join(lobby, id);
        }

        public static void SendChat(ulong lobby, ulong from, string text) => Chat(lobby, from, Encoding.UTF8.GetBytes(text));

        // Only a member can chat; the message reaches every member, so Me hears it when Me is in.
        internal static bool Chat(ulong lobby, ulong from, byte[] data)
        {
            var l = Find(lobby);
            if (l == null || !l.Members.Contains(from)) return false;
            ChatLog.Add((lobby, from, data));
            ChatSent?.Invoke(lobby, from, data);
            if (l.Members.Contains(Me))
                Post(new LobbyChatMsg_t { m_ulSteamIDLobby = lobby, m_iChatID = (uint)(ChatLog.Count - 1) });
            return true;
        }

        // A packet to Me waits on its channel for ReadP2PPacket; one to anyone else is only announced.
        public static void SendPacket(ulong from, ulong to, int channel, byte[] data)
        {
            if (to != Me) { PacketSent?.Invoke(from, to, channel, data); return; }
            if (!Packets.TryGetValue(channel, out var queue)) Packets[channel] = queue = new Queue<(ulong, byte[])>();
            queue.Enqueue((from, data.ToArray()));
        }

        // Queues a callback struct for every registered Callback<T> of its type.
        internal static void Post(object payload) => Queue.Add((0, payload, null));

        internal static SteamAPICall_t PostResult(object payload, List<ulong>? found)
        {
            var call = new SteamAPICall_t(++_lastCall);
            Queue.Add((call.m_SteamAPICall, payload, found));
            return call;
        }

        // Delivers what was queued before this call; whatever the handlers queue waits for the next.
        internal static void RunCallbacks()
        {
            var due = Queue.ToArray();
            Queue.Clear();
            foreach (var (call, payload, found) in due)
            {
                if (found != null) LastList = found;
                foreach (var listener in Listeners.ToArray())
                {
                    try { listener.Deliver(call, payload); }
                    catch (Exception e) { Console.WriteLine("[Steam] a callback threw: " + e); }
                }
            }
        }
    }
}
