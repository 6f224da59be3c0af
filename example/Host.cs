/*
 * Runs the game's host side in one process against a simulated engine and Steam network, so the
 * mod can be driven by typed commands without the game. Boot resets the engine, the Steam network
 * and the Harmony patches. It then adds the game's managers and the plug-in, hooks an echo of all
 * Steam traffic, and runs one frame. Main boots and then feeds Run one line at a time, first from
 * an optional script file, then from the console. Each command either changes the simulated world
 * (lobbies, friends, chat, packets) or acts as the player (clicks, keys, typing, console
 * commands), and then advances a few 0.1-second frames so the mod can react. Boot must come first,
 * because commands reach the managers through MonoSingleton I.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PeldaDex.Shared;
using RoomHop;
using Steamworks;
using UnityEngine;

namespace RoomHop.Example
{
    /// <summary>
    /// Does the host's part, as the game and BepInEx would: the game's managers, then the plug-in
    /// added to a manager object as BepInEx's chainloader does; then typed commands, one a line.
    /// The tests boot through the same class.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Simulated seconds per frame. wait converts seconds into frames with it, rounding up:
        /// wait 0.25 gives 2.5, so 3 frames. join's 10 frames therefore make one simulated second.
        /// </summary>
        private const float FrameSeconds = 0.1f;

        /// <summary>
        /// All host output goes here. The Steam echo handlers read this field each time they fire,
        /// so a writer swapped in after Boot still receives their lines.
        /// </summary>
        public static TextWriter Out = Console.Out;

        /// <summary>A clean world: no objects, an empty Steam network, no patches.</summary>
        public static void Boot(string configPath)
        {
            // Each Boot discards the previous world first, so calling it again starts from
            // nothing. UnpatchAll with the plug-in's id removes only the patches made under that
            // id.
            Engine.Reset();
            SteamNetwork.Reset();
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            // This must happen before the plug-in is added, because BaseUnityPlugin's constructor
            // opens its .cfg under Paths.ConfigPath.
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = configPath;

            var game = new GameObject("Game");
            UnityEngine.Object.DontDestroyOnLoad(game);
            // AddComponent sends Awake at once. The managers therefore wake in this listed order,
            // and all of them are awake before the plug-in is added.
            foreach (var manager in new[] { typeof(SteamManager), typeof(MultiplayerManager), typeof(LobbyRequestManager),
                         typeof(SteamLobbyManager), typeof(TaskManager), typeof(InputManager), typeof(BadWordFilterManager),
                         typeof(LoadingScreenManager), typeof(TextChannelManager), typeof(PlayerPanelController) })
                game.AddComponent(manager);

            var chainloader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(chainloader);
            // Plugin's constructor reads its BepInPlugin attribute and opens its config, and its
            // Awake runs inside this call.
            chainloader.AddComponent<Plugin>();
            // The echo is hooked only after the plug-in is added, so anything sent while the
            // plug-in wakes is not printed. Payloads are printed as UTF-8 text whatever bytes they
            // hold.
            SteamNetwork.PacketSent += (from, to, channel, data) =>
                Out.WriteLine("[Steam] " + from + " -> " + to + " (channel " + channel + "): " + System.Text.Encoding.UTF8.GetString(data));
            SteamNetwork.ChatSent += (lobby, from, data) =>
                Out.WriteLine("[Steam] chat in " + lobby + " from " + from + ": " + System.Text.Encoding.UTF8.GetString(data));
            // One frame passes before Boot returns, so the first command meets a world that has
            // already run a frame.
            Engine.Frame(FrameSeconds);
        }

        public static void Main(string[] args)
        {
            Boot(Path.Combine(AppContext.BaseDirectory, "config"));
            Out.WriteLine("Config in " + Paths.ConfigPath + ". Type help for the commands.");
            // A script named as the first argument runs first, with every line echoed. A quit
            // inside the script ends the program at once.
            var lines = args.Length > 0 ? File.ReadLines(args[0]) : Enumerable.Empty<string>();
            foreach (var line in lines) if (!Run(line, true)) return;
            string typed;
            while ((typed = Console.ReadLine()) != null) if (!Run(typed, Console.IsInputRedirected)) return;
            // Reaching end of input quits just as the quit command does.
            Run("quit", false);
        }

        /// <summary>Runs one command line; false once it was quit.</summary>
        public static bool Run(string line, bool echo = false)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped as notes and count as success.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            if (echo) Out.WriteLine("> " + line);
            // Empty entries are dropped, so repeated spaces make no empty words. words[0] always
            // exists because the trimmed line is not empty.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Rest rejoins the words from that index with single spaces, so host My   Room gives
            // My Room. An index past the end gives an empty string.
            string Rest(int from) => string.Join(" ", words.Skip(from));
            // Text that isn't a ulong throws FormatException, and a missing word throws
            // IndexOutOfRangeException; both are caught below.
            ulong Id(int at) => ulong.Parse(words[at]);
            try
            {
                // Command names match in any case, while arguments keep their case.
                switch (words[0].ToLowerInvariant())
                {
                    // The world: the Steam network's other players.
                    case "me":
                        SteamNetwork.Me = Id(1);
                        SteamNetwork.SetName(Id(1), Rest(2));
                        break;
                    case "lobby":
                        var lobby = SteamNetwork.AddLobby(Id(1), Id(2), int.Parse(words[4]),
                            Enum.Parse<ELobbyDistanceFilter>("k_ELobbyDistanceFilter" + words[5], true));
                        // The data makes this a public, not-started lobby of the running version,
                        // with the owner stored as the id text exactly as typed.
                        lobby.Data["Name"] = Rest(6);
                        lobby.Data["public"] = "t";
                        lobby.Data["version"] = ConstData.Version;
                        lobby.Data["Started"] = "False";
                        lobby.Data["owner"] = words[2];
                        SteamNetwork.SetMemberCount(lobby.Id, int.Parse(words[3]));
                        break;
                    case "set": SteamNetwork.Find(Id(1)).Data[words[2]] = Rest(3); break;
                    case "members": SteamNetwork.SetMemberCount(Id(1), int.Parse(words[2])); break;
                    case "close": SteamNetwork.Close(Id(1)); break;
                    case "friend":
                        // off as the fourth word gives lobby 0 and false, and a number there gives
                        // that lobby and true. With no fourth word the call gets lobby 0 and true.
                        // For example, friend 7 Ann 42 becomes AddFriend(7, "Ann", 42, true).
                        var off = words.Length > 3 && words[3] == "off";
                        SteamNetwork.AddFriend(Id(1), words[2], words.Length > 3 && !off ? Id(3) : 0, !off);
                        break;
                    // The command takes the friend first, but Join takes the lobby first, so the
                    // two words are swapped.
                    case "move": SteamNetwork.Join(Id(2), Id(1)); break;
                    case "chat": SteamNetwork.SendChat(Id(1), Id(2), Rest(3)); Frames(2); break;
                    case "answer":
                        // Plays the host the player last asked to join: the text goes as a packet
                        // from that host to Me on channel 1. An AskedHost of 0 means nobody has
                        // been asked.
                        var host = MonoSingleton<LobbyRequestManager>.I.AskedHost;
                        if (host == 0) { Out.WriteLine("Nobody has been asked to let you in."); break; }
                        SteamNetwork.SendPacket(host, SteamNetwork.Me, 1, System.Text.Encoding.UTF8.GetBytes(Rest(1)));
                        Frames(3);
                        break;

                    // The game and the player.
                    case "join": MonoSingleton<MultiplayerManager>.I.JoinByCode(words[1], false); Frames(10); break;
                    case "host": MonoSingleton<MultiplayerManager>.I.Host(Rest(1)); Frames(2); break;
                    case "gamecheck": MonoSingleton<SteamLobbyManager>.I.CheckOneLobby(words[1]); Frames(2); break;
                    case "wait": Frames((int)Math.Ceiling(float.Parse(words[1]) / FrameSeconds)); break;
                    case "click":
                    case "rclick":
                        // Exactly two numbers mean a screen point, and anything else is a label
                        // passed to Find. So click Play Now looks up Play Now, while a label made
                        // of two numbers can only be clicked by its coordinates.
                        var at = words.Length == 3 && float.TryParse(words[1], out var x) && float.TryParse(words[2], out var y)
                            ? new Vector2(x, y) : Find(Rest(1));
                        if (at == null) { Out.WriteLine("Nothing called " + Rest(1) + " is drawn. show lists what is."); break; }
                        // The pointer rests over the spot for a frame first, as a hand on a mouse does.
                        Engine.MoveMouse(at.Value.x, at.Value.y);
                        Frames(1);
                        // Mouse button 0 for click, 1 for rclick.
                        Engine.Click(at.Value.x, at.Value.y, words[0] == "click" ? 0 : 1);
                        Frames(3);
                        break;
                    case "scroll":
                        Engine.MoveMouse(float.Parse(words[1]), float.Parse(words[2]));
                        Frames(1);
                        Engine.Scroll(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                        Frames(3);
                        break;
                    case "type": Engine.Type(Rest(1)); Frames(2); break;
                    // An unknown key name throws ArgumentException, which the catch below turns
                    // into a reply.
                    case "key": Engine.Key(Enum.Parse<KeyCode>(words[1], true)); Frames(3); break;
                    case "show": foreach (var drawn in Engine.Record) Out.WriteLine("  " + drawn); break;
                    case "cmd": Out.WriteLine(Command(words.Skip(1).ToArray())); break;
                    case "complete":
                        // With no arguments an empty word is added, so the completer always has a
                        // word to finish, and the index passed is always that of the last word.
                        // For example, complete hop co calls hop's completer with [co] and 0.
                        var args = words.Skip(2).ToList();
                        if (line.EndsWith(" ") || args.Count == 0) args.Add("");
                        var entry = (object[])ShellLink.Table()[words[1].ToLowerInvariant()];
                        var complete = entry?[ShellLink.CompleteIndex] as Func<string[], int, string[]>;
                        Out.WriteLine(complete == null ? "(nothing to complete)" : string.Join(" | ", complete(args.ToArray(), args.Count - 1)));
                        break;
                    case "help": Out.WriteLine(Help); break;
                    case "quit":
                        // One frame follows Engine.Quit, and the false return stops both of Main's
                        // loops.
                        Engine.Quit();
                        Engine.Frame(FrameSeconds);
                        return false;
                    default: Out.WriteLine("Unknown command " + words[0] + ". Type help."); break;
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or NullReferenceException)
            {
                Out.WriteLine("Couldn't do that (" + e.Message + "). Type help.");
            }
            return true;
        }

        /// <summary>A console command through the shared table, as the chat mod runs it.</summary>
        public static string Command(string[] words)
        {
            if (words.Length == 0) return "Commands: " + string.Join(", ", ShellLink.Table().Keys.Cast<string>().OrderBy(k => k));
            // Names are looked up lower-cased, and anything not stored as an object[] entry counts
            // as no command.
            if (ShellLink.Table()[words[0].ToLowerInvariant()] is not object[] entry) return "! No command " + words[0] + ".";
            // The run function gets the words after the name: cmd hop yes calls hop's function
            // with [yes].
            return ((Func<string[], string>)entry[ShellLink.RunIndex])(words.Skip(1).ToArray());
        }

        private static void Frames(int count)
        {
            for (var i = 0; i < count; i++) Engine.Frame(FrameSeconds);
        }

        /// <summary>The centre of the enabled button or toggle drawn with that text, else of anything drawn with it.</summary>
        private static Vector2? Find(string text)
        {
            // Labels are trimmed and compared whole, ignoring case. An enabled button or toggle
            // wins, then the first match with positive width, else null.
            var drawn = Engine.Record.Where(d => string.Equals(d.Text?.Trim(), text, StringComparison.OrdinalIgnoreCase)).ToList();
            var hit = drawn.FirstOrDefault(d => d.Enabled && (d.Kind == "button" || d.Kind == "toggle")) ?? drawn.FirstOrDefault(d => d.Rect.width > 0);
            // Returns the centre of the rect: Rect(10, 20, 100, 30) gives (60, 35).
            return hit == null ? null : hit.Rect.center;
        }

        private const string Help =
            "The world: me <id> <name> | lobby <id> <owner> <members> <limit> <close|default|far|worldwide> <name...> |\n" +
            "  set <lobby> <key> <value> | members <lobby> <n> | close <lobby> | friend <id> <name> [lobby | off] |\n" +
            "  move <friend> <lobby> | chat <lobby> <from> <text...> | answer <ACCEPT | REJECT reason>\n" +
            "You: join <lobby> | host <name...> | gamecheck <lobby> | wait <seconds> | click <x> <y> | click <text> |\n" +
            "  rclick <x> <y> | scroll <x> <y> <dy> | type <text> | key <KeyCode> | show | cmd <line> | complete <line> | quit";
    }
}
