/*
 * Sends and receives hop notes over Steam lobby chat. SendHop posts a short ASCII line holding the
 * tag, HOP and a target lobby id into a lobby's chat. After Listen, each chat message in the lobby
 * held in Lobby from someone other than the local user is parsed, and a valid note raises Hopped
 * with the sender and target.
 */
using System;
using Steamworks;

namespace RoomHop
{
    internal sealed class HopChannel
    {
        private const string Tag = "OTRH1";
        private const string Hop = "HOP";

        /// <summary>
        /// Every chat entry is read into this one reused buffer, so at most its first 256 bytes are
        /// parsed.
        /// </summary>
        private readonly byte[] _buffer = new byte[256];
        private Callback<LobbyChatMsg_t>? _chatMsg;
        public CSteamID Lobby { get; set; } = CSteamID.Nil;

        public event Action<CSteamID, ulong>? Hopped;

        public void Listen()
        {
            // The single registration keeps repeated Listen calls from raising Hopped more than
            // once per message.
            if (_chatMsg == null)
                _chatMsg = Callback<LobbyChatMsg_t>.Create(OnChatMsg);
        }

        public static bool SendHop(CSteamID from, ulong target)
        {
            // A target of 42 becomes the text "OTRH1 HOP 42".
            byte[] note = System.Text.Encoding.ASCII.GetBytes($"{Tag} {Hop} {target}");
            return SteamMatchmaking.SendLobbyChatMsg(from, note, note.Length);
        }

        private void OnChatMsg(LobbyChatMsg_t msg)
        {
            if (Lobby == CSteamID.Nil || msg.m_ulSteamIDLobby != Lobby.m_SteamID)
                return;

            int length = SteamMatchmaking.GetLobbyChatEntry(
                Lobby, (int)msg.m_iChatID, out CSteamID sender, _buffer, _buffer.Length,
                out EChatEntryType _);
            // The local user's own notes come back through the same callback and are skipped here.
            if (length <= 0 || sender == SteamUser.GetSteamID())
                return;

            string text = System.Text.Encoding.ASCII.GetString(_buffer, 0, length).TrimEnd('\0');
            string[] parts = text.Split(' ');
            if (parts.Length < 3 || parts[0] != Tag || parts[1] != Hop)
                return;
            if (!ulong.TryParse(parts[2], out ulong target) || target == 0)
                return;

            // A throwing handler is logged instead of escaping into the Steam callback.
            try { Hopped?.Invoke(sender, target); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }
    }
}
