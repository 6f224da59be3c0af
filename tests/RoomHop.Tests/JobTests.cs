/*
 * Drives the booted program end to end, one test per job, through the World helpers. Boot starts
 * it with a given config, saved JSON or directory. Run feeds scripted player and network steps
 * such as clicks, keys, waits, lobby changes and chat lines, and Shows, Rows, Cmd, Log and Cfg
 * read back what the player would see or what was written. Some tests boot twice from the same Dir
 * to check what is kept on disk and read back.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RoomHop.Example;
using UnityEngine;
using Xunit;
using static RoomHop.Tests.World;

namespace RoomHop.Tests;

/// <summary>One test per job of design.md, each driving the booted program as a player would.</summary>
public class JobTests
{
    [Fact]
    public void Job01_LoadBindsConfigPatchesDrawsIconMakesWindowRegistersCommandsAndLogs()
    {
        // Only WindowKey is given, so the later asserts check both that a given value is kept and
        // that missing keys such as RefreshSeconds are filled in with their defaults.
        Boot(join: false, cfg: "[Keys]\nWindowKey = F8\n");
        Assert.Contains("Room Hop 0.1.0 loaded. Click the bunny icon (or press F8) in a session.", Log.ToString());
        Assert.Contains("WindowKey = F8", Cfg);
        Assert.Contains("RefreshSeconds = 30", Cfg);
        // Patches are looked up under the plugin's GUID, so this passes only if at least one
        // Harmony patch was applied under that id.
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        // The icon is found by its drawn rect holding the point 1896,1056, the same point that is
        // right-clicked in Job02 and Job10.
        Assert.Contains(Engine.Record, d => d.Kind == "texture" && d.Rect.Contains(new Vector2(1896, 1056)));
        Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<HopWindow>());
        // An empty argument list makes the command host reply with the command names in
        // alphabetical order.
        Assert.Equal("Commands: follow, friends, hop, rooms", Host.Command(new string[0]));

        // The saved file is edited by hand to a RefreshSeconds of 3 and a NoteSeconds of 50 before
        // booting again from Dir.
        File.WriteAllText(Path.Combine(Dir, "cylatec.ontogether.roomhop.cfg"),
            Cfg.Replace("RefreshSeconds = 30", "RefreshSeconds = 3").Replace("NoteSeconds = 20", "NoteSeconds = 50"));
        // Booting twice checks that a second load keeps what the first load read and rewrote.
        Boot(join: false, dir: Dir);
        Boot(join: false, dir: Dir);
        // RefreshSeconds 3 comes back as 10, so too short a refresh is raised, while NoteSeconds
        // 50 survives as written.
        foreach (var kept in new[] { "WindowKey = F8", "RefreshSeconds = 10", "NoteSeconds = 50" }) Assert.Contains(kept, Cfg);
    }

    [Fact]
    public void Job02_IconAndKeyToggleTheWindowXClosesRightClickOpensFriends()
    {
        Boot(cfg: "[Keys]\nWindowKey = F8\n");
        Open();
        Assert.True(Shows("ROOM HOP"));
        Run("click x");
        Assert.False(Shows("ROOM HOP"));
        Run("key F8");
        Assert.True(Shows("ROOM HOP"));
        Run("key F8");
        Assert.False(Shows("ROOM HOP"));
        // A right click on the icon opens the window straight on the friends tab.
        Run("rclick 1896 1056");
        Assert.True(Shows("Sessions your Steam friends are in"));
    }

    [Fact]
    public void Job03_SessionsTabSearchesAllBandsPagesRefreshesAndRefreshesByItself()
    {
        Boot(cfg: "[List]\nRefreshSeconds = 10\n");
        for (var i = 1; i <= 5; i++) Run($"lobby 10977524100000002{i} 7656119800000030{i} 2 8 worldwide Room {i}");
        Open();
        Assert.True(Shows("10 sessions, just now"));
        // A page holds eight rows, so 10 sessions split 8 and 2, and page 2 shows the last two
        // rows.
        Assert.Equal("Cozy Cabin|Sunny Farm|Knock First|Night Owls|Room 1|Room 2|Room 3|Room 4", Rows());
        Run("click >");
        Assert.Equal("Room 5|Packed House", Rows());
        Assert.True(Shows("Page 2 of 2"));
        // A negative scroll over the list goes back one page.
        Run("scroll 1500 300 -1");
        Assert.True(Shows("Page 1 of 2"));
        // Refresh picks up a lobby that opened after the first search within a second.
        Run("lobby 109775241000000031 76561198000000311 5 8 close Fresh Start", "click Refresh", "wait 1");
        Assert.True(Shows("Fresh Start"));
        // Nothing is clicked here: with RefreshSeconds 10, waiting 11 s is enough for the list to
        // refresh by itself.
        Run("lobby 109775241000000032 76561198000000312 6 8 close Late Bloom", "wait 11");
        Assert.True(Shows("Late Bloom"));
    }

    [Fact]
    public void Job04_FiltersAndSortNarrowTheListAndAreSaved()
    {
        Boot();
        Open();
        // Searching for "o" keeps only names that contain it, so Sunny Farm drops out.
        Run("click Search names", "type o");
        Assert.Equal("Cozy Cabin|Knock First|Night Owls|Packed House", Rows());
        // Backspace empties the search box again before the chill tag filter is applied.
        Run("key Backspace", "click Tags", "click chill");
        Assert.Equal("Sunny Farm", Rows());
        Run("click Any", "click Voice: all", "click Voice: on", "click Hide full", "click Nearest first");
        Assert.Equal("Cozy Cabin|Night Owls|Knock First", Rows());
        // Knock First is a session you must ask to join, so Hide ask drops it.
        Run("click Hide ask");
        Assert.Equal("Cozy Cabin|Night Owls", Rows());
        foreach (var saved in new[] { "Voice = Off", "HideFull = true", "HideAsk = true", "Sort = MostPlayers" })
            Assert.Contains(saved, Cfg);
    }

    [Fact]
    public void Job05_HopAsksFirstWarnsTheHostCancelsAndArrives()
    {
        Boot(join: false);
        Run($"lobby 109775241000000010 {Me} 3 8 close Home", "join 109775241000000010");
        Open();
        Run("click Join");
        Assert.True(Shows("Hop to Cozy Cabin?"));
        Assert.True(Shows("You're the host: leaving ends Home for the 2 others here."));
        Run("click Cancel");
        Assert.False(Shows("Hop to Cozy Cabin?"));
        // The join takes time, so the test waits 2 s; the window closes on arrival.
        Run("click Join", "click Hop anyway", "wait 2");
        Assert.Equal(Cozy, LobbyOfMe);
        Assert.False(Shows("ROOM HOP"));
    }

    [Fact]
    public void Job06_AskToJoinSendsTheRequestWaitsAndFollowsTheAnswer()
    {
        Boot();
        Open();
        // The first Ask only opens the confirmation; the second one sends the request.
        Run("click Ask");
        Assert.True(Shows("Ask to join Knock First?"));
        Run("click Ask");
        // The request goes on channel 0 to Knock First's host and carries the asking player and
        // the lobby.
        Assert.Contains($"{Me} -> 76561198000000104 (channel 0): REQUEST {Me} {Knock}", Log.ToString());
        Assert.True(Shows("Waiting for Knock First's host to let you in..."));
        Run("click Cancel");
        Assert.True(Shows("Request cancelled"));
        // The REJECT reason Banned turns into its own message.
        Run("click Ask", "click Ask", "answer REJECT Banned");
        Assert.True(Shows("You're banned from Knock First"));
        // An ACCEPT from the host leads to the game joining the lobby.
        Run("click Ask", "click Ask", "answer ACCEPT", "wait 2");
        Assert.Equal(Knock, LobbyOfMe);
    }

    [Fact]
    public void Job07_JoinByCodeRefusesAWordlessCodeAndTakesThePastedDigitsOnEnter()
    {
        Boot();
        Open();
        // A code with no digits in it is refused before any lookup.
        Run("click Session code", "type abc", "click Join code");
        Assert.True(Shows("Paste a session code first"));
        // The pasted text has words around the digits, and only the digits are used; Return
        // submits in the same way as the Join code button.
        Run("click abc", $"type  code {Sunny}", "key Return", "wait 0.5");
        Assert.True(Shows("Hop to Sunny Farm?"));
    }

    [Fact]
    public void Job08_HoppingLeavesANoteInTheOldSessionsChat()
    {
        Boot();
        // A typed hop needs half a second to look the session up before hop yes can be answered.
        Cmd($"hop {Sunny}");
        Run("wait 0.5");
        Assert.Equal("Hopping to Sunny Farm.", Cmd("hop yes"));
        Run("wait 2");
        Assert.Equal(Sunny, LobbyOfMe);
        // The note is posted in the chat of the session being left, as "OTRH1 HOP" followed by the
        // new lobby id; other tests feed the same line back in as a chat from another player.
        Assert.Contains($"{Me}: OTRH1 HOP {Sunny}", Chat(Cozy));
    }

    [Fact]
    public void Job09_NotesTellWhoHoppedAndWhereThereIsRoomAndFollowGoesThere()
    {
        Boot();
        Open();
        // Tell me turns the notes on; Packed House then drops to 5 players, which leaves room, and
        // Mira moves to Night Owls.
        Run("click Tell me", "click x", "wait 1.5", $"members {Packed} 5", "wait 6", $"move {Mira} {Owls}", "wait 6");
        Assert.True(Shows("Mira hopped to Night Owls"));
        // While a note waits unread, a box is drawn over the icon.
        Assert.Contains(Engine.Record, d => d.Kind == "box" && d.Rect.Contains(new Vector2(1896, 1056))); // the icon asks to be looked at
        // A note from a chat line by a player who isn't known shows as "Someone".
        Run($"chat {Cozy} 76561198000000101 OTRH1 HOP {Sunny}", "wait 0.5");
        Assert.True(Shows("Someone hopped to Sunny Farm"));
        // After 10 more seconds Mira's note has gone, while the note about room in Packed House is
        // still shown.
        Run("click x", "wait 10");
        Assert.False(Shows("Mira hopped to Night Owls"));
        Assert.True(Shows("There's room in Packed House"));
        // Follow goes to the newest hop note, Sunny Farm, and not to the room note.
        Run("click Follow", "wait 0.5");
        Assert.True(Shows("Hop to Sunny Farm?"));
    }

    [Fact]
    public void Job10_FriendsTabGroupsFriendsBySessionCountsThoseInMenusAndKeepsItsTicks()
    {
        Boot();
        // Kit is put in Night Owls and Ash goes offline before the friends tab is opened with a
        // right click.
        Run($"friend 76561198000000204 Kit {Owls}", "friend 76561198000000205 Ash off", "rclick 1896 1056", "wait 1");
        // Each session row is followed by a smaller row naming the friends in it.
        Assert.Equal("Cozy Cabin|<size=13>Mira</size>|Night Owls|<size=13>Kit, Tobi</size>", Rows());
        Assert.True(Shows("2 sessions, and 1 friend in the game's menus"));
        // Each click turns one tick off, and both are written to the config as false.
        Run("click Ask me to follow when someone I was with hops to another session",
            "click Tell players here who have Room Hop where I hop (public sessions only)");
        Assert.Contains("FollowNotes = false", Cfg);
        Assert.Contains("TellOthers = false", Cfg);
    }

    [Fact]
    public void Job11_SavedTabStarsWithUndoRingsWatchesForRoomAndListsRecentSessions()
    {
        Boot();
        Open();
        // A click 11 px to the left of a row's name hits its star, which saves the session's host.
        ClickBeside("Sunny Farm", -11);
        Assert.True(Shows("Saved the host of Sunny Farm: see the Saved tab"));
        Run("click Tell me", "click Saved");
        // Saved rows show the player count; "Waiting for room" appears because Tell me turned
        // watching on.
        Assert.True(Shows("Sunny Farm   <alpha=#A6>4/7"));
        Assert.True(Shows("Waiting for room"));
        ClickBeside("Host of Sunny Farm", -11);
        Assert.True(Shows("Took Host of Sunny Farm off your favourite hosts"));
        // Undo puts back the host that the star removed.
        Run("click Undo");
        Assert.True(Shows("Host of Sunny Farm is back in your favourite hosts"));
        // A click 485 px to the right of the name turns off the notes about that host.
        ClickBeside("Host of Sunny Farm", 485);
        Assert.True(Shows("No more notes about this host"));
        // Stop ends the wait for room, and joining Knock First leaves Cozy Cabin, which then
        // appears among recent sessions.
        Run("click Stop", $"join {Knock}", "wait 1");
        Assert.False(Shows("Waiting for room"));
        Assert.True(Shows("Cozy Cabin"));
        Assert.True(Shows("left just now"));
    }

    [Fact]
    public void Job12_FavouritesAndRecentSessionsAreSavedAndLoadedAgain()
    {
        Boot();
        Open();
        ClickBeside("Sunny Farm", -11);
        Run($"join {Knock}", "wait 1");
        // Both the starred host's id and the lobby that was left are written to RoomHop.json.
        var json = File.ReadAllText(Path.Combine(Dir, "RoomHop.json"));
        Assert.Contains("\"Id\": \"76561198000000102\"", json);
        Assert.Contains($"\"Lobby\": \"{Cozy}\"", json);

        // Booting from the same Dir loads that file again.
        Boot(join: false, dir: Dir);
        Run($"join {Owls}");
        Open();
        Run("click Saved");
        Assert.True(Shows("Host of Sunny Farm"));
        // Recent rows are found by their 248 px wide text and run newest first: Knock First was
        // left last, when joining Night Owls.
        Assert.Equal("Knock First|Cozy Cabin", string.Join("|", Engine.Record
            .Where(d => d.Kind == "text" && Math.Round(d.Rect.width) == 248).Select(d => d.Text)));
    }

    [Fact]
    public void Job13_TypedCommandsListHopAnswerGoBackFollowAndComplete()
    {
        Boot();
        // The first rooms only starts a search and says so; the list comes a second later.
        Assert.StartsWith("~ Looking for sessions", Cmd("rooms"));
        Run("wait 1");
        var rooms = Cmd("rooms");
        Assert.StartsWith("5 sessions, nearest first, just now:", rooms);
        // Each listed row can be marked with you're here, ask or full.
        Assert.Contains("  Cozy Cabin   5/7   (you're here)", rooms);
        Assert.Contains("  Knock First   2/5   ask", rooms);
        Assert.Contains("  Packed House   7/7   full", rooms);
        Cmd("friends");
        Run("wait 1");
        Assert.Contains("  Night Owls   4/9   with Tobi", Cmd("friends"));
        // A part of a name, in any case, is enough for hop.
        Assert.StartsWith("Looking at Sunny Farm.", Cmd("hop sunny"));
        Assert.Equal("Staying here.", Cmd("hop no"));
        Run($"chat {Cozy} 76561198000000101 OTRH1 HOP {Sunny}", "wait 0.5");
        Assert.StartsWith("Looking at Sunny Farm.", Cmd("follow"));
        Run("wait 0.5");
        Assert.Equal("Hopping to Sunny Farm.", Cmd("hop yes"));
        Run("wait 2");
        Assert.Equal(Sunny, LobbyOfMe);
        // hop back picks the session left last.
        Assert.StartsWith("Looking at Cozy Cabin.", Cmd("hop back"));
        // Tab completion of "hop c" writes the only match as the last log line.
        Run("complete hop c");
        Assert.Equal("Cozy Cabin", Log.ToString().TrimEnd().Split('\n').Last());
    }

    [Fact]
    public void Job14_InputGuardsKeepKeysAndClicksFromTheGameAndTheGamesLobbyCheckFromOurAnswers()
    {
        Boot();
        Open();
        // Clears the log so that only the clicks below are checked.
        Log.GetStringBuilder().Clear(); // clicking the icon was a click for the game too
        Run("click Search names", "click 100 100"); // while typing, the game takes its inputs as cancelled
        Run("click Search names");
        // While the search box has focus, Return is kept from the game's InputManager.
        Engine.Key(KeyCode.Return);
        Engine.Frame();
        Assert.False(MonoSingleton<InputManager>.I.EnterKeyDown);
        // A click inside the window reaches the window and not the game.
        Run("click 1500 300");
        Assert.DoesNotContain("[Game] Chat opened.", Log.ToString());
        Assert.DoesNotContain("[Game] Left click", Log.ToString());
        // Once no box has focus, Return and a click outside the window reach the game again.
        Run("key Return", "click 100 100");
        Assert.Contains("[Game] Chat opened.", Log.ToString());
        Assert.Contains("[Game] Left click", Log.ToString());

        // A hop lookup of our own is pending, but the game's own check of Knock First still gets
        // its answer.
        Host.Command(new[] { "hop", Sunny });
        Run($"gamecheck {Knock}");
        Assert.Contains($"[Game] Lobby check ended by the answer about {Knock}: open.", Log.ToString());
    }
}
