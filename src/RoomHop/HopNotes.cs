using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoomHop
{
    internal enum NoteKind { Opened, Hopped, Left, Joined, Room }

    // The in-game hop notes: who hopped, who opened a session, who left for
    // another one. Pure bookkeeping, so the patches and the test runner
    // share it. It never touches the game.
    internal sealed class HopNotes
    {
        // At most this many notes wait at once; the oldest goes first
        private const int MaxNotes = 3;

        // How long a note waits for the session's data the game didn't have yet
        private const float DetailSeconds = 6f;

        // Opening a fresh session nudges everyone who shares its hops with much
        // the same pulse, so it's told about at most once per this often
        private const float RepeatSeconds = 120f;

        internal sealed class Note
        {
            public NoteKind Kind;
            public ulong Who;          // 0: anyone, about this lobby's session
            public string WhoName;
            public bool Trusted;
            public ulong Lobby;

            public float Born;
            public float Until;        // set once the session's data is there

            // Filled in after the session's data came
            public bool Ready;
            public string? Text;
            public string? Button;     // "Follow", "Join" or "Ask"
            public string? SessionName;
            public bool Full;
        }

        private readonly List<Note> _notes = new List<Note>();
        /// <summary>
        /// When each (who, lobby) Opened note was last taken in, for the repeat window.
        /// </summary>
        private readonly Dictionary<(ulong who, ulong lobby), float> _noted =
            new Dictionary<(ulong who, ulong lobby), float>();

        public List<Note> Shown { get; private set; } = new List<Note>();

        public void Add(NoteKind kind, ulong who, string whoName, bool trusted, ulong lobby)
        {
            float now = Time.unscaledTime;
            // Notes for lobby 0 are never stored.
            if (lobby == 0) return;

            if (kind == NoteKind.Opened)
            {
                // The mark is set only when a note is taken in, so the window counts from the last
                // accepted one. If one is taken at 100s, another at 190s is dropped (90 < 120),
                // and one at 221s gets through.
                if (_noted.TryGetValue((who, lobby), out float last) && now - last < RepeatSeconds)
                    return;
                _noted[(who, lobby)] = now;
            }

            // A newer note about the same thing replaces the older one
            _notes.RemoveAll(n => n.Kind == kind && (who != 0 ? n.Who == who : n.Lobby == lobby));
            // New notes go at the end, so trimming from index 0 drops the oldest.
            _notes.Add(new Note
            {
                Kind = kind, Who = who, WhoName = whoName, Trusted = trusted,
                Lobby = lobby, Born = now,
            });
            while (_notes.Count > MaxNotes) _notes.RemoveAt(0);
        }

        public void Remove(Note note)
        {
            _notes.Remove(note);
            // Shown is rebuilt only in Update, so the note is also taken out here to vanish at
            // once.
            Shown.Remove(note);
        }

        public void Clear()
        {
            _notes.Clear();
            // Shown is replaced rather than cleared, so a list a caller already holds stays as it
            // was.
            Shown = new List<Note>();
        }

        // Refreshes every note from its session's data. A note drops once its session
        // is gone, empty or not public, or once it has been up long enough.
        public void Update(ulong myLobby, float seconds)
        {
            if (_notes.Count == 0)
            {
                if (Shown.Count > 0) Shown = new List<Note>();
                return;
            }

            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt(i) never shifts a note that hasn't been visited yet.
            for (int i = _notes.Count - 1; i >= 0; i--)
            {
                Note note = _notes[i];
                // A note about the session you're already in is dropped.
                if (note.Lobby == myLobby) { _notes.RemoveAt(i); continue; }

                LobbyData.Entry entry = LobbyData.Get(note.Lobby, 15f);
                SessionInfo? info = entry.Info;

                if (info == null)
                {
                    // While the lobby data is paused, a note that isn't ready keeps waiting
                    if (LobbyData.Paused && !note.Ready) { note.Born = now; }
                    else if (entry.Gone || !note.Ready && now - note.Born > DetailSeconds)
                        _notes.RemoveAt(i);
                    continue;
                }
                // A trusted note is still shown when the session isn't public.
                if (info.Members == 0 || !note.Trusted && !info.Public)
                {
                    _notes.RemoveAt(i);
                    continue;
                }
                // Display time starts at the first pass with data, not at Born. With data at 10s
                // and seconds = 8, the note drops after 18s.
                if (note.Until <= 0f) note.Until = now + seconds;
                else if (now > note.Until) { _notes.RemoveAt(i); continue; }

                note.Ready = true;
                note.Full = info.Full;
                note.SessionName = info.Name;

                // Gives e.g. "   3/8", dimmed by the TextMeshPro alpha tag and then set back to
                // full alpha.
                string players = $"   <alpha=#A6>{info.Members}/{info.Places}<alpha=#FF>";
                switch (note.Kind)
                {
                    case NoteKind.Hopped:
                        note.Text = note.WhoName + " hopped to " + info.StyledName + players;
                        note.Button = "Follow";
                        break;
                    case NoteKind.Opened:
                        // Only the session's owner opened it; anyone else is just in it
                        note.Text = note.WhoName + " " + (info.Owner == note.Who ? "opened" : "is in") + " "
                                    + info.StyledName + players;
                        note.Button = info.Ask ? "Ask" : "Join";
                        break;
                    default:
                        note.Text = "There's room in " + info.StyledName + players;
                        note.Button = info.Ask ? "Ask" : "Join";
                        break;
                }
            }

            // Notes still waiting for data stay hidden.
            Shown = _notes.Where(n => n.Ready).ToList();

            // Marks older than the repeat window are forgotten
            foreach (var key in _noted.Where(n => now - n.Value > RepeatSeconds).Select(n => n.Key).ToList())
                _noted.Remove(key);
        }
    }
}
