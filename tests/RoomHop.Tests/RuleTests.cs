/*
 * Checks the rules that the jobs rest on: search bands and limits, refusals and their messages,
 * timing and replacing of notes, loading of saved data, telling a hop from a friend leaving,
 * closing a name's open tags, which chat notes count, and matching typed names. Most tests drive
 * the booted program through World's scripted steps. A few build HopNotes, Saved or FriendWatch,
 * or call PlayerNames.ForText directly, and step Engine frames themselves to control time.
 */
using System;
using System.Linq;
using System.Text;
using PeldaDex.Shared;
using Steamworks;
using UnityEngine;
using Xunit;
using static RoomHop.Tests.World;

namespace RoomHop.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void SearchTakes50ABandKeepsTheNearestBandAndLooksUpFavouriteHostsAfterAFullWidestBand()
    {
        // A saved favourite host is given whose session is far away.
        Boot(join: false, json: "{\"Favourites\": [{\"Id\": \"76561198000000999\"}]}");
        Run("lobby 109775241000000090 76561198000000999 6 8 far Vee's Place");
        // Sixty close rooms plus the world's five would overflow a band; only 50 are taken, and
        // the favourite's far session is then added as a 51st row at the end.
        for (var i = 10; i < 70; i++) Run($"lobby 1097752410000001{i} 76561198000001{i}0 1 8 close Room {i}");
        Run($"join {Cozy}", "wait 1");
        var rooms = Cmd("rooms").Split('\n');
        Assert.Equal("51 sessions, nearest first, just now:", rooms[0]);
        Assert.Equal("  Vee's Place   6/7", rooms[^1]);
    }

    [Fact]
    public void AFavouriteHostOpeningASessionRingsTheirBell()
    {
        Boot(json: "{\"Favourites\": [{\"Id\": \"76561198000000999\", \"Name\": \"Vee\"}]}");
        // A favourite host opens a session after boot, and within 61 s the bell note names them
        // and the session.
        Run("wait 2", "lobby 109775241000000090 76561198000000999 2 8 close Vee's Place", "wait 61");
        Assert.True(Shows("Vee opened Vee's Place"));
    }

    [Theory]
    [InlineData("123", false, "! That isn't a session code.")]
    [InlineData("109775241000000042", false, "That session has closed")]
    [InlineData(Old, false, "Old Timers runs another version of the game")]
    [InlineData(Packed, false, "Packed House is full")]
    [InlineData(Sunny, true, "Couldn't reach that session")]
    public void HopRefusesWhatItCannotJoin(string code, bool steamSilent, string said)
    {
        Boot();
        // Turning off SteamManager leaves the lookup unanswered, so the hop waits 11 s and then
        // reports that the session couldn't be reached.
        UnityEngine.Object.FindAnyObjectByType<SteamManager>().enabled = !steamSilent;
        Run($"cmd hop {code}", steamSilent ? "wait 11" : "wait 1");
        // The reason can come out as the command's reply in the log or in the window.
        Assert.True(Log.ToString().Contains(said) || Shows(said));
    }

    [Theory]
    [InlineData("set " + Sunny + " version v9.0.0", "That session runs another version of the game")]
    [InlineData("close " + Sunny, "That session has closed")]
    [InlineData("members " + Sunny + " 8", "The game didn't join that session")]
    public void AHopThatFailsAfterYesSaysWhy(string change, string said)
    {
        Boot();
        // The change comes after the lookup but before hop yes, so the failure is only found once
        // the join is tried; "members 8" fills Sunny Farm.
        Run($"cmd hop {Sunny}", "wait 0.5", change, "cmd hop yes", "wait 5");
        Assert.True(Shows(said)); // in the window, or on screen once the join had shut it
    }

    [Theory]
    [InlineData("REJECT Closed", "Knock First's host said no")]
    [InlineData("REJECT Nope", "Knock First is full")]
    public void ARejectTellsWhy(string answer, string said)
    {
        Boot();
        // REJECT Closed reads as the host saying no, while Nope reads as the session being full.
        Run($"cmd hop {Knock}", "wait 0.5", "cmd hop yes", $"answer {answer}");
        Assert.True(Shows(said));
    }

    [Fact]
    public void AskingHearsOnlyTheAskedHostAndCancelWithdrawsTheGamesRequest()
    {
        Boot();
        Run($"cmd hop {Knock}", "wait 0.5", "cmd hop yes");
        // An ACCEPT from a player who wasn't asked, and on channel 1, is ignored: the player stays
        // in Cozy Cabin.
        SteamNetwork.SendPacket(Id(Mira), Id(Me), 1, Encoding.UTF8.GetBytes("ACCEPT"));
        Run("wait 1");
        Assert.Equal(Cozy, LobbyOfMe);
        Assert.Equal(76561198000000104UL, MonoSingleton<LobbyRequestManager>.I.AskedHost);
        Run("click Cancel");
        // Cancel clears the game's AskedHost back to 0.
        Assert.Equal(0UL, MonoSingleton<LobbyRequestManager>.I.AskedHost);
        Assert.True(Shows("Request cancelled"));
    }

    [Fact]
    public void NotesRepeatAnOpeningOnlyAfter120sReplaceANoteAboutTheSameOneAndKeepThree()
    {
        Boot();
        var notes = new HopNotes();
        // Update runs on both sides of a frame so that notes added since the last call are shown.
        string Shown()
        {
            notes.Update(0, 1000);
            Engine.Frame();
            notes.Update(0, 1000);
            return string.Join("|", notes.Shown.Select(n => n.WhoName + ">" + n.SessionName));
        }
        notes.Add(NoteKind.Opened, 76561198000000102, "Vee", true, Id(Sunny));
        Assert.Equal("Vee>Sunny Farm", Shown());
        // Removing a shown opening and adding it again at once shows nothing, because the same
        // opening is held back for 120 s.
        notes.Remove(notes.Shown[0]);
        notes.Add(NoteKind.Opened, 76561198000000102, "Vee", true, Id(Sunny));
        Assert.Equal("", Shown());
        // A 121 s frame goes past that window, so the same opening shows again.
        Engine.Frame(121);
        notes.Add(NoteKind.Opened, 76561198000000102, "Vee", true, Id(Sunny));
        Assert.Equal("Vee>Sunny Farm", Shown());

        notes.Clear();
        notes.Add(NoteKind.Hopped, 1, "A", true, Id(Sunny));
        // A second hop by the same player replaces the first note instead of adding another.
        notes.Add(NoteKind.Hopped, 1, "A", true, Id(Owls));
        Assert.Equal("A>Night Owls", Shown());
        // Three more notes push A's out, since only three are kept; who[0] turns each letter into
        // an id.
        foreach (var who in new[] { "B", "C", "D" }) notes.Add(NoteKind.Hopped, who[0], who, true, Id(Knock));
        Assert.Equal("B>Knock First|C>Knock First|D>Knock First", Shown());
    }

    [Fact]
    public void SavedLoadSkipsBadRepeatedAndOldEntries()
    {
        string Ago(int days) => DateTime.UtcNow.AddDays(-days).ToString("o");
        // Favourites hold null, a non-numeric id, id 0 and id 5 twice; only the first "5 Ann"
        // survives. Recent holds a bad lobby, Cozy Cabin seen 8 days ago, Sunny Farm 6 days ago, a
        // repeat of Sunny Farm and Night Owls with a Seen of "soon"; only Sunny Farm and Night
        // Owls remain.
        Boot(join: false, json: "{\"Favourites\": [null, {\"Id\": \"abc\"}, {\"Id\": \"0\"}, {\"Id\": \"5\", \"Name\": \"Ann\"}, {\"Id\": \"5\", \"Name\": \"Bo\"}]," +
                   $"\"Recent\": [{{\"Lobby\": \"x\"}}, {{\"Lobby\": \"{Cozy}\", \"Seen\": \"{Ago(8)}\"}}, {{\"Lobby\": \"{Sunny}\", \"Seen\": \"{Ago(6)}\"}}," +
                   $"{{\"Lobby\": \"{Sunny}\"}}, {{\"Lobby\": \"{Owls}\", \"Seen\": \"soon\"}}]}}");
        var saved = new Saved();
        saved.Load();
        Assert.Equal("5 Ann", string.Join("|", saved.Favourites.Select(f => f.SteamId + " " + f.Name)));
        Assert.Equal($"{Sunny}|{Owls}", string.Join("|", saved.Recent.Select(r => r.LobbyId)));
    }

    [Theory]
    [InlineData(10, true)]
    [InlineData(310, false)]
    public void AFriendWhoLeftYourSessionHoppedOnlyWithin300s(float away, bool hopped)
    {
        Boot();
        var watch = new FriendWatch();
        var seen = false;
        // The handler counts only Mira being reported as gone to Night Owls.
        watch.Hopped += (friend, lobby) => seen = friend == Id(Mira) && lobby == Id(Owls);
        // The first Update notes who is in Cozy Cabin, so the second can see that Mira left; a gap
        // of 10 s counts as a hop, while one of 310 s does not.
        watch.Update(new CSteamID(Id(Cozy)), true, true);
        Engine.Frame(away);
        Run($"move {Mira} {Owls}");
        watch.Update(new CSteamID(Id(Cozy)), true, true);
        Assert.Equal(hopped, seen);
    }

    [Theory]
    [InlineData("<b><color=red>Al", "<b><color=red>Al</color></b>")]
    [InlineData("<#f00>Al", "<#f00>Al</color>")]
    [InlineData("<i>Al</i> x</b>", "<i>Al</i> x</b>")]
    [InlineData("<noparse><b>Al", "<noparse><b>Al</noparse>")]
    [InlineData("<wave>Al", "<wave>Al")]
    public void ForTextClosesTheTagsANameLeftOpen(string name, string shown)
    {
        Boot(join: false);
        // Open tags are closed in reverse order; a stray closing tag is left alone, noparse
        // swallows the tags after it, and a tag such as wave is left unclosed.
        Assert.Equal(shown, PlayerNames.ForText(name));
    }

    [Theory]
    [InlineData(Me, "OTRH1 HOP " + Sunny, "")]
    [InlineData("76561198000000101", "OTRH2 HOP " + Sunny, "")]
    [InlineData("76561198000000101", "OTRH1 HOP sunny", "")]
    [InlineData("76561198000000101", "OTRH1 HOP " + Sunny, "[Follow]\nFollowNotes = false\n")]
    public void NoNoteComesOfOurOwnHopNoteABadOneOrAnyWithFollowNotesOff(string from, string text, string cfg)
    {
        Boot(cfg: cfg);
        // Each case should make no note: our own note, the OTRH2 prefix, an id that isn't a
        // number, and FollowNotes turned off.
        Run("wait 1", $"chat {Cozy} {from} {text}", "wait 1"); // the channel is listened to within a second of joining
        Assert.False(Shows("hopped to Sunny Farm"));
    }

    [Fact]
    public void ANoteGoesOnceNoteSecondsHavePassed()
    {
        Boot(cfg: "[Follow]\nNoteSeconds = 5\n");
        // With NoteSeconds 5 the note is still there at 4 s and gone by 6 s.
        Run("wait 1", $"chat {Cozy} 76561198000000101 OTRH1 HOP {Sunny}", "wait 4");
        Assert.True(Shows("Someone hopped to Sunny Farm"));
        Run("wait 2");
        Assert.False(Shows("Someone hopped to Sunny Farm"));
    }

    [Fact]
    public void FollowTakesTheNewestNoteHopNoTakesTheQuestionAwayAndAFullSessionIsRefused()
    {
        Boot();
        // Two notes arrive, Packed House first and Sunny Farm second.
        Run("wait 1", $"chat {Cozy} 76561198000000101 OTRH1 HOP {Packed}", $"chat {Cozy} {Mira} OTRH1 HOP {Sunny}", "wait 1");
        Assert.StartsWith("Looking at Sunny Farm.", Cmd("follow"));
        Run("wait 0.5");
        Assert.True(Shows("Hop to Sunny Farm?"));
        Assert.Equal("Staying here.", Cmd("hop no"));
        Assert.False(Shows("Hop to Sunny Farm?"));
        // After hop no, follow falls back to the older note, and Packed House is refused as full.
        Assert.Equal("! That session is full right now.", Cmd("follow"));
    }

    [Fact]
    public void ATypedHopYesAsAHostWithOthersWarnsFirstAndGoesOnTheSecond()
    {
        Boot(join: false);
        Run($"lobby 109775241000000010 {Me} 3 8 close Home", "join 109775241000000010", $"cmd hop {Cozy}", "wait 0.5");
        // Typing hop yes as host with others present only warns; typing it a second time goes.
        Assert.Equal("! You're the host: leaving ends your session for the 2 others here. hop yes again to go anyway.", Cmd("hop yes"));
        Assert.Equal("Hopping to Cozy Cabin.", Cmd("hop yes"));
        Run("wait 2");
        Assert.Equal(Cozy, LobbyOfMe);
    }

    [Theory]
    [InlineData("", "[Follow]\nTellOthers = false\n")]
    [InlineData("set " + Sunny + " public f", "")]
    [InlineData("lobby 109775241000000010 " + Me + " 1 8 close Home|join 109775241000000010", "")]
    public void NoHopNoteGoesWithTellOthersOffToAPrivateSessionOrFromBeingAlone(string setup, string cfg)
    {
        Boot(cfg: cfg);
        // Each setup is split on '|' into separate steps: TellOthers off, Sunny Farm made private,
        // or hosting Home alone.
        Run(setup.Split('|'));
        Run($"cmd hop {Sunny}", "wait 0.5", "cmd hop yes", "wait 2");
        Assert.Equal(Sunny, LobbyOfMe);
        Assert.DoesNotContain("OTRH1 HOP", Log.ToString());
    }

    [Fact]
    public void TypedRoomsAndFriendsNeedASessionTellTheListsAgeAndMarkAFriendsListStillFilling()
    {
        Boot(join: false);
        // Without a session both lists are refused.
        Assert.Equal("! Join a session first.", Cmd("rooms"));
        Assert.Equal("! Join a session first.", Cmd("friends"));
        Run($"join {Cozy}");
        // A friends list that is still filling is marked as looking again.
        Assert.Equal("1 session with friends in them (looking again):", Cmd("friends").Split('\n')[0]);
        Cmd("rooms");
        Run("wait 21");
        // After waiting 21 s the list's age reads 20 s ago.
        Assert.Equal("5 sessions, nearest first, 20 s ago:", Cmd("rooms").Split('\n')[0]);
    }

    [Fact]
    public void WhileThePanelsAreHiddenTheIconBarDrawsAndBlocksNothing()
    {
        Boot();
        Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<UnityEngine.UI.GraphicRaycaster>()); // the icons' blocker
        // Once the panels are hidden, the icons' GraphicRaycaster goes away and no icon textures
        // are drawn.
        PanelStack.Hidden = true;
        Run("wait 0.1");
        Assert.Null(UnityEngine.Object.FindAnyObjectByType<UnityEngine.UI.GraphicRaycaster>());
        Assert.DoesNotContain(Engine.Record, d => d.Kind == "texture");
    }

    [Theory]
    [InlineData("Farm", "Looking at Farm.")]
    [InlineData("far", "! far could be Sunny Farm, Farm. Type more of the name, or its code.")]
    [InlineData("barn", "! No session called barn. rooms lists them.")]
    public void HopFindsASessionByExactNameThenPartOfOne(string typed, string reply)
    {
        Boot();
        // Adds a session named just Farm, and lists rooms so that names can be matched.
        Run("lobby 109775241000000008 76561198000000108 2 8 close Farm", "cmd rooms", "wait 1");
        // An exact name wins over a partial one, while "far" matches two sessions and is refused.
        Assert.StartsWith(reply, Cmd("hop " + typed));
    }
}
