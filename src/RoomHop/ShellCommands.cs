/*
 * Adds four console commands to ShellLink, each with a usage line, help text and a run function;
 * hop and follow also get a completer. Every run function takes the words after the command name
 * and returns one reply string. Each run function looks up HopWindow.Instance on every call and
 * answers NotRunning when it is missing. rooms and friends also need Game.InWorld and render the
 * window's session lists as text. hop resolves what was typed into a session code and hands it to
 * the window. Completers offer the known names that start with what has been typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldaDex.Shared;

namespace RoomHop
{
    /// <summary>
    /// The typed commands, added to the chat mod's command line through ShellLink. Each reaches
    /// the window; a reply starting "! " is an error and "~ " a notice, as the window's own are.
    /// </summary>
    internal static class ShellCommands
    {
        private const string Mod = "Room Hop";

        public static void Register()
        {
            ShellLink.Add("rooms", Mod, "rooms", "The public sessions, nearest first.", Rooms);
            ShellLink.Add("friends", Mod, "friends", "The sessions your Steam friends are in.", Friends);
            ShellLink.Add("hop", Mod, "hop <session name or code | yes | no | back>",
                "Hop to a session: hop yes goes, hop no stays, hop back goes to the last one you left.", Hop, CompleteHop);
            ShellLink.Add("follow", Mod, "follow [name]", "Follow whoever a note is about, the newest note by default.",
                Follow, CompleteFollow);
        }

        private static string Rooms(string[] args)
        {
            var window = HopWindow.Instance;
            if (window == null) return NotRunning;
            if (!Game.InWorld) return NotInWorld;
            var sessions = window.ShellSessions(out bool looking, out float seconds);
            // An empty list has three readings, checked in this order: Steam's search failed, a
            // search is still running, or there really are no sessions.
            if (sessions.Count == 0)
                return window.ShellSearchFailed ? "! Steam didn't answer. Try rooms again in a moment."
                    : looking ? "~ Looking for sessions. Try rooms again in a moment."
                    : "No public sessions right now.";

            // The header gives the count and the list's age through HopWindow.Ago. Each line
            // follows with marks, for example "  Cozy Cave   3/8   ask".
            var lines = new List<string> { Sessions(sessions.Count) + ", nearest first, " + HopWindow.Ago(seconds)
                + (looking ? " (looking again)" : "") + ":" };
            foreach (var s in sessions)
                lines.Add("  " + Shown(s.PlainName) + "   " + s.Members + "/" + s.Places + (s.Ask ? "   ask" : "")
                    + (s.Full ? "   full" : "") + (s.Id == window.ShellHere ? "   (you're here)" : ""));
            return string.Join("\n", lines);
        }

        private static string Friends(string[] args)
        {
            var window = HopWindow.Instance;
            if (window == null) return NotRunning;
            if (!Game.InWorld) return NotInWorld;
            var sessions = window.ShellFriendSessions(out bool looking);
            if (sessions.Count == 0)
                return looking ? "~ Looking for your friends. Try friends again in a moment."
                    : "None of your friends are in a session.";

            var lines = new List<string> { Sessions(sessions.Count) + " with friends in them" + (looking ? " (looking again)" : "") + ":" };
            foreach (var s in sessions)
                lines.Add("  " + Shown(s.Info.PlainName) + "   " + s.Info.Members + "/" + s.Info.Places + "   with "
                    + string.Join(", ", s.Friends.Select(f => PlayerNames.WithoutTags(f.Name ?? "").Trim())));
            return string.Join("\n", lines);
        }

        private static string Hop(string[] args)
        {
            var window = HopWindow.Instance;
            if (window == null) return NotRunning;
            var typed = string.Join(" ", args).Trim();
            // These words are checked before any session name, so a session named yes or back can
            // only be reached by its code.
            switch (typed.ToLowerInvariant())
            {
                case "": return "! hop <session name or code>, then hop yes or hop no. rooms lists the sessions.";
                case "yes": return window.ShellAnswer(true);
                case "no": return window.ShellAnswer(false);
                case "back": return window.ShellBack();
            }

            var known = window.ShellKnownSessions();
            // Digits alone are a session code.
            if (typed.All(char.IsDigit))
            {
                if (!ulong.TryParse(typed, out ulong code) || code == 0) return "! " + typed + " isn't a session code.";
                return window.ShellHop(code, known.TryGetValue(code, out var codeName) ? codeName : null);
            }

            // The exact name wins; else the one name that holds what was typed.
            var found = known.Where(k => string.Equals(k.Value, typed, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0)
                found = known.Where(k => k.Value.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (found.Count == 0) return "! No session called " + typed + ". rooms lists them.";
            if (found.Count > 1)
                return "! " + typed + " could be " + string.Join(", ", found.Select(k => Shown(k.Value)))
                    + ". Type more of the name, or its code.";
            return window.ShellHop(found[0].Key, found[0].Value);
        }

        private static string Follow(string[] args)
        {
            var window = HopWindow.Instance;
            return window == null ? NotRunning : window.ShellFollow(string.Join(" ", args).Trim());
        }

        private static string[] CompleteHop(string[] args, int index)
        {
            var window = HopWindow.Instance;
            if (window == null) return new string[0];
            var names = window.ShellKnownSessions().Values.Concat(new[] { "yes", "no", "back" });
            return Starting(names, args, index);
        }

        private static string[] CompleteFollow(string[] args, int index)
        {
            var window = HopWindow.Instance;
            if (window == null) return new string[0];
            // Both names of each note are offered.
            return Starting(window.ShellNotes().SelectMany(n => new[] { n.Item1, n.Item2 }), args, index);
        }

        /// <summary>The names that start with the words typed so far, up to the one at index.</summary>
        private static string[] Starting(IEnumerable<string> names, string[] args, int index)
        {
            // The words up to index are joined so that names with spaces can complete: [cozy, ca]
            // at index 1 gives "cozy ca", which offers Cozy Cave. Empty names are dropped, and the
            // rest are deduplicated and sorted ignoring case.
            var typed = string.Join(" ", args.Take(index + 1)).TrimStart();
            return names.Where(n => n.Length > 0 && n.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static string Sessions(int n) { return n == 1 ? "1 session" : n + " sessions"; }

        private static string Shown(string name) { return name.Length > 0 ? name : "(no name)"; }

        private const string NotRunning = "! Room Hop isn't running.";
        private const string NotInWorld = "! Join a session first.";
    }
}
