// Stand-in for Steamworks.NET's API classes (SteamAPI, SteamUser, SteamUtils, SteamFriends,
// SteamMatchmaking, SteamNetworking), answering from the in-memory SteamNetwork. As with Steam,
// answers that come later (lobby data, lobby lists, chat) arrive through SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init() => true;
        public static void RunCallbacks() => SteamNetwork.RunCallbacks();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamNetwork.Me);
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new AppId_t(SteamNetwork.AppId);
    }

    // Every friend counts as immediate, and plays this game unless the host made them offline.
    public static class SteamFriends
    {
        private static List<ulong> Friends => SteamNetwork.Friends;

        public static int GetFriendCount(EFriendFlags flags) => Friends.Count;

        public static CSteamID GetFriendByIndex(int i, EFriendFlags flags) =>
            i >= 0 && i < Friends.Count ? new CSteamID(Friends[i]) : CSteamID.Nil;

        public static bool HasFriend(CSteamID id, EFriendFlags flags) => Friends.Contains(id.m_SteamID);

        // "" for a user whose name isn't known.
        public static string GetFriendPersonaName(CSteamID id) => SteamNetwork.Names.GetValueOrDefault(id.m_SteamID, "");

        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info)
        {
            info = default;
            if (!HasFriend(id, EFriendFlags.k_EFriendFlagImmediate) || SteamNetwork.Offline.Contains(id.m_SteamID)) return false;
            info.m_gameID = new CGameID(SteamUtils.GetAppID());
            info.m_steamIDLobby = new CSteamID(SteamNetwork.LobbyOf(id.m_SteamID));
            return true;
        }

        // True while the name has still to come. Here it only comes when the host sets it
        // (SteamNetwork.SetName); no PersonaStateChange_t follows.
        public static bool RequestUserInformation(CSteamID id, bool nameOnly) => !SteamNetwork.Names.ContainsKey(id.m_SteamID);
    }

    public static class SteamMatchmaking
    {
        private static Lobby? Of(CSteamID lobby) => SteamNetwork.Find(lobby.m_SteamID);

        public static int GetNumLobbyMembers(CSteamID lobby) => Of(lobby)?.Members.Count ?? 0;
        public static int GetLobbyMemberLimit(CSteamID lobby) => Of(lobby)?.Limit ?? 0;
        public static CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID(Of(lobby)?.Owner ?? 0);

        // Any existing lobby answers, asked about or not; "" for a missing key or lobby.
        public static string GetLobbyData(CSteamID lobby, string key) => Of(lobby)?.Data.GetValueOrDefault(key, "") ?? "";

        // False for an id that can't be a lobby; otherwise a LobbyDataUpdate_t follows, with
        // m_bSuccess 0 when no such lobby exists.
        public static bool RequestLobbyData(CSteamID lobby)
        {
            ulong id = lobby.m_SteamID;
            if (!SteamNetwork.IsLobbyId(id)) return false;
            SteamNetwork.Post(new LobbyDataUpdate_t
            {
                m_ulSteamIDLobby = id,
                m_bSuccess = (byte)(SteamNetwork.Find(id) != null ? 1 : 0),
            });
            return true;
        }

        // Filters gather for the next RequestLobbyList, which uses them up. Only "equal" compares
        // here; a lobby without the key doesn't match.
        public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison comparison) =>
            SteamNetwork.Filters.Add((key, value ?? ""));
        public static void AddRequestLobbyListResultCountFilter(int max) => SteamNetwork.MaxResults = max;
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter band) => SteamNetwork.Band = band;

        // The matching lobbies at the band's distance or nearer (Default when no band was given),
        // nearest first, at most the count asked for. LobbyMatchList_t goes to the CallResult Set
        // with the returned call; GetLobbyByIndex then reads the list.
        public static SteamAPICall_t RequestLobbyList()
        {
            var filters = SteamNetwork.Filters.ToList();
            var band = SteamNetwork.Band;
            int max = SteamNetwork.MaxResults < 0 ? int.MaxValue : SteamNetwork.MaxResults;
            SteamNetwork.Filters.Clear();
            SteamNetwork.MaxResults = -1;
            SteamNetwork.Band = ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault;

            var found = SteamNetwork.Lobbies
                .Where(l => l.Distance <= band && filters.All(f => l.Data.TryGetValue(f.Key, out var v) && v == f.Value))
                .OrderBy(l => l.Distance)
                .Take(max).Select(l => l.Id).ToList();
            return SteamNetwork.PostResult(new LobbyMatchList_t { m_nLobbiesMatching = (uint)found.Count }, found);
        }

        public static CSteamID GetLobbyByIndex(int i) =>
            i >= 0 && i < SteamNetwork.LastList.Count ? new CSteamID(SteamNetwork.LastList[i]) : CSteamID.Nil;

        // From Me, who must be a member; every member, Me too, gets a LobbyChatMsg_t.
        public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int size) =>
            SteamNetwork.Chat(lobby.m_SteamID, SteamNetwork.Me, body.AsSpan(0, Math.Clamp(size, 0, body.Length)).ToArray());

        // Copies as much of the message as fits and returns that length; 0 for a chat id not of this lobby.
        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID sender, byte[] data, int size, out EChatEntryType type)
        {
            sender = CSteamID.Nil;
            type = EChatEntryType.k_EChatEntryTypeChatMsg;
            var log = SteamNetwork.ChatLog;
            if (chatId < 0 || chatId >= log.Count || log[chatId].Lobby != lobby.m_SteamID) return 0;
            var entry = log[chatId];
            sender = new CSteamID(entry.From);
            int length = Math.Min(entry.Data.Length, Math.Min(size, data.Length));
            Array.Copy(entry.Data, data, length);
            return length;
        }
    }

    public static class SteamNetworking
    {
        public static bool SendP2PPacket(CSteamID to, byte[] data, uint size, EP2PSend type, int channel)
        {
            SteamNetwork.SendPacket(SteamNetwork.Me, to.m_SteamID, channel, data.AsSpan(0, (int)Math.Min(size, (uint)data.Length)).ToArray());
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            size = 0;
            if (!SteamNetwork.Packets.TryGetValue(channel, out var queue) || queue.Count == 0) return false;
            size = (uint)queue.Peek().Data.Length;
            return true;
        }

        // Takes the channel's oldest packet, copying as much as fits.
        public static bool ReadP2PPacket(byte[] dest, uint size, out uint read, out CSteamID from, int channel)
        {
            read = 0;
            from = CSteamID.Nil;
            if (!SteamNetwork.Packets.TryGetValue(channel, out var queue) || queue.Count == 0) return false;
            var (sender, data) = queue.Dequeue();
            read = (uint)Math.Min(data.Length, Math.Min(size, (uint)dest.Length));
            Array.Copy(data, dest, read);
            from = new CSteamID(sender);
            return true;
        }
    }
}
