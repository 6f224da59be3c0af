// The seam to the chat mod's command line. Commands are kept in a Hashtable on
// the AppDomain, each entry an object array, so that mods share them without
// sharing a type. The completer is optional.

using System;
using System.Collections;

namespace PeldaDex.Shared
{
    internal static class ShellLink
    {
        public const string CommandsKey = "PeldaDex.BubbleShell.Commands";
        public const string HandBackKey = "PeldaDex.BubbleShell.HandBack";

        // Slot order of a registration entry.
        public const int ModIndex = 0, UsageIndex = 1, HelpIndex = 2, RunIndex = 3, CompleteIndex = 4;
        /// <summary>
        /// Every entry holds all five slots. Complete is null when not given.
        /// </summary>
        public const int Size = 5;

        public static void Add(string name, string mod, string usage, string help,
            Func<string[], string> run, Func<string[], int, string[]> complete = null)
        {
            // Names are stored lower-cased, so adding a name again, in any case, replaces the
            // earlier entry.
            Table()[name.ToLowerInvariant()] = new object[] { mod, usage, help, run, complete };
        }

        public static void HandBackKeys()
        {
            // The counter lives on the AppDomain, so every mod calling this adds to one shared
            // count.
            int n = AppDomain.CurrentDomain.GetData(HandBackKey) is int i ? i : 0;
            AppDomain.CurrentDomain.SetData(HandBackKey, n + 1);
        }

        /// <summary>How often HandBackKeys has run; reading it writes nothing.</summary>
        public static int HandBackCount
        {
            get { return AppDomain.CurrentDomain.GetData(HandBackKey) is int i ? i : 0; }
        }

        /// <summary>
        /// Whether the console was marked as being typed in this frame or the last.
        /// </summary>
        public static bool ConsoleTyping
        {
            get
            {
                // Holds a frame number. A mark from the previous frame still counts, so a mark set
                // late in one frame is seen early in the next.
                return AppDomain.CurrentDomain.GetData(TypingKey) is int f
                    && UnityEngine.Time.frameCount - f <= 1;
            }
        }

        public static void MarkConsoleTyping()
        {
            AppDomain.CurrentDomain.SetData(TypingKey, UnityEngine.Time.frameCount);
        }

        public const string TypingKey = "PeldaDex.BubbleShell.TypingFrame";

        public static Hashtable Table()
        {
            // The first caller creates the shared table; every later caller gets that same one.
            var table = AppDomain.CurrentDomain.GetData(CommandsKey) as Hashtable;
            if (table == null)
            {
                table = new Hashtable();
                AppDomain.CurrentDomain.SetData(CommandsKey, table);
            }
            return table;
        }
    }
}
