using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using PeldaDex.Shared;
using RoomHop.Example;
using Steamworks;
using UnityEngine;

// The stand-ins and Hopper keep static state, so one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RoomHop.Tests;

/// <summary>
/// A booted game in a clean world: you (Pip) in Cozy Cabin with your friend Mira, public sessions
/// around you, and what the player sees (the screen record, the log, the config folder).
/// </summary>
internal static class World
{
    public const string Me = "76561198000000001", Mira = "76561198000000201", Tobi = "76561198000000202";
    public const string Cozy = "109775241000000001", Sunny = "109775241000000002", Packed = "109775241000000003",
        Knock = "109775241000000004", Owls = "109775241000000005", Old = "109775241000000007";

    public static string Dir = "";
    public static StringWriter Log = new();

    // The mod's static state that a new boot doesn't clear (Steam's reset forgets its callbacks); the
    // shared command table is emptied too, so each boot registers the commands anew.
    private static readonly (Type, string, object?)[] Statics =
    {
        (typeof(Hopper), "<Stage>k__BackingField", HopStage.None), (typeof(Hopper), "<Target>k__BackingField", null),
        (typeof(Hopper), "_dataCallback", null), (typeof(Hopper), "_lobby", 0UL), (typeof(Hopper), "_joinWhenData", false),
        (typeof(LobbyData), "_callback", null), (typeof(SessionSearch), "_askedAt", -1000f), (typeof(Game), "_checkingSince", -1f),
        (typeof(PanelStack), "<Hidden>k__BackingField", false),
    };

    /// <summary>Boots into a fresh config folder (or dir, to start again), with cfg / RoomHop.json written first.</summary>
    public static void Boot(bool join = true, string? cfg = null, string? json = null, string? dir = null)
    {
        foreach (var (type, field, value) in Statics) AccessTools.Field(type, field).SetValue(null, value);
        ((IDictionary)AccessTools.Field(typeof(LobbyData), "Entries").GetValue(null)!).Clear();
        AppDomain.CurrentDomain.SetData(ShellLink.CommandsKey, null);

        if (dir == null && Dir.Length > 0) Directory.Delete(Dir, true); // the last test's folder
        Dir = dir ?? Path.Combine(Path.GetTempPath(), "roomhop-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        if (cfg != null) File.WriteAllText(Path.Combine(Dir, "cylatec.ontogether.roomhop.cfg"), cfg);
        if (json != null) File.WriteAllText(Path.Combine(Dir, "RoomHop.json"), json);
        Log = new StringWriter();
        Console.SetOut(Log);
        Host.Out = Log;
        Host.Boot(Dir);
        Run($"me {Me} Pip",
            $"lobby {Cozy} 76561198000000101 3 8 close Cozy Cabin",
            $"lobby {Sunny} 76561198000000102 4 8 close Sunny Farm", $"set {Sunny} voice t", $"set {Sunny} chill t",
            $"lobby {Packed} 76561198000000103 7 8 default Packed House", $"set {Packed} focus t",
            $"lobby {Knock} 76561198000000104 2 6 default Knock First", $"set {Knock} request t",
            $"lobby {Owls} 76561198000000105 3 10 far Night Owls",
            $"lobby {Old} 76561198000000107 2 8 close Old Timers", $"set {Old} version v1.1.0",
            $"friend {Mira} Mira {Cozy}", $"friend {Tobi} Tobi {Owls}", "friend 76561198000000203 Sol");
        if (join) Run($"join {Cozy}");
    }

    public static void Run(params string[] lines)
    {
        foreach (var line in lines) Host.Run(line);
    }

    /// <summary>A typed console command's reply, then a frame.</summary>
    public static string Cmd(string line)
    {
        var reply = Host.Command(line.Split(' '));
        Run("wait 0.1");
        return reply;
    }

    public static void Open() => Run("click 1896 1056", "wait 1");

    /// <summary>Anything drawn in the last frame (controls and uGUI text) holding this text.</summary>
    public static bool Shows(string text) => Engine.Record.Any(d => d.Text != null && d.Text.Contains(text));

    /// <summary>The names in the list's rows, top to bottom.</summary>
    public static string Rows() => string.Join("|", Engine.Record
        .Where(d => d.Kind == "text" && Math.Round(d.Rect.width) == 226).OrderBy(d => d.Rect.y).Select(d => d.Text));

    /// <summary>Clicks dx pixels right of where the text drawn exactly so starts (a star is at -11).</summary>
    public static void ClickBeside(string text, float dx)
    {
        var at = Engine.Record.First(d => d.Text == text && d.Rect.width > 0).Rect;
        Run($"click {at.x + dx} {at.center.y}");
    }

    public static string Cfg => File.ReadAllText(Path.Combine(Dir, "cylatec.ontogether.roomhop.cfg"));

    /// <summary>What was said in a lobby's chat, as "sender: text" lines.</summary>
    public static List<string> Chat(string lobby)
    {
        var said = new List<string>();
        var buffer = new byte[256];
        for (var i = 0; i < 100; i++)
        {
            var length = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(ulong.Parse(lobby)), i, out var from, buffer, 256, out _);
            if (length > 0) said.Add(from + ": " + Encoding.UTF8.GetString(buffer, 0, length));
        }
        return said;
    }

    public static ulong Id(string id) => ulong.Parse(id);

    public static string LobbyOfMe => SteamNetwork.LobbyOf(ulong.Parse(Me)).ToString();
}
