using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;

namespace RoomHop
{
    /// <summary>A Steam friend, as the last scan found them.</summary>
    internal sealed class Friend
    {
        public ulong Id;
        public string Name;
    }

    /// <summary>One room that friends of yours are in, however few.</summary>
    internal sealed class FriendSession
    {
        /// <summary>
        /// Steam id of the room. Info stays null until its data arrives.
        /// </summary>
        public ulong Lobby;
        public SessionInfo Info;
        public readonly List<Friend> Friends = new List<Friend>();

        private string _line;
        private ulong _lineOwner;

        /// <summary>The whole line, built once per host — it is asked for every frame open.</summary>
        public string Line
        {
            get
            {
                // Cached per host id, with 0 for no info. A change of host rebuilds the line.
                if (_line != null && _lineOwner == (Info?.Owner ?? 0)) return _line;
                _lineOwner = Info?.Owner ?? 0;
                // Host first, then by name ignoring case. Plain keeps a name from opening tags in
                // the line.
                IEnumerable<string> names = Friends.OrderBy(f => f.Id == _lineOwner ? 0 : 1)
                    .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(f => PeldaDex.Shared.PlayerNames.Plain(f.Name)
                        + (f.Id == _lineOwner ? " (host)" : ""));
                return _line = "<size=13>" + string.Join(", ", names) + "</size>";
            }
        }
    }
}
