/*
 * Runs the in-game panel for browsing public sessions, the sessions your Steam friends are in, and
 * saved hosts, and for hopping to one of them. Update runs every frame whether the panel is open
 * or shut. It polls the hop and search helpers, refreshes the current lobby once a second, feeds
 * the friend watcher and the notes, and starts a session search only when the list is wanted or a
 * favourite's bell is on. OnGUI draws the icon, the panel and the stack of notes, but buttons
 * don't act there: they queue actions in _clicks, and the next Update runs them. The Shell methods
 * give text commands the same lists and the same Hopper steps, so both share one hop in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldaDex.Shared;
using Steamworks;
using TMPro;
using UnityEngine;

namespace RoomHop;

/// <summary>The panel on the right: what's on, what your friends are in, and where you've been.</summary>
internal sealed class HopWindow : MonoBehaviour
{
    /// <summary>
    /// Used as the key for both IconBar.Draw and PanelStack.Place, so the icon and the panel it
    /// opens share one name.
    /// </summary>
    private const string PanelId = "RoomHop";
    /// <summary>
    /// Key the notes stack is placed under with PanelStack, separate from the main panel so notes
    /// can show while the window is shut.
    /// </summary>
    private const string NotesPanelId = "RoomHop.Notes";
    /// <summary>
    /// Given to GUI.SetNextControlName just before each field is drawn; DrawWindow and HandleKeys
    /// compare the focused control's name against these two.
    /// </summary>
    private const string SearchField = "RoomHop.Search"; // control names, for knowing what's being typed in
    private const string CodeField = "RoomHop.Code";

    /// <summary>True while one of the window's text fields has focus.</summary>
    internal static bool HoldsKeys => _instance != null && _instance._open && _instance._typing
        && !PanelStack.Hidden;

    /// <summary>True while the pointer's over our panel.</summary>
    internal static bool IsMouseOver { get; private set; }

    internal static HopWindow Instance => _instance;

    /// <summary>
    /// Read on every use, so a changed setting takes effect on the next frame.
    /// </summary>
    private static Settings S => Plugin.Settings;

    /// <summary>
    /// DrawTabs casts each index to Tab, so this order has to follow the Tab enum.
    /// </summary>
    private static readonly string[] TabNames = ["Sessions", "Friends", "Saved"];
    /// <summary>
    /// Indexed by (int)S.Sort.Value and cycled modulo its length in DrawFilters, so its order
    /// follows SortOrder.
    /// </summary>
    private static readonly string[] SortNames = ["Nearest first", "Most players", "A to Z"];
    /// <summary>
    /// Indexed by (int)S.Voice.Value and cycled the same way; index 0 is the enum default, which
    /// DrawFilters shows in the unpicked style.
    /// </summary>
    private static readonly string[] VoiceNames = ["Voice: all", "Voice: on", "Voice: off"];
    private static readonly Color White = Color.white;
    private static readonly Color Dim = new(1, 1, 1, 0.65f);
    /// <summary>
    /// Colour of the status line and of the waiting-for-host line in DrawStatus.
    /// </summary>
    private static readonly Color StatusColour = new Color32(255, 217, 102, 255);
    private static readonly Color Rose = new Color32(240, 128, 140, 255);
    private static readonly Color Green = new Color32(142, 224, 136, 255);
    private static readonly Color Gold = new Color32(242, 196, 78, 255);
    /// <summary>
    /// Tint of a star or bell that isn't set, so it shows faintly until clicked.
    /// </summary>
    private static readonly Color Faint = new(1, 1, 1, 0.22f);
    /// <summary>
    /// BarOn and BarOff colour the three bars in RowDetails: lit and unlit.
    /// </summary>
    private static readonly Color BarOn = new Color32(230, 230, 235, 255);
    private static readonly Color BarOff = new Color32(120, 120, 130, 160);
    /// <summary>
    /// RowDetails reads TagColours[i] for each set tag i, at the same index as Game.TagNames[i].
    /// </summary>
    private static readonly Color[] TagColours =
    [
        new Color32(74, 143, 217, 255),   // focus: blue
        new Color32(154, 114, 214, 255),  // mature: purple
        new Color32(96, 172, 85, 255),    // chill: green
        new Color32(222, 130, 60, 255),   // break: orange
        new Color32(222, 120, 168, 255),  // modded: pink
    ];
    /// <summary>
    /// Read by Pixels: '#' becomes an opaque white pixel and any other character a clear one, with
    /// the first string as the top row. The texture is tinted by GUI.color when drawn.
    /// </summary>
    private static readonly string[] MicPixels =
    [
        "...###...",
        "..#####..",
        "..#####..",
        "..#####..",
        "..#####..",
        "#.#####.#",
        "#..###..#",
        ".#.....#.",
        "..#####..",
        "....#....",
        "....#....",
        "..#####..",
    ];

    /// <summary>
    /// Same format as MicPixels; the texture's width comes from the first row.
    /// </summary>
    private static readonly string[] StarPixels =
    [
        ".....#.....",
        "....###....",
        "....###....",
        "###########",
        ".#########.",
        "..#######..",
        "..#######..",
        ".#########.",
        ".###...###.",
        "##.......##",
    ];

    /// <summary>
    /// Same format; drawn in FavouriteRow, tinted Gold or Faint.
    /// </summary>
    private static readonly string[] BellPixels =
    [
        ".....#.....",
        "....###....",
        "...#####...",
        "..#######..",
        "..#######..",
        "..#######..",
        "..#######..",
        ".#########.",
        "###########",
        "...........",
        "....###....",
        ".....#.....",
    ];

    /// <summary>
    /// Order matters: DrawTabs turns each TabNames index into a Tab.
    /// </summary>
    private enum Tab { Sessions, Friends, Saved }
    /// <summary>
    /// Tells DrawSavedRow which of SavedRow's fields are filled in.
    /// </summary>
    private enum SavedKind { Header, Text, Favourite, Waiting, Recent }
    /// <summary>
    /// ToggleWaiting refuses a new watch once this many are held.
    /// </summary>
    private const int MaxWaiting = 5;

    /// <summary>
    /// Set in Awake; OnDestroy clears it only if it still points at this object.
    /// </summary>
    private static HopWindow _instance;

    private bool _open;
    /// <summary>
    /// Picks the body DrawWindow draws; the Saved and Friends tabs also decide whether friends are
    /// watched and the list searched.
    /// </summary>
    private Tab _tab;
    /// <summary>
    /// Each tab keeps its own page, clamped on each draw so it stays valid when its list shrinks.
    /// </summary>
    private int _page;
    private int _friendPage;
    /// <summary>
    /// Adds a row for the tag buttons, which also grows BodyHeight and so the whole panel.
    /// </summary>
    private bool _tagsOpen;

    private readonly SessionSearch _search = new();
    private readonly FriendWatch _friends = new();
    private readonly HopChannel _channel = new();
    private readonly HopNotes _notes = new();
    private readonly Saved _saved = new();
    private readonly List<Waiting> _waiting = new();
    /// <summary>
    /// OnPlayerHopped drops a repeat from the same player within HopMessageGap seconds of the last
    /// one.
    /// </summary>
    private readonly Dictionary<ulong, float> _lastHopFrom = new(); // when each player's last hop note was made
    private string _searchText = "";
    private string _codeText = "";
    /// <summary>
    /// One flag per tag. Matches requires a session to have every flagged tag, so each extra flag
    /// narrows the list.
    /// </summary>
    private readonly bool[] _tagFilter = new bool[Game.TagKeys.Length];

    /// <summary>
    /// CSteamID.Nil while not in a session; updated only by RefreshHere.
    /// </summary>
    private CSteamID _lobby = CSteamID.Nil;
    private ulong _me;
    /// <summary>
    /// Null when there's no lobby or Steam isn't ready; otherwise read fresh each second.
    /// </summary>
    private SessionInfo _here;
    private bool _host;
    /// <summary>
    /// All three are seconds of unscaled time: how often RefreshHere runs, the repeat gap for hop
    /// notes, and the age after which opening the window forces a new search.
    /// </summary>
    private const float HereRefresh = 1f;
    private const float HopMessageGap = 10f;
    private const float StaleSearch = 10f;

    /// <summary>
    /// Passed to GUI.TextField as its maximum length, so typing stops there.
    /// </summary>
    private const int MaxSearchChars = 60;

    /// <summary>
    /// StartCode keeps only the digits, so spaces or other characters pasted around the number
    /// still fit in this limit.
    /// </summary>
    private const int MaxCodeChars = 40; // a session id is a 17-digit number
    /// <summary>
    /// OnGUI runs several event passes a frame, so state changes are queued here and run once in
    /// Update. A frame's layout and repaint passes then see the same state and draw the same
    /// controls.
    /// </summary>
    private readonly List<Action> _clicks = new();

    /// <summary>
    /// Separate canvases for the panel and the notes stack, each with its own backing drawn in
    /// panel coordinates.
    /// </summary>
    private readonly WindowCanvas _canvas = new("RoomHop Window");
    private readonly WindowCanvas _notesCanvas = new("RoomHop Notes");
    /// <summary>
    /// Shows _notice centred on screen while the window is shut.
    /// </summary>
    private readonly TextBox _noticeBox = new("RoomHop Notice", TextAlignmentOptions.Center);

    // Where it is, for the click-blocker. The icon has its own.
    private Rect _screenRect;
    /// <summary>
    /// In screen pixels, like _screenRect, for the notes stack's click-blocker and IsMouseOver.
    /// </summary>
    private Rect _notesScreenRect;
    /// <summary>
    /// Set by whichever tab draws a list; HandleWheel turns pages only while the pointer is inside
    /// it.
    /// </summary>
    private Rect _listRect;
    // Each only counts while it was actually drawn.
    private int _drawnFrame = -100;
    /// <summary>
    /// Starts well in the past so Update's two-frame test treats neither panel as drawn before its
    /// first draw.
    /// </summary>
    private int _notesDrawnFrame = -100;

    // The mod draws after the game's own interface, so on top. Styles need GUI.skin, so they're made when the first frame's drawn.
    private GUIStyle _titleStyle, _keyStyle, _dimStyle, _smallDimStyle, _centredStyle, _dimCentredStyle, _buttonStyle;
    /// <summary>
    /// Made in MakeStyles on the first OnGUI that needs them, since GUI.skin can only be read
    /// during GUI calls.
    /// </summary>
    private GUIStyle _joinStyle, _warnStyle, _pickedStyle, _toggleStyle, _fieldStyle, _hintStyle;
    private GUIStyle _chipStyle, _chipTextStyle, _tellStyle, _goldStyle;
    /// <summary>
    /// Built in MakeStyles and destroyed in OnDestroy.
    /// </summary>
    private Texture2D _chipTexture, _micTexture, _starTexture, _bellTexture;
    /// <summary>
    /// Sizes in panel units. BodyHeight and DrawWindow add them up into the panel's height.
    /// </summary>
    private const float Width = 640f, Pad = 10f;
    private const float HeaderHeight = 24f, TabHeight = 26f, RowHeight = 28f, ListRowHeight = 30f, ColumnsHeight = 18f;
    private const float Gap = 4f, SectionGap = 8f;
    private const int RowsPerPage = 8;
    private const float FriendRowHeight = 44f;
    private const int FriendRowsPerPage = 5;
    private const float TickHeight = 22f;
    private const float NotesWidth = 500f, NoteHeight = 30f;
    /// <summary>
    /// X offsets from a row's left edge, shared by the session, friend and saved lists so their
    /// columns line up.
    /// </summary>
    private const float StarWidth = 22f, NameWidth = 248f, PlayersX = 252f, PlayersWidth = 60f, TagsX = 318f, TagsRight = 474f,
        MicX = 482f, BarsX = 502f;
    private const float JoinWidth = 86f;
    /// <summary>
    /// Columns used only on the Saved tab.
    /// </summary>
    private const float HostWidth = 148f, WhereX = 176f, BellX = 496f, WhenX = 276f;
    private const float SavedPlayersX = 424f, SavedPlayersWidth = 66f;
    private const float ChipHeight = 18f;
    private int _savedPage;
    /// <summary>
    /// Set by ToggleFavourite after a removal so DrawStatus can offer Undo. Status clears it, so
    /// Undo shows only beside that one message.
    /// </summary>
    private FavouriteHost _undoFavourite;
    private const float StatusSeconds = 6f;
    private const float NoticeSeconds = 6f;
    /// <summary>
    /// ShellAnswer repeats its host warning once this long has passed since it was last given.
    /// </summary>
    private const float HostWarningSeconds = 30f;
    /// <summary>
    /// The target the host warning was last given for; 0 means none, so the next yes on any target
    /// warns first.
    /// </summary>
    private ulong _hostWarnedFor;
    private float _hostWarnedAt = -1000f;
    // The list is only searched while it's shown to you, so its age is judged against this.
    private float _listWantedUntil = -1000f;
    /// <summary>
    /// Pushed forward by ShellFriendSessions so friends keep being watched while text commands ask
    /// for them.
    /// </summary>
    private float _friendsWantedUntil = -1000f;
    /// <summary>
    /// Starts at 0, so the first Update refreshes the current lobby straight away.
    /// </summary>
    private float _nextHereRefresh;
    /// <summary>
    /// Setting this to 0 asks Update to search on its next pass, as long as nothing else stops it.
    /// </summary>
    private float _nextSearch;
    private string _status;
    private float _statusUntil;
    /// <summary>
    /// Set by OnSaid only while the window is shut; ShellHop ends it early by zeroing _noticeUntil.
    /// </summary>
    private string _notice; // someone hopping, while the window's shut
    private float _noticeUntil;
    private bool _typing;        // a search box has focus; the game's own shortcuts hold off
    /// <summary>
    /// Keyboard focus can only be dropped inside OnGUI, so StopTyping raises this and OnGUI clears
    /// focus on its next pass.
    /// </summary>
    private bool _clearFocus;
    /// <summary>
    /// Icon clicks seen in OnGUI are acted on in the next Update, which resets both flags.
    /// </summary>
    private bool _iconClicked;
    private bool _iconRightClicked;
    private ClickBlocker _blocker, _notesBlocker;

    private void Awake()
    {
        // Subscribed here so hop messages and hop sightings arrive even while the window is shut.
        _instance = this;
        // Loaded before anything else reads favourites or recent sessions.
        _saved.Load();
        _blocker = new ClickBlocker("PeldaDex RoomHop ClickBlocker");
        _notesBlocker = new ClickBlocker("PeldaDex RoomHop Notes ClickBlocker");
        Hopper.Said += OnSaid;
        _friends.Hopped += OnFriendHopped;
        _channel.Hopped += OnPlayerHopped;
    }

    private void OnDestroy()
    {
        // Only the live instance clears the static fields, so a newer window isn't wiped by an
        // older one going away.
        if (_instance == this) { _instance = null; IsMouseOver = false; }
        Hopper.Said -= OnSaid;
        // Unsaved changes are written on the way out.
        if (_saved.Dirty) _saved.Save();
        _blocker?.Destroy();
        _notesBlocker?.Destroy();
        _canvas.Destroy();
        _notesCanvas.Destroy();
        _noticeBox.Destroy();
        // The textures are HideAndDontSave, so they outlive scene changes and are destroyed here
        // by hand.
        if (_chipTexture) Destroy(_chipTexture);
        if (_micTexture) Destroy(_micTexture);
        if (_starTexture) Destroy(_starTexture);
        if (_bellTexture) Destroy(_bellTexture);
    }

    /// <summary>Writes what's saved on the way out.</summary>
    private void OnApplicationQuit() => _saved.Save();

    private void Update()
    {
        // An exception in the upkeep is logged rather than thrown, so the mouse-over and
        // click-blocker updates after the try still run every frame.
        try
        {
            // Advances the hop steps before anything later in this frame reads Hopper.Stage.
            Hopper.Update();
            _search.Update();

            // Upkeep regardless of whether the window's shut: counting, finding a host's session, and watching lobbies
            // are what turn a sighting into a note card.
            if (Time.unscaledTime >= _nextHereRefresh)
            {
                // Scheduled from now rather than from the last due time, so a slow frame doesn't
                // make refreshes pile up.
                _nextHereRefresh = Time.unscaledTime + HereRefresh;
                RefreshHere();
            }

            // The one overlap either way, read once here rather than down inside the friend block: a bell is ringing
            // for a favourite host, so its session has to be found (and the note made) even with everything else shut.
            var waiting = _saved.Favourites.Any(f => f.Bell);

            // Watching friends waits until someone's on the Friends or Saved tab, unless notes or a bell want it.
            if (Game.InWorld)
            {
                // && binds tighter than ||, so this is true when the window is open on Friends or
                // Saved, or a text command asked for friends recently.
                var wantFriends = _open && (_tab == Tab.Friends || _tab == Tab.Saved) || Time.unscaledTime < _friendsWantedUntil;
                // Watching is on when the tab or a command wants friends, when follow notes are
                // on, or when a bell is on; the follow setting is also passed on its own.
                _friends.Update(_lobby, wantFriends || S.FollowNotes.Value || waiting, S.FollowNotes.Value);
                // Notes are told the current lobby and the note-seconds setting; outside a world
                // the else branch drops every note.
                _notes.Update(_lobby.m_SteamID, S.NoteSeconds.Value);
            }
            else _notes.Clear();

            // Both flags are copied and cleared before acting, so each click from OnGUI is handled
            // once.
            var leftClick = _iconClicked;
            var rightClick = _iconRightClicked;
            _iconClicked = _iconRightClicked = false;
            // The window key counts only in a world and while the game reports no typing. An icon
            // click toggles without those checks, and a right click only counts when there was no
            // left click.
            if (leftClick || (S.WindowKey.Value != KeyCode.None && Input.GetKeyDown(S.WindowKey.Value) && Game.InWorld && !Game.IsTyping()))
                Toggle();
            else if (rightClick) OpenFriends();

            // Nothing can be chosen while joining, and closing here also keeps Close from
            // cancelling a hop that has moved past confirming.
            if (_open && Hopper.Stage == HopStage.Joining) Close(); // the scene's about to change, so there's nothing behind it

            // What's searching for the list is looking while it's open on that tab, or has been asked about in the last few seconds.
            var wantList = _open && (_tab == Tab.Sessions || _tab == Tab.Saved && _saved.Favourites.Count > 0)
                           || Time.unscaledTime < _listWantedUntil;
            // A search starts only in a world, when the list or a bell wants one, none is running,
            // its time has come, and LobbyData isn't paused.
            if (Game.InWorld && (wantList || waiting) && !_search.Searching
                && Time.unscaledTime >= _nextSearch && !LobbyData.Paused)
            {
                // With only a bell wanting results, the gap is the larger of the two settings:
                // refresh 15 and watch 60 give a search every 60 seconds.
                var interval = wantList ? S.RefreshSeconds.Value : Mathf.Max(S.RefreshSeconds.Value, S.WatchSeconds.Value);
                _nextSearch = Time.unscaledTime + interval;
                // The owners of every favourite are handed to each search.
                _search.WantedOwners = _saved.Favourites.Select(f => f.SteamId).ToList();
                _search.Start();
            }

            // The queue is copied and cleared first, so an action that queues another doesn't
            // change the list being run; that one runs next frame.
            var clicks = _clicks.ToList();
            _clicks.Clear();
            foreach (var click in clicks) click();
        }
        catch (Exception e) { Plugin.Log.LogError(e); }

        // The panel rectangles go stale once drawing stops, so they count only if drawn within the
        // last two frames: drawn at frame 500, still counted at 502, not at 503.
        var over = _open && Time.frameCount - _drawnFrame <= 2;
        var overNotes = Time.frameCount - _notesDrawnFrame <= 2;
        // Precedence makes this (over and inside the panel) or (notes drawn and inside the notes
        // stack).
        IsMouseOver = over && ClickBlocker.MouseIn(_screenRect) || overNotes && ClickBlocker.MouseIn(_notesScreenRect);
        // Each blocker is told whether its panel is live and where it is on screen.
        _blocker?.Update(over, _screenRect);
        _notesBlocker?.Update(overNotes, _notesScreenRect);
    }

    private void LateUpdate()
    {
        _canvas.LateUpdate(); // keep our text above the game's interface
        _notesCanvas.LateUpdate();
        _noticeBox.LateUpdate();
    }

    /// <summary>What session you're in, and listening on its channel. Runs whether the window's shut or not.</summary>
    private void RefreshHere()
    {
        // Kept to see whether the lobby changed, which forces a save below.
        var wasLobby = _lobby;
        _lobby = Game.Lobby;
        // The channel is given the lobby even when it's Nil, so it stops listening to the old one.
        _channel.Lobby = _lobby;
        if (_lobby == CSteamID.Nil || !Game.SteamReady)
        {
            _here = null;
            _host = false;
        }
        else
        {
            _channel.Listen();
            _me = Game.Me;
            _host = Game.IsHost;
            // Reads our own session's details afresh each second.
            _here = SessionInfo.Read(_lobby, 0);
        }

        // Visits, favourites and watches are only updated while in a world.
        if (Game.InWorld) UpdateSaved();
        // Saved when something changed or on any lobby change, so a new recent session is written
        // promptly.
        if (_saved.Dirty || wasLobby != _lobby) _saved.Save();
    }

    // ----------------------------------------------------------------------- open and close

    private void Toggle()
    {
        // A second toggle closes, which also cancels a hop still at Checking or Confirming.
        if (_open) { Close(); return; }
        _open = true;
        // Results never fetched or more than StaleSearch seconds old trigger a search now;
        // otherwise the normal schedule holds.
        if (!_search.HasSearched || Time.unscaledTime - _search.FinishedAt > StaleSearch) _nextSearch = 0;
        // Reopening on the Friends tab refreshes it, as ShowTab does when that tab is chosen.
        if (_tab == Tab.Friends) _friends.Refresh();
    }

    /// <summary>Right-clicking the icon: bring the list of your friends' sessions straight up.</summary>
    private void OpenFriends()
    {
        if (_open && _tab == Tab.Friends) { Close(); return; } // a second right-click puts it away
        _open = true;
        // ShowTab also drops text focus and refreshes friends.
        ShowTab(Tab.Friends);
    }

    private void ShowTab(Tab tab)
    {
        _tab = tab;
        // Any text focus is dropped when the tab changes.
        StopTyping();
        if (tab == Tab.Friends) _friends.Refresh(); // they move on and off far more often than the session list changes
    }

    private void Close()
    {
        // After Close the window isn't drawn, so DrawWindow's focus check can't clear _typing;
        // StopTyping does it.
        _open = false;
        StopTyping();

        // Shutting the window without choosing is its own "no": the window is all you had to say yes there with.
        if (Hopper.Stage == HopStage.Checking || Hopper.Stage == HopStage.Confirming) Hopper.Cancel();
    }

    private void StopTyping()
    {
        // _typing drops at once, so HoldsKeys gives the keys back this frame; the focus itself is
        // cleared in the next OnGUI.
        _typing = false;
        _clearFocus = true;
    }

    private void OnSaid(string text)
    {
        // Every Hopper message goes to the status line, which lasts StatusSeconds.
        Status(text);

        // When the window's open, the status line under its lists shows it. When it isn't, say it on screen too.
        if (!_open) { _notice = text; _noticeUntil = Time.unscaledTime + NoticeSeconds; }
    }

    private void Status(string text)
    {
        _status = text;
        _statusUntil = Time.unscaledTime + StatusSeconds;
        // A newer message replaces the one the Undo button belongs to, so the offer goes with it.
        _undoFavourite = null;
    }

    private void StartHop(SessionInfo session)
    {
        StopTyping();
        // Any older line is cleared so Hopper's reply to this check is the one shown.
        _status = null;
        // Hopper looks at the session first; DrawWindow then swaps the tab body for DrawConfirm
        // while it checks or confirms.
        Hopper.Check(session.Id, session.Name);
    }

    /// <summary>Following a note: the same confirmation as anywhere else, then on to the session.</summary>
    private void Follow(HopNotes.Note note)
    {
        // The note is removed whether or not the check goes ahead.
        _notes.Remove(note);
        StopTyping();
        _status = null;
        // The confirmation is drawn inside the window, so it's opened for the answer to be seen.
        _open = true;
        Hopper.Check(note.Lobby, note.SessionName);
    }

    /// <summary>A friend moved to another session: a note offers to follow them.</summary>
    private void OnFriendHopped(ulong friend, ulong lobby)
    {
        // A friend moving into our own session makes no note; the friend flag is always true here.
        if (lobby != _lobby.m_SteamID) _notes.Add(NoteKind.Hopped, friend, Game.PlayerName(new CSteamID(friend)), true, lobby);
    }

    /// <summary>Another player using the mod just hopped. Only shown if notes are on, and once per player every few seconds.</summary>
    private void OnPlayerHopped(CSteamID who, ulong lobby)
    {
        // Nothing is noted with follow notes off, outside a world, or when they hopped to our own
        // session.
        if (!S.FollowNotes.Value || !Game.InWorld || lobby == _lobby.m_SteamID) return;

        var now = Time.unscaledTime;
        // Example: a hop heard at 100 s and again at 105 s is dropped; at 111 s it makes a new
        // note.
        if (_lastHopFrom.TryGetValue(who.m_SteamID, out var last) && now - last < HopMessageGap) return; // the same hop, said again
        _lastHopFrom[who.m_SteamID] = now;

        // Marked as a friend only if they're an immediate Steam friend.
        var friend = Steamworks.SteamFriends.HasFriend(who, EFriendFlags.k_EFriendFlagImmediate);
        _notes.Add(NoteKind.Hopped, who.m_SteamID, Game.PlayerName(who), friend, lobby);
    }

    /// <summary>Joining by a pasted session code: only its digits count.</summary>
    private void StartCode()
    {
        StopTyping();
        _status = null;
        // Every non-digit is dropped, so "code: 123 456" becomes "123456".
        var digits = new string((_codeText ?? "").Where(char.IsDigit).ToArray());
        // Empty input, zero, or more digits than a ulong can hold, which TryParse rejects, all end
        // in the hint.
        if (digits.Length == 0 || !ulong.TryParse(digits, out var id) || id == 0)
        {
            Status("Paste a session code first (the long number the game's copy-code button gives)");
            return;
        }

        Hopper.Check(id, ""); // its name's read once its info's in
    }

    // --------------------------------------------------------------------------------- window

    /// <summary>How tall the part between the tabs and the footer is.</summary>
    private float BodyHeight => RowHeight + Gap + (_tagsOpen ? RowHeight + Gap : 0) + ColumnsHeight + Gap
        + RowsPerPage * (ListRowHeight + Gap) + RowHeight;

    /// <summary>What the filter controls show, searched as typed. New each frame from the search results.</summary>
    private List<SessionInfo> _shown = [];
    /// <summary>
    /// Shown is called several times a frame, once per GUI event, so the filtered and sorted list
    /// is built once per frame.
    /// </summary>
    private int _shownFrame = -1;

    private List<SessionInfo> Shown()
    {
        // Later calls in the same frame return the cached list, even if the search text changed in
        // between.
        if (_shownFrame == Time.frameCount) return _shown;
        _shownFrame = Time.frameCount;

        var needle = (_searchText ?? "").Trim();
        IEnumerable<SessionInfo> rows = _search.Results.Where(s => Matches(s, needle));
        // Each order puts sessions with room first, since false sorts before true. Most players
        // then goes by member count, then band; name goes by plain name ignoring case; the default
        // goes by band, then more members.
        rows = S.Sort.Value switch
        {
            SortOrder.MostPlayers => rows.OrderBy(s => s.Full).ThenByDescending(s => s.Members).ThenBy(s => s.Band),
            SortOrder.Name => rows.OrderBy(s => s.Full).ThenBy(s => s.PlainName, StringComparer.OrdinalIgnoreCase),
            _ => rows.OrderBy(s => s.Full).ThenBy(s => s.Band).ThenByDescending(s => s.Members),
        };
        _shown = rows.ToList();
        return _shown;
    }

    private bool Matches(SessionInfo s, string needle)
    {
        // The search text matches anywhere in the plain name, ignoring case; an empty or
        // spaces-only text matches every name.
        if (needle.Length > 0 && s.PlainName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) return false;
        // A session must have every flagged tag, not just one of them.
        for (var i = 0; i < _tagFilter.Length; i++) if (_tagFilter[i] && !s.Tags[i]) return false;
        // Voice: all lets every session through; On keeps only sessions with voice, Off only those
        // without.
        if (S.Voice.Value == VoiceFilter.On && !s.Voice || S.Voice.Value == VoiceFilter.Off && s.Voice) return false;
        // The session you're in stays even when full, so its "You're here" row doesn't vanish.
        if (S.HideFull.Value && s.Full && s.Id != _lobby.m_SteamID) return false;
        if (S.HideAsk.Value && s.Ask) return false;
        return true;
    }

    private void OnGUI()
    {
        // The icon is drawn before the hidden-interface check, so it's handled whether or not the
        // panels show.
        if (S.ShowIcon.Value)
        {
            // Highlighted while there's someone to follow, so noticing it doesn't depend on having this window open.
            var noted = !_open && _notes.Shown.Count > 0;
            // While open the icon shows pressed; shut with notes waiting it shows the needs state.
            var state = _open ? IconBar.State.Pressed : noted ? IconBar.State.Needs : IconBar.State.Normal;
            var hover = Hopper.Stage == HopStage.Asking
                ? "Waiting for a host to let you in"
                : noted ? "Someone you were with hopped to another session" : "Right-click: your friends' sessions";
            // A click is only recorded here; Update acts on it next frame.
            var click = IconBar.Draw(PanelId, 96, Icon.Pixels, state, "Room Hop", S.WindowKey.Value, hover);
            if (click == IconBar.Click.Left) _iconClicked = true;
            else if (click == IconBar.Click.Right) _iconRightClicked = true;
        }

        // Clearing keyboard focus has to happen inside an OnGUI call, which is why StopTyping
        // leaves it for here.
        if (_clearFocus) { GUIUtility.keyboardControl = 0; _clearFocus = false; }
        // A shut window, or leaving the world, can't hold keys.
        if (!_open || !Game.InWorld) _typing = false;

        // Not while the interface is hidden.
        if (PanelStack.Hidden) return;

        // Styles are built lazily because they copy GUI.skin.
        if (_titleStyle == null) MakeStyles();
        // Begin hands back the previous state and the width to lay out in; End in the finally
        // restores it even if drawing throws.
        var prev = PanelStack.Begin(out var w);
        try
        {
            if (_open && Game.InWorld) DrawWindow();
            if (Game.InWorld) DrawNotes();
            // The notice is centred across the width at a fixed height, and only while its time
            // lasts.
            if (_notice != null && Time.unscaledTime < _noticeUntil && Game.InWorld)
            {
                var size = _noticeBox.Measure(_notice);
                _noticeBox.Draw(new Rect((w - size.x) / 2, 290, size.x, size.y), _notice);
            }
        }
        catch (Exception e) when (e is not ExitGUIException) { Plugin.Log.LogError(e); }
        finally { PanelStack.End(prev); }
    }

    private void DrawWindow()
    {
        // Padding, header, tabs, body, footer and status row stacked; BodyHeight already includes
        // the tag row when it's open.
        var height = Pad + HeaderHeight + Gap + TabHeight + SectionGap + BodyHeight
                     + SectionGap + RowHeight + Gap + RowHeight + Pad;
        var panel = PanelStack.Place(PanelId, 85, new Vector2(Width, height));
        // Converts the panel's units to screen pixels for the blocker and the hover test.
        var scale = Screen.height / PanelStack.Height;
        _screenRect = new Rect(panel.x * scale, panel.y * scale, panel.width * scale, panel.height * scale);
        _drawnFrame = Time.frameCount;
        // Keys are handled before any field is drawn, so Enter and Escape are used up before the
        // text field sees them.
        HandleKeys();
        // Clicking outside the panel drops text focus, giving the keys back to the game.
        HandleClickAway(panel);

        _canvas.Back(panel);

        var x = panel.x + Pad;
        var w = panel.width - 2 * Pad;
        var y = panel.y + Pad;
        DrawHeader(new Rect(x, y, w, HeaderHeight));
        y += HeaderHeight + Gap;
        DrawTabs(new Rect(x, y, w, TabHeight));
        y += TabHeight + SectionGap;

        var body = new Rect(x, y, w, BodyHeight);
        // Checking and confirming take over the body whatever tab is chosen, so the question can't
        // be missed.
        if (Hopper.Stage == HopStage.Checking || Hopper.Stage == HopStage.Confirming) DrawConfirm(body);
        else if (_tab == Tab.Sessions) DrawSessions(body);
        else if (_tab == Tab.Friends) DrawFriends(body);
        else DrawSaved(body);
        y += BodyHeight + SectionGap;

        DrawFooter(new Rect(x, y, w, RowHeight));
        y += RowHeight + Gap;
        DrawStatus(new Rect(x, y, w, RowHeight));

        // Read after every control is drawn so this frame's focus is seen; _typing then switches
        // the game's shortcuts off or on.
        var focus = GUI.GetNameOfFocusedControl();
        _typing = focus is SearchField or CodeField;
    }

    private void DrawHeader(Rect r)
    {
        GUI.Label(r, "<b>ROOM HOP</b>", _titleStyle);
        // Shown right-aligned, stopping short of the close button.
        if (S.WindowKey.Value != KeyCode.None)
            GUI.Label(new Rect(r.x, r.y, r.width - TabHeight - 8, r.height),
                $"{S.WindowKey.Value} to close", _keyStyle);
        // Closing is queued like every other button.
        if (GUI.Button(new Rect(r.xMax - TabHeight, r.y, TabHeight, r.height), "x", _buttonStyle))
            _clicks.Add(Close);
    }

    private void DrawTabs(Rect r)
    {
        // Tabs sit 114 apart with a gap of 4 between 110-wide buttons.
        for (var i = 0; i < TabNames.Length; i++)
        {
            var tab = (Tab)i;
            // A click on the tab already shown does nothing; tab is a fresh copy each pass, so
            // each lambda keeps its own value.
            if (GUI.Button(new Rect(r.x + i * 114f, r.y, 110f, r.height),
                    TabNames[i], tab == _tab ? _pickedStyle : _buttonStyle) && tab != _tab)
                _clicks.Add(() => ShowTab(tab));
        }
    }

    // -------------------------------------------------------------------------------- friends

    private void DrawFriends(Rect body)
    {
        var y = body.y;
        GUI.Label(new Rect(body.x, y, NameWidth, ColumnsHeight), "Sessions your Steam friends are in", _smallDimStyle);
        GUI.Label(new Rect(body.x + PlayersX, y, PlayersWidth, ColumnsHeight), "Players", _dimCentredStyle);
        GUI.Label(new Rect(body.x + TagsX, y, TagsRight - TagsX, ColumnsHeight), "Tags", _smallDimStyle);
        y += ColumnsHeight + Gap;

        var listHeight = FriendRowsPerPage * (FriendRowHeight + Gap);
        _listRect = new Rect(body.x, y, body.width, listHeight);
        // Friend sessions, given our own session and the refresh setting.
        var sessions = _friends.Sessions(_here, S.RefreshSeconds.Value);
        // Pages round up: 11 sessions at 5 a page give (11 + 4) / 5 = 3; an empty list still
        // counts as one page.
        var pages = Math.Max(1, (sessions.Count + FriendRowsPerPage - 1) / FriendRowsPerPage);
        // Clamped before drawing, so a page left past the end of a shorter list moves to the last
        // real one.
        _friendPage = Mathf.Clamp(_friendPage, 0, pages - 1);
        HandleWheel(pages, _friendPage, p => _friendPage = p);

        // Friends seen in the game but not in any session.
        var inMenus = _friends.NotInSession.Count;
        if (sessions.Count == 0)
        {
            // Until the first scan has finished, or while one is waiting, this says it's still
            // looking rather than that nobody's there.
            var empty = !_friends.HasScanned || _friends.Waiting ? "Looking for your friends..."
                : inMenus > 0 ? $"None of your friends are in a session ({inMenus} in the game's menus)"
                : "None of your Steam friends are playing right now";
            GUI.Label(new Rect(body.x, y + 6, body.width, ListRowHeight), empty, _dimStyle);
        }
        else
        {
            var rowY = y;
            // Only the rows of the current page are drawn.
            foreach (var session in sessions.Skip(_friendPage * FriendRowsPerPage).Take(FriendRowsPerPage))
            {
                FriendRow(new Rect(body.x, rowY, body.width, FriendRowHeight), session);
                rowY += FriendRowHeight + Gap;
            }
        }
        y += listHeight;

        // Empty before the first scan and when there are no sessions, since the list area already
        // says why; otherwise it counts sessions and friends in menus.
        var text = !_friends.HasScanned ? ""
            : _friends.Waiting ? "Looking for your friends..."
            : sessions.Count == 0 ? ""
            : Count(sessions.Count, "session") + (inMenus > 0 ? ", and " + Count(inMenus, "friend") + " in the game's menus" : "");
        // Refresh here rescans friends instead of searching sessions, and is never greyed out.
        DrawPager(new Rect(body.x, y, body.width, RowHeight), false, text, _friends.Refresh, _friendPage, pages, p => _friendPage = p);
        y += RowHeight + 6;

        var notes = GUI.Toggle(new Rect(body.x, y, body.width, TickHeight), S.FollowNotes.Value,
            " Ask me to follow when someone I was with hops to another session", _toggleStyle);
        // Setting changes are queued too, so they take effect in Update.
        if (notes != S.FollowNotes.Value) _clicks.Add(() => S.FollowNotes.Value = notes);
        y += TickHeight + Gap;

        var tell = GUI.Toggle(new Rect(body.x, y, body.width, TickHeight), S.TellOthers.Value,
            " Tell players here who have Room Hop where I hop (public sessions only)", _toggleStyle);
        if (tell != S.TellOthers.Value) _clicks.Add(() => S.TellOthers.Value = tell);
    }

    private void FriendRow(Rect r, FriendSession session)
    {
        var s = session.Info;
        // The star sits on the name line, the top HeaderHeight of the taller friend row.
        Star(new Rect(r.x, r.y, StarWidth, HeaderHeight), s.Owner, s.Name);
        _canvas.Name(new Rect(r.x + StarWidth, r.y, NameWidth - StarWidth, HeaderHeight), s.StyledName, White);
        // Second line under the name, dimmed, showing the friend session's Line text.
        _canvas.Name(new Rect(r.x + StarWidth, r.y + 23, NameWidth - StarWidth, 19), session.Line, Dim);
        // Band comes from the public search results; a session not in them gets band 0, which
        // hides the bars.
        var listed = _search.Results.FirstOrDefault(found => found.Id == s.Id);
        RowDetails(r, s, listed != null ? listed.Band : 0);
    }

    // ------------------------------------------------------------------------------- sessions

    private void DrawSessions(Rect body)
    {
        var y = body.y;
        // The filter row is always drawn; the tag row below only when open.
        DrawFilters(new Rect(body.x, y, body.width, RowHeight));
        y += RowHeight + Gap;
        if (_tagsOpen)
        {
            DrawTagFilter(new Rect(body.x, y, body.width, RowHeight));
            y += RowHeight + Gap;
        }

        GUI.Label(new Rect(body.x, y, NameWidth, ColumnsHeight), "Session", _smallDimStyle);
        GUI.Label(new Rect(body.x + PlayersX, y, PlayersWidth, ColumnsHeight), "Players", _dimCentredStyle);
        GUI.Label(new Rect(body.x + TagsX, y, TagsRight - TagsX, ColumnsHeight), "Tags", _smallDimStyle);
        y += ColumnsHeight + Gap;

        var listHeight = RowsPerPage * (ListRowHeight + Gap);
        _listRect = new Rect(body.x, y, body.width, listHeight);
        // Filtered and sorted once per frame by Shown.
        var shown = Shown();
        // 17 matching sessions at 8 a page give (17 + 7) / 8 = 3 pages.
        var pages = Math.Max(1, (shown.Count + RowsPerPage - 1) / RowsPerPage);
        _page = Mathf.Clamp(_page, 0, pages - 1);
        HandleWheel(pages, _page, p => _page = p);

        if (shown.Count == 0)
        {
            // The empty text tells apart never searched, Steam not answering, no sessions at all,
            // and filters hiding everything.
            var empty = !_search.HasSearched
                ? (_search.Failed ? "Steam didn't answer. Try Refresh." : "Looking for sessions...")
                : _search.Results.Count == 0 ? "No public sessions right now" : "No sessions match. Try fewer filters.";
            GUI.Label(new Rect(body.x, y + 6, body.width, ListRowHeight), empty, _dimStyle);
        }
        else
        {
            var rowY = y;
            foreach (var session in shown.Skip(_page * RowsPerPage).Take(RowsPerPage))
            {
                SessionRow(new Rect(body.x, rowY, body.width, ListRowHeight), session);
                rowY += ListRowHeight + Gap;
            }
        }
        y += listHeight;

        // While searching the count is replaced by a note; otherwise it gives the count and the
        // age of the results.
        var text = _search.Searching ? "Looking for sessions..."
            : _search.Failed ? "Steam didn't answer that time"
            : !_search.HasSearched ? ""
            : Count(shown.Count, "session") + ", " + Ago(Time.unscaledTime - _search.FinishedAt);
        // Refresh asks for a search on the next Update and is greyed out while one is running.
        DrawPager(new Rect(body.x, y, body.width, RowHeight), _search.Searching, text, () => _nextSearch = 0, _page, pages, p => _page = p);
    }

    private void DrawFilters(Rect r)
    {
        var x = r.x;
        var search = new Rect(x, r.y, 170, r.height);
        GUI.SetNextControlName(SearchField);
        // Capped at MaxSearchChars; rich text is off in _fieldStyle, so typed tags show as typed.
        var typed = GUI.TextField(search, _searchText ?? "", MaxSearchChars, _fieldStyle);
        // A changed search goes back to page 1, since the old page may no longer exist.
        if (typed != (_searchText ?? ""))
        {
            _searchText = typed;
            _page = 0;
        }
        // The hint is a label drawn over the empty field and is hidden once it has focus.
        if (string.IsNullOrEmpty(_searchText) && GUI.GetNameOfFocusedControl() != SearchField)
            GUI.Label(search, "Search names", _hintStyle);
        x += 174;

        // The button shows how many tags are picked and uses the picked style while the tag row is
        // open or any tag is on.
        var picked = _tagFilter.Count(t => t);
        if (GUI.Button(new Rect(x, r.y, 66, r.height), picked > 0 ? $"Tags ({picked})" : "Tags",
                _tagsOpen || picked > 0 ? _pickedStyle : _buttonStyle))
            _clicks.Add(() => _tagsOpen = !_tagsOpen);
        x += 70;

        // The picked style marks any choice other than Voice: all.
        if (GUI.Button(new Rect(x, r.y, 88, r.height), VoiceNames[(int)S.Voice.Value],
                S.Voice.Value != default ? _pickedStyle : _buttonStyle))
            _clicks.Add(() =>
            {
                // Cycles through the three choices: all, on, off, then back to all.
                S.Voice.Value = (VoiceFilter)(((int)S.Voice.Value + 1) % VoiceNames.Length);
                _page = 0;
            });
        x += 98;

        var toggleY = r.y + (r.height - 18) / 2;
        // Toggles are sized to their text so the next one follows right after.
        var fullWidth = _toggleStyle.CalcSize(new GUIContent(" Hide full")).x;
        var hideFull = GUI.Toggle(new Rect(x, toggleY, fullWidth, 18), S.HideFull.Value, " Hide full", _toggleStyle);
        if (hideFull != S.HideFull.Value) _clicks.Add(() => S.HideFull.Value = hideFull);
        x += fullWidth + 10;

        var askWidth = _toggleStyle.CalcSize(new GUIContent(" Hide ask")).x;
        var hideAsk = GUI.Toggle(new Rect(x, toggleY, askWidth, 18), S.HideAsk.Value, " Hide ask", _toggleStyle);
        if (hideAsk != S.HideAsk.Value) _clicks.Add(() => S.HideAsk.Value = hideAsk);

        // The sort button is pinned to the right edge and steps through SortNames in turn.
        if (GUI.Button(new Rect(r.xMax - 104, r.y, 104, r.height), SortNames[(int)S.Sort.Value], _buttonStyle))
            _clicks.Add(() => S.Sort.Value = (SortOrder)(((int)S.Sort.Value + 1) % SortNames.Length));
    }

    private void DrawTagFilter(Rect r)
    {
        var count = Game.TagNames.Length;
        // Buttons share the width left after the 70-wide Any button and the gaps: 620 wide with 5
        // tags gives (620 - 70 - 20) / 5 = 106 each.
        var width = (r.width - 70 - Gap * count) / count;
        for (var i = 0; i < count; i++)
        {
            // A copy per pass, so each lambda flips its own tag.
            var tag = i;
            var on = _tagFilter[i];
            if (GUI.Button(new Rect(r.x + i * (width + Gap), r.y, width, r.height), Game.TagNames[i], on ? _pickedStyle : _buttonStyle))
                _clicks.Add(() =>
                {
                    // Sets the opposite of the state drawn this frame, so two events in one frame
                    // set the same value rather than flipping twice.
                    _tagFilter[tag] = !on;
                    _page = 0;
                });
        }

        if (GUI.Button(new Rect(r.xMax - 70, r.y, 70, r.height), "Any", _buttonStyle))
            _clicks.Add(() =>
            {
                // Any clears every tag filter at once.
                Array.Clear(_tagFilter, 0, _tagFilter.Length);
                _page = 0;
            });
    }

    private void SessionRow(Rect r, SessionInfo s)
    {
        Star(new Rect(r.x, r.y, StarWidth, r.height), s.Owner, s.Name);
        _canvas.Name(new Rect(r.x + StarWidth, r.y, NameWidth - StarWidth, r.height), s.StyledName, White);
        // A session row passes its own band, so it always shows bars when it has one.
        RowDetails(r, s, s.Band);
    }

    private void Star(Rect r, ulong host, string sessionName)
    {
        // A session with no known owner, or one you host, gets no star.
        if (host == 0 || host == _me) return;
        var old = GUI.color;
        // Gold when the host is saved, faint otherwise; GUI.color is put back so later controls
        // aren't tinted.
        GUI.color = _saved.Find(host) != null ? Gold : Faint;
        GUI.DrawTexture(new Rect(r.x + 1, r.y + (r.height - 15) / 2, 16.5f, 15), _starTexture);
        GUI.color = old;
        // An invisible button over the star makes the whole cell clickable.
        if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            _clicks.Add(() => ToggleFavourite(host, sessionName));
    }

    private void RowDetails(Rect r, SessionInfo s, int band)
    {
        // Members out of places, dimmed when full.
        GUI.Label(new Rect(r.x + PlayersX, r.y, PlayersWidth, r.height), $"{s.Members}/{s.Places}",
            s.Full ? _dimCentredStyle : _centredStyle);

        var x = r.x + TagsX;
        var chipY = r.y + (r.height - ChipHeight) / 2;
        var hidden = 0;
        for (var i = 0; i < s.Tags.Length; i++)
        {
            if (!s.Tags[i]) continue;
            // A chip is its text width plus 14 of padding.
            var width = _chipTextStyle.CalcSize(new GUIContent(Game.TagNames[i])).x + 14;
            // Once one chip overflows, every later tag is counted as hidden even if shorter, so
            // chips keep their order. The limit stops 20 short of TagsRight to leave room for the
            // "+n".
            if (hidden > 0 || x + width > r.x + TagsRight - 20) hidden++;
            else
            {
                Chip(new Rect(x, chipY, width, ChipHeight), Game.TagNames[i], TagColours[i]);
                x += width + Gap;
            }
        }
        // Example: five tags with room for three shows three chips and "+2".
        if (hidden > 0) GUI.Label(new Rect(x, r.y, 24, r.height), "+" + hidden, _smallDimStyle);

        var old = GUI.color;
        if (s.Voice)
        {
            GUI.color = new Color(1, 1, 1, 0.9f);
            GUI.DrawTexture(new Rect(r.x + MicX, r.y + (r.height - 18) / 2, 13.5f, 18), _micTexture);
        }
        // Band 0 draws no bars at all.
        for (var bar = 0; bar < 3 && band > 0; bar++)
        {
            var barHeight = 6 + 4f * bar;
            // Bars taller than the band allows stay dim: band 1 lights all three, band 2 the first
            // two, band 3 only the first.
            GUI.color = bar < 4 - band ? BarOn : BarOff;
            GUI.DrawTexture(new Rect(r.x + BarsX + 6 * bar, r.y + r.height / 2 + 8 - barHeight, 4, barHeight), Texture2D.whiteTexture);
        }
        GUI.color = old;

        // The button is centred in the row whatever the row's height.
        HopButton(new Rect(r.xMax - JoinWidth, r.y + (r.height - RowHeight) / 2, JoinWidth, RowHeight), s);
    }

    private void HopButton(Rect button, SessionInfo s)
    {
        // Your own session gets a label instead of a button.
        if (s.Id == _lobby.m_SteamID)
        {
            GUI.Label(button, "You're here", _dimCentredStyle);
            return;
        }

        // A full session offers a watch instead of a hop; a second click stops it.
        if (s.Full)
        {
            var watching = IsWaiting(s.Id);
            if (GUI.Button(button, watching ? "Watching" : "Tell me", watching ? _pickedStyle : _tellStyle))
                _clicks.Add(() => ToggleWaiting(s));
            return;
        }

        var wasEnabled = GUI.enabled;
        // Join and Ask are greyed out while any hop is under way.
        GUI.enabled = Hopper.Stage == HopStage.None;
        // Asking uses the plain style; joining uses the green one.
        if (GUI.Button(button, s.Ask ? "Ask" : "Join", s.Ask ? _buttonStyle : _joinStyle))
            _clicks.Add(() => StartHop(s));
        GUI.enabled = wasEnabled;
    }

    private void Chip(Rect rect, string text, Color colour)
    {
        // The chip texture is tinted through backgroundColor, which is put back before the label
        // is drawn.
        var old = GUI.backgroundColor;
        GUI.backgroundColor = colour;
        GUI.Box(rect, GUIContent.none, _chipStyle);
        GUI.backgroundColor = old;
        GUI.Label(rect, text, _chipTextStyle);
    }

    private void DrawPager(Rect r, bool busy, string text, Action refresh, int page, int pages, Action<int> setPage)
    {
        var wasEnabled = GUI.enabled;
        GUI.enabled = !busy;
        // Refresh is greyed out while busy; the enabled state is restored straight after.
        if (GUI.Button(new Rect(r.x, r.y, 80, r.height), "Refresh", _buttonStyle)) _clicks.Add(refresh);
        GUI.enabled = wasEnabled;

        var textX = r.x + 80 + 10;
        // The text narrows to leave room for the page buttons only when there's more than one
        // page.
        var textRight = pages > 1 ? r.xMax - 68 - 96 : r.xMax;
        GUI.Label(new Rect(textX, r.y, textRight - textX, r.height), text, _dimStyle);
        // With one page no page controls are drawn.
        if (pages <= 1) return;

        var x = r.xMax - 68 - 96;
        // Back is greyed out on the first page and forward on the last.
        GUI.enabled = page > 0;
        if (GUI.Button(new Rect(x, r.y, 34, r.height), "<", _buttonStyle)) _clicks.Add(() => setPage(page - 1));
        GUI.enabled = wasEnabled;
        GUI.Label(new Rect(x + 34, r.y, 96, r.height), $"Page {page + 1} of {pages}", _centredStyle);
        GUI.enabled = page < pages - 1;
        if (GUI.Button(new Rect(x + 34 + 96, r.y, 34, r.height), ">", _buttonStyle)) _clicks.Add(() => setPage(page + 1));
        GUI.enabled = wasEnabled;
    }

    private void HandleWheel(int pages, int page, Action<int> setPage)
    {
        var e = Event.current;
        // Only wheel events over the current list count.
        if (e.type != EventType.ScrollWheel || !_listRect.Contains(e.mousePosition)) return;
        // Wheel down goes forward a page, up goes back; how far it turns doesn't matter.
        var step = e.delta.y > 0 ? 1 : -1;
        // Clamped, so turning past either end stays put.
        var next = Mathf.Clamp(page + step, 0, pages - 1);
        _clicks.Add(() => setPage(next));
        // The event is used up, so nothing else scrolls with it.
        e.Use();
    }

    // ---------------------------------------------------------------------------------- notes

    private void DrawNotes()
    {
        var notes = _notes.Shown;
        // No notes means no panel and no notes blocker, since _notesDrawnFrame isn't refreshed.
        if (notes.Count == 0) return;

        // Example: three notes give 10 + 3 × 30 + 2 × 4 + 10 = 118.
        var height = Pad + notes.Count * NoteHeight + (notes.Count - 1) * Gap + Pad;
        var panel = PanelStack.Place(NotesPanelId, 84, new Vector2(NotesWidth, height));
        var scale = Screen.height / PanelStack.Height;
        // Kept in screen pixels for the notes blocker and IsMouseOver.
        _notesScreenRect = new Rect(panel.x * scale, panel.y * scale, panel.width * scale, panel.height * scale);
        _notesDrawnFrame = Time.frameCount;
        _notesCanvas.Back(panel);

        var x = panel.x + Pad;
        var y = panel.y + Pad;
        var wasEnabled = GUI.enabled;
        foreach (var note in notes)
        {
            // A copy for the lambdas below.
            var picked = note;
            var close = new Rect(panel.xMax - Pad - RowHeight, y, RowHeight, NoteHeight);
            var follow = new Rect(close.x - Gap - 76, y, 76, NoteHeight);
            _notesCanvas.Name(new Rect(x, y, follow.x - 8 - x, NoteHeight), note.Text, White);
            // A note about a full session shows "Full" instead of a button.
            if (note.Full) GUI.Label(follow, "Full", _dimCentredStyle);
            else
            {
                // Following is blocked while a host is being asked or a join is under way.
                GUI.enabled = Hopper.Stage != HopStage.Asking && Hopper.Stage != HopStage.Joining;
                if (GUI.Button(follow, note.Button, _joinStyle)) _clicks.Add(() => Follow(picked));
                GUI.enabled = wasEnabled;
            }

            // The close button only dismisses the note.
            if (GUI.Button(close, "x", _buttonStyle)) _clicks.Add(() => _notes.Remove(picked));
            y += NoteHeight + Gap;
        }
    }

    // -------------------------------------------------------------------------------- confirm

    private void DrawConfirm(Rect body)
    {
        var y = body.y + 6;
        var line = new Rect(body.x, y, body.width, RowHeight);
        // While checking there's nothing to show yet but the name, if known, and a way out.
        if (Hopper.Stage == HopStage.Checking)
        {
            var looking = string.IsNullOrEmpty(Hopper.TargetName)
                ? "Looking up that session..."
                : "Looking at " + Game.StyledName(Hopper.TargetName) + "...";
            _canvas.Name(line, looking, White);
            if (GUI.Button(new Rect(body.xMax - 120, y + RowHeight + SectionGap, 120, RowHeight), "Cancel", _buttonStyle))
                _clicks.Add(Hopper.Cancel);
            return;
        }

        // Past checking, the confirmation needs the looked-up target; without one nothing is
        // drawn.
        var target = Hopper.Target;
        if (target == null) return;

        var name = target.StyledName;
        // The player count is left out when the target reports no members; the alpha tags dim the
        // count and then restore full alpha.
        var players = target.Members > 0 ? $"   <alpha=#A6>{target.Members}/{target.Places} players<alpha=#FF>" : "";
        _canvas.Name(line, (target.Ask ? "Ask to join " + name + "?" : "Hop to " + name + "?") + players, White);
        y += RowHeight + Gap;

        var hereName = _here != null ? _here.StyledName : null;
        var leave = hereName != null ? "you'll leave " + hereName + "." : "you'll leave this session.";
        // For an ask the leave line is wrapped in a sentence; otherwise it stands alone with its
        // first letter capitalised.
        var detail = target.Ask
            ? "Its host lets players in. If they say yes, " + leave + " You can keep playing while you wait."
            : char.ToUpperInvariant(leave[0]) + leave.Substring(1);
        _canvas.Name(new Rect(body.x, y, body.width, RowHeight), detail, Dim);
        y += RowHeight + Gap;

        // Everyone else in your session, never below zero.
        var others = _here != null ? Math.Max(0, _here.Members - 1) : 0;
        // Leaving ends the session for others only if you host it and someone else is there.
        var endsIt = _host && others > 0;
        if (endsIt)
        {
            var ending = hereName ?? "this session";
            _canvas.Name(new Rect(body.x, y, body.width, RowHeight),
                "<b>You're the host: leaving ends " + ending + " for the " + Count(others, "other") + " here.</b>", Rose);
            y += RowHeight + Gap;
        }

        if (target.Tags.Any(t => t) || target.Voice)
        {
            // Names of the tags the target has, in Game.TagNames order.
            var tags = string.Join(", ", Game.TagNames.Where((t, i) => target.Tags[i]));
            var voice = target.Voice ? "voice chat on" : "";
            // Empty parts are dropped so no stray comma is left, for example "chill, voice chat
            // on".
            var about = string.Join(", ", new[] { tags, voice }.Where(p => p.Length > 0));
            GUI.Label(new Rect(body.x, y, body.width, RowHeight), about, _dimStyle);
            y += RowHeight + Gap;
        }

        y += 6;
        // Hosting with others present swaps in the "anyway" wording and the warning style.
        var go = target.Ask ? (endsIt ? "Ask anyway" : "Ask") : (endsIt ? "Hop anyway" : "Hop");
        // Room for two 120-wide buttons and a gap, right-aligned.
        var buttonsX = body.xMax - 240 - Gap;
        if (GUI.Button(new Rect(buttonsX, y, 120, RowHeight), go, endsIt ? _warnStyle : _joinStyle))
            _clicks.Add(() =>
            {
                StopTyping();
                Hopper.Confirm();
            });
        if (GUI.Button(new Rect(buttonsX + 120 + Gap, y, 120, RowHeight), "Cancel", _buttonStyle))
            _clicks.Add(Hopper.Cancel);
    }

    // --------------------------------------------------------------------------- footer, status

    private void DrawFooter(Rect r)
    {
        // The code field and its button are pinned right; the where-you-are text takes what's
        // left.
        var codeX = r.xMax - 94 - Gap - 160;
        var here = _here == null
            ? "<alpha=#A6>Not in a session<alpha=#FF>"
            : $"<alpha=#A6>You're in<alpha=#FF> {_here.StyledName}   <alpha=#A6>{_here.Members}/{_here.Places}<alpha=#FF>";
        _canvas.Name(new Rect(r.x, r.y, codeX - r.x - 10, r.height), here, White);

        var field = new Rect(codeX, r.y, 160, r.height);
        GUI.SetNextControlName(CodeField);
        // The code is kept as typed; StartCode only strips it to digits when used.
        var typed = GUI.TextField(field, _codeText ?? "", MaxCodeChars, _fieldStyle);
        if (typed != (_codeText ?? "")) _codeText = typed;
        if (string.IsNullOrEmpty(_codeText) && GUI.GetNameOfFocusedControl() != CodeField)
            GUI.Label(field, "Session code", _hintStyle);

        var wasEnabled = GUI.enabled;
        // Joining by code works with no hop under way, or in place of a pending confirmation.
        GUI.enabled = Hopper.Stage == HopStage.None || Hopper.Stage == HopStage.Confirming;
        if (GUI.Button(new Rect(r.xMax - 94, r.y, 94, r.height), "Join code", _buttonStyle))
            _clicks.Add(StartCode);
        GUI.enabled = wasEnabled;
    }

    private void DrawStatus(Rect r)
    {
        // Waiting for a host outranks any status line, and Cancel withdraws the ask.
        if (Hopper.Stage == HopStage.Asking)
        {
            _canvas.Name(new Rect(r.x, r.y, r.width - 80 - Gap, r.height),
                "Waiting for " + Game.StyledName(Hopper.TargetName) + "'s host to let you in...", StatusColour);
            if (GUI.Button(new Rect(r.xMax - 80, r.y, 80, r.height), "Cancel", _buttonStyle))
                _clicks.Add(Hopper.Cancel);
            return;
        }

        // A status shows only until its time runs out, then the tab's hint takes over.
        if (_status != null && Time.unscaledTime < _statusUntil)
        {
            // Copied so the queued restore keeps this favourite even if _undoFavourite changes
            // before Update.
            var undo = _undoFavourite;
            _canvas.Name(undo != null ? new Rect(r.x, r.y, r.width - 80 - Gap, r.height) : r, _status, StatusColour);
            if (undo != null && GUI.Button(new Rect(r.xMax - 80, r.y, 80, r.height), "Undo", _buttonStyle))
                _clicks.Add(() => RestoreFavourite(undo));
            return;
        }

        // A standing hint for each tab, shown when there's nothing else to say.
        var hint = _tab == Tab.Sessions ? "Join and Ask look at the session again, then ask you before you hop"
            : _tab == Tab.Friends ? "Friends who show as Offline or Invisible on Steam can't be seen"
            : "Hosts are saved by Steam account, so a favourite's next session shows up too";
        GUI.Label(r, hint, _dimStyle);
    }

    private void HandleKeys()
    {
        var e = Event.current;
        // Only keys pressed while a field has focus are handled here.
        if (e.type != EventType.KeyDown || !_typing) return;

        if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            // Enter in the code field joins; Enter in the search field just leaves the field.
            var code = GUI.GetNameOfFocusedControl() == CodeField;
            _clicks.Add(code ? new Action(StartCode) : StopTyping);
            e.Use();
            return;
        }

        // Escape leaves the field and is used up so the game doesn't react to it.
        if (e.keyCode == KeyCode.Escape)
        {
            _clicks.Add(StopTyping);
            e.Use();
        }
    }

    private static void HandleClickAway(Rect panel)
    {
        var e = Event.current;
        // A press outside the panel drops text focus.
        if (e.type == EventType.MouseDown && !panel.Contains(e.mousePosition)) GUIUtility.keyboardControl = 0;
    }

    /// <summary>
    /// Examples: 4.9 gives "just now", 59 gives "59 s ago", 125 gives "2 min ago".
    /// </summary>
    internal static string Ago(float seconds)
    {
        if (seconds < 5) return "just now";
        if (seconds < 60) return $"{(int)seconds} s ago";
        return $"{(int)(seconds / 60)} min ago";
    }

    /// <summary>
    /// Simple plural: 1 gives "1 session", 0 and 3 give "0 sessions" and "3 sessions".
    /// </summary>
    private static string Count(int n, string thing) => n == 1 ? "1 " + thing : $"{n} {thing}s";

    // --------------------------------------------------------------------------------- styles

    private void MakeStyles()
    {
        _titleStyle = Label(15, White, TextAnchor.MiddleLeft);
        // Rich text is on for the title only, so its bold tag renders.
        _titleStyle.richText = true;
        _keyStyle = Label(13, Dim, TextAnchor.MiddleRight);
        _dimStyle = Label(14, Dim, TextAnchor.MiddleLeft);
        _smallDimStyle = Label(12, Dim, TextAnchor.MiddleLeft);
        _centredStyle = Label(15, White, TextAnchor.MiddleCenter);
        _dimCentredStyle = Label(13, Dim, TextAnchor.MiddleCenter);
        _hintStyle = Label(14, new Color(1, 1, 1, 0.4f), TextAnchor.MiddleLeft);
        // Same left padding as the text fields, so the hint lines up with typed text.
        _hintStyle.padding = new RectOffset(8, 8, 0, 0);

        _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, padding = new RectOffset(4, 4, 2, 2) };
        // Uses the skin's on-states so a picked button looks pressed.
        _pickedStyle = new GUIStyle(_buttonStyle)
        {
            normal = GUI.skin.button.onNormal,
            hover = GUI.skin.button.onHover,
            active = GUI.skin.button.onActive,
        };
        _joinStyle = Coloured(_buttonStyle, Green);
        _warnStyle = Coloured(_buttonStyle, Rose);
        _tellStyle = Coloured(_buttonStyle, Gold);
        _goldStyle = Label(14, Gold, TextAnchor.MiddleLeft);
        _goldStyle.fontStyle = FontStyle.Bold;

        // No wrapping, so CalcSize in DrawFilters gives one line's width.
        _toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 14, wordWrap = false };
        // Rich text is off so typed tags show literally, and long input is clipped inside the box.
        _fieldStyle = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 15,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(8, 8, 4, 4),
            richText = false,
            clipping = TextClipping.Clip,
        };

        _chipTexture = Capsule();
        // An 8-wide border on every side keeps the rounded ends unstretched, while the middle
        // stretches to the chip's width.
        _chipStyle = new GUIStyle
        {
            border = new RectOffset(8, 8, 8, 8),
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
        };
        _chipStyle.normal.background = _chipTexture;
        _chipTextStyle = Label(12, White, TextAnchor.MiddleCenter);

        _micTexture = Pixels(MicPixels);
        _starTexture = Pixels(StarPixels);
        _bellTexture = Pixels(BellPixels);
    }

    /// <summary>
    /// Copies the style and sets the same text colour on every state, so hover or press doesn't
    /// change it.
    /// </summary>
    private static GUIStyle Coloured(GUIStyle style, Color colour) => new(style)
    {
        normal = { textColor = colour },
        hover = { textColor = colour },
        active = { textColor = colour },
        focused = { textColor = colour },
    };

    /// <summary>
    /// A base label: no wrapping, no rich text, no padding or margins, and clipped to its
    /// rectangle.
    /// </summary>
    private static GUIStyle Label(int size, Color color, TextAnchor alignment) => new(GUI.skin.label)
    {
        fontSize = size,
        alignment = alignment,
        richText = false,
        wordWrap = false,
        clipping = TextClipping.Clip,
        padding = new RectOffset(0, 0, 0, 0),
        margin = new RectOffset(0, 0, 0, 0),
        normal = { textColor = color },
    };

    /// <summary>A soft white circle, stretched by its border into the round-ended tag chips.</summary>
    private static Texture2D Capsule()
    {
        // 17 pixels with a radius of 8.5, so the circle fills the texture.
        var texture = new Texture2D(17, 17, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        const float radius = 8.5f;
        for (var y = 0; y < 17; y++)
        for (var x = 0; x < 17; x++)
        {
            var dx = x + 0.5f - radius;
            var dy = y + 0.5f - radius;
            // Alpha is how far inside the radius the pixel's centre lies, clamped to 0..1. The
            // centre pixel (8, 8) gets 1, the edge pixel (0, 8) at distance 8 gets 0.5, and the
            // corner (0, 0) gets 0, giving a one-pixel soft edge.
            var alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy));
            texture.SetPixel(x, y, new Color(1, 1, 1, alpha));
        }
        // Apply uploads the pixels; without it the texture would draw blank.
        texture.Apply();
        return texture;
    }

    private static Texture2D Pixels(string[] rows)
    {
        var height = rows.Length;
        // Width is taken from the first row.
        var width = rows[0].Length;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // A row shorter than the first is padded with clear pixels.
            var on = x < rows[y].Length && rows[y][x] == '#';
            // Texture rows count up from the bottom, so string row y goes to height - 1 - y to
            // keep the first string on top.
            texture.SetPixel(x, height - 1 - y, on ? Color.white : Color.clear);
        }
        texture.Apply();
        return texture;
    }

    // ---------------------------------------------------------------------------------- saved

    private void UpdateSaved()
    {
        // Only sessions you joined as a guest are recorded as visits, not ones you host or own.
        if (_here != null && !_host && _here.Owner != _me) _saved.Visit(_here);
        UpdateFavourites();
        UpdateWaiting();
    }

    private void UpdateFavourites()
    {
        // With no favourites there's nothing to look up.
        if (_saved.Favourites.Count == 0) return;

        // Only once both the session search and the friend scan have finished can a favourite's
        // absence be believed.
        var settled = _search.HasSearched && _friends.HasScanned;
        // Lobby data at most this old counts, and never less than 20 seconds.
        var maxAge = Mathf.Max(S.RefreshSeconds.Value, 20f);
        foreach (var favourite in _saved.Favourites)
        {
            // A favourite with no name asks Steam once; the name is filled in when Steam has it,
            // on a later pass.
            if (favourite.Name.Length == 0)
            {
                var steamName = Game.SteamName(favourite.SteamId);
                if (steamName != null)
                {
                    favourite.Name = steamName;
                    // Cleared so HostLabel rebuilds it from the new name.
                    favourite.Label = null;
                    _saved.Dirty = true;
                }
                else if (!favourite.AskedSteamForName)
                {
                    favourite.AskedSteamForName = true;
                    Game.RequestSteamName(favourite.SteamId);
                }
            }

            // A friend's lobby is preferred; public results are only searched when no friend lobby
            // is known.
            var viaFriend = _friends.LobbyOf(favourite.SteamId);
            var listed = viaFriend != 0 ? null : _search.Results.FirstOrDefault(s => s.Owner == favourite.SteamId);
            var found = viaFriend != 0 ? viaFriend : listed != null ? listed.Id : 0;
            if (found != 0)
            {
                // Whether this is the first time a lobby has been found for this host.
                var first = favourite.Lobby == 0;
                favourite.Lobby = found;
                favourite.ViaFriend = viaFriend != 0;
                // A bell note is made only for a newly found lobby, not our own, once the
                // favourite is Known. Known is set at the end of the first settled pass, so a host
                // already open then makes no note.
                if (first && favourite.Known && favourite.Bell && found != _lobby.m_SteamID)
                    _notes.Add(NoteKind.Opened, favourite.SteamId, PlayerNames.Plain(HostLabel(favourite)), favourite.ViaFriend, found);
            }

            // Info follows Lobby: from our own session, from the public results, or from
            // LobbyData.
            if (favourite.Lobby == 0) favourite.Info = null;
            else if (favourite.Lobby == _lobby.m_SteamID && _here != null)
            {
                favourite.Info = _here;
                // In our own lobby with neither source finding the host, and our session not owned
                // by them, the link is dropped.
                if (found == 0 && _here.Owner != favourite.SteamId)
                {
                    favourite.Lobby = 0;
                    favourite.Info = null;
                }
            }
            else if (listed != null && listed.Id == favourite.Lobby) favourite.Info = listed;
            else
            {
                var entry = LobbyData.Get(favourite.Lobby, maxAge);
                // A closed lobby is dropped, as is one now owned by someone else when no source
                // found the host.
                if (entry.Gone || found == 0 && entry.Info != null && entry.Info.Owner != favourite.SteamId)
                {
                    favourite.Lobby = 0;
                    favourite.Info = null;
                }
                else if (entry.Info != null) favourite.Info = entry.Info;
            }

            // From here on the favourite shows "no session open" instead of "looking...".
            if (settled) favourite.Known = true;
        }
    }

    private void UpdateWaiting()
    {
        // Walked backwards so RemoveAt doesn't skip the next entry.
        for (var i = _waiting.Count - 1; i >= 0; i--)
        {
            var waiting = _waiting[i];
            // A watched session you've already joined needs no note.
            if (waiting.Lobby == _lobby.m_SteamID)
            {
                _waiting.RemoveAt(i);
                continue;
            }

            // Lobby data up to 20 seconds old counts.
            var entry = LobbyData.Get(waiting.Lobby, 20f);
            if (entry.Gone)
            {
                _waiting.RemoveAt(i);
                // A closed session is dropped with a status line.
                Status(WaitingName(waiting) + " has closed");
            }
            else if (entry.Info != null && entry.AnsweredAt >= waiting.Since)
            {
                waiting.Info = entry.Info;
                // Room, plus at least one member, makes a note and ends the watch; otherwise the
                // row keeps the latest counts.
                if (!entry.Info.Full && entry.Info.Members > 0)
                {
                    _waiting.RemoveAt(i);
                    _notes.Add(NoteKind.Room, 0, null, true, waiting.Lobby);
                }
            }
        }
    }

    private void ToggleFavourite(ulong host, string sessionName)
    {
        // Looked up before toggling to tell a removal from an addition.
        var old = _saved.Find(host);
        // Null when nothing was added, which a non-removal takes to mean the cap was hit.
        var added = _saved.Toggle(host, sessionName);
        if (old != null)
        {
            Status("Took " + PlayerNames.Plain(HostLabel(old)) + " off your favourite hosts");
            // Set after Status, because Status clears it.
            _undoFavourite = old;
        }
        else if (added == null) Status($"You can keep up to {Saved.MaxFavourites} favourite hosts");
        else Status("Saved the host of " + Game.StyledName(sessionName) + ": see the Saved tab");
        // Every change is saved at once.
        _saved.Save();
    }

    private void RestoreFavourite(FavouriteHost favourite)
    {
        // Skipped if the host was saved again in the meantime, so no duplicate is made.
        if (_saved.Find(favourite.SteamId) == null)
        {
            _saved.Favourites.Add(favourite);
            _saved.Save();
        }
        Status(PlayerNames.Plain(HostLabel(favourite)) + " is back in your favourite hosts");
    }

    private bool IsWaiting(ulong lobby) => _waiting.Any(w => w.Lobby == lobby);

    private void ToggleWaiting(SessionInfo session)
    {
        // One watch per lobby: a second click on the same session stops it.
        var existing = _waiting.FirstOrDefault(w => w.Lobby == session.Id);
        if (existing != null)
        {
            _waiting.Remove(existing);
            Status("Stopped watching " + session.StyledName);
            return;
        }

        // The cap only blocks new watches; stopping one always works.
        if (_waiting.Count >= MaxWaiting)
        {
            Status($"You're already waiting for {MaxWaiting} sessions (see the Saved tab)");
            return;
        }

        // Since marks the start, so UpdateWaiting ignores lobby answers older than the watch; the
        // row's info is kept for the Saved tab.
        _waiting.Add(new Waiting { Lobby = session.Id, Name = session.Name, Since = Time.unscaledTime, Info = session });
        Status("You'll get a note when there's room in " + session.StyledName);
    }

    /// <summary>
    /// Live info's name if known; otherwise the stored name is styled once and cached in Styled.
    /// </summary>
    private static string WaitingName(Waiting waiting) =>
        waiting.Info != null ? waiting.Info.StyledName : (waiting.Styled ??= Game.StyledName(waiting.Name));

    private static string HostLabel(FavouriteHost favourite)
    {
        // Built once and cached until something clears Label: the Steam name, else "Host of" the
        // session name, else "A host".
        if (favourite.Label == null)
        {
            var session = Game.PlainName(favourite.Session);
            favourite.Label = favourite.Name.Length > 0 ? favourite.Name
                : session.Length > 0 ? "Host of " + session
                : "A host";
        }
        return favourite.Label;
    }

    private void DrawSaved(Rect body)
    {
        var y = body.y;
        GUI.Label(new Rect(body.x, y, body.width, RowHeight),
            "Star a session's host to keep them here. Their bell tells you when they open a session.", _dimStyle);
        y += RowHeight + Gap;
        // Heads the bell column, centred over it.
        GUI.Label(new Rect(body.x + BellX - 20, y, 62, ColumnsHeight), "tell me", _dimCentredStyle);
        y += ColumnsHeight + Gap;

        var listHeight = RowsPerPage * (ListRowHeight + Gap);
        _listRect = new Rect(body.x, y, body.width, listHeight);
        // Headers and text lines count as rows, so they take up places on each page.
        var rows = SavedRows();
        // Pages round up the same way as the session list.
        var pages = Math.Max(1, (rows.Count + RowsPerPage - 1) / RowsPerPage);
        _savedPage = Mathf.Clamp(_savedPage, 0, pages - 1);
        HandleWheel(pages, _savedPage, p => _savedPage = p);

        var rowY = y;
        foreach (var row in rows.Skip(_savedPage * RowsPerPage).Take(RowsPerPage))
        {
            DrawSavedRow(new Rect(body.x, rowY, body.width, ListRowHeight), row);
            rowY += ListRowHeight + Gap;
        }
        y += listHeight;

        // No count here; text shows only while a search is running.
        var text = _search.Searching ? "Looking for your favourite hosts..." : "";
        DrawPager(new Rect(body.x, y, body.width, RowHeight), _search.Searching, text, RefreshSaved, _savedPage, pages, p => _savedPage = p);
    }

    private void RefreshSaved()
    {
        // Both sources are refreshed, since a favourite can be found through either.
        _nextSearch = 0;
        _friends.Refresh();
    }

    private List<SavedRow> SavedRows()
    {
        // The favourites header always comes first, even with no favourites.
        var rows = new List<SavedRow> { new() { Kind = SavedKind.Header, Text = "Favourite hosts" } };
        if (_saved.Favourites.Count == 0)
            rows.Add(new SavedRow { Kind = SavedKind.Text, Text = "None yet. Click the star beside a session to save its host." });
        // Favourites with current info come first, then by label, ignoring case.
        foreach (var favourite in _saved.Favourites.OrderBy(f => f.Info == null ? 1 : 0)
                     .ThenBy(f => HostLabel(f), StringComparer.OrdinalIgnoreCase))
            rows.Add(new SavedRow { Kind = SavedKind.Favourite, Favourite = favourite });

        // The waiting section appears only while something is being watched.
        if (_waiting.Count > 0)
        {
            rows.Add(new SavedRow { Kind = SavedKind.Header, Text = "Waiting for room" });
            foreach (var waiting in _waiting) rows.Add(new SavedRow { Kind = SavedKind.Waiting, Waiting = waiting });
        }

        rows.Add(new SavedRow { Kind = SavedKind.Header, Text = "Recent sessions" });
        var recentCount = 0;
        foreach (var recent in _saved.Recent)
        {
            // The session you're in isn't shown as recent.
            if (recent.LobbyId == _lobby.m_SteamID) continue;
            rows.Add(new SavedRow { Kind = SavedKind.Recent, Recent = recent });
            recentCount++;
        }
        // With no other recent sessions, a line explains when they appear.
        if (recentCount == 0)
            rows.Add(new SavedRow { Kind = SavedKind.Text, Text = "Sessions you've been in show up here once you leave them." });
        return rows;
    }

    private void DrawSavedRow(Rect r, SavedRow row)
    {
        // Each kind draws from the one field SavedRows set for it.
        switch (row.Kind)
        {
            case SavedKind.Header:
                GUI.Label(new Rect(r.x, r.y + 4, r.width, r.height - 4), row.Text, _goldStyle);
                break;
            case SavedKind.Text:
                GUI.Label(new Rect(r.x + StarWidth, r.y, r.width - StarWidth, r.height), row.Text, _dimStyle);
                break;
            case SavedKind.Favourite:
                FavouriteRow(r, row.Favourite);
                break;
            case SavedKind.Waiting:
                WaitingRow(r, row.Waiting);
                break;
            case SavedKind.Recent:
                RecentRow(r, row.Recent);
                break;
        }
    }

    private void FavouriteRow(Rect r, FavouriteHost favourite)
    {
        // The star here can remove the favourite, with Undo offered in the status line.
        Star(new Rect(r.x, r.y, StarWidth, r.height), favourite.SteamId, favourite.Session);
        _canvas.Name(new Rect(r.x + StarWidth, r.y, HostWidth, r.height), PlayerNames.Plain(HostLabel(favourite)), White);

        var info = favourite.Info;
        // "in " marks a session the favourite is in but doesn't own, as when found through a
        // friend.
        var where = info != null
            ? $"{(info.Owner == favourite.SteamId ? "" : "in ")}{info.StyledName}   <alpha=#A6>{info.Members}/{info.Places}<alpha=#FF>"
            : favourite.Known ? "<alpha=#73>no session open<alpha=#FF>" : "<alpha=#73>looking...<alpha=#FF>";
        _canvas.Name(new Rect(r.x + WhereX, r.y, 312, r.height), where, White);

        var bell = new Rect(r.x + BellX, r.y, StarWidth, r.height);
        var old = GUI.color;
        GUI.color = favourite.Bell ? Gold : Faint;
        GUI.DrawTexture(new Rect(bell.x + 2, bell.y + (bell.height - 18) / 2, 16.5f, 18), _bellTexture);
        GUI.color = old;
        // The bell flips and saves at once.
        if (GUI.Button(bell, GUIContent.none, GUIStyle.none))
            _clicks.Add(() =>
            {
                favourite.Bell = !favourite.Bell;
                _saved.Save();
                Status(favourite.Bell ? "You'll get a note when they open a session" : "No more notes about this host");
            });

        // A hop button is drawn only while the favourite's session is known.
        if (info != null) HopButton(SavedButton(r), info);
    }

    private void WaitingRow(Rect r, Waiting waiting)
    {
        _canvas.Name(new Rect(r.x + StarWidth, r.y, NameWidth, r.height), WaitingName(waiting), White);
        var seconds = Time.unscaledTime - waiting.Since;
        // Whole seconds under a minute, then whole minutes: 75 seconds shows "1 min".
        var howLong = seconds < 60 ? $"{(int)seconds} s" : $"{(int)(seconds / 60)} min";
        GUI.Label(new Rect(r.x + WhenX, r.y, 144, r.height), "watching for " + howLong, _smallDimStyle);
        // Counts show once the lobby has answered, or from the info the watch started with.
        if (waiting.Info != null)
            GUI.Label(new Rect(r.x + SavedPlayersX, r.y, SavedPlayersWidth, r.height),
                $"{waiting.Info.Members}/{waiting.Info.Places}", _dimCentredStyle);
        // Stop ends the watch without a status line.
        if (GUI.Button(SavedButton(r), "Stop", _buttonStyle)) _clicks.Add(() => _waiting.Remove(waiting));
    }

    private void RecentRow(Rect r, RecentSession recent)
    {
        // Lobby data no older than the refresh setting.
        var entry = LobbyData.Get(recent.LobbyId, S.RefreshSeconds.Value);
        var info = entry.Info;
        // The live owner is used when known, else the host stored with the visit.
        Star(new Rect(r.x, r.y, StarWidth, r.height), info != null ? info.Owner : recent.HostId, recent.Name);
        var name = info != null ? info.StyledName : (recent.Styled ??= Game.StyledName(recent.Name));
        // Dimmed until live info arrives.
        _canvas.Name(new Rect(r.x + StarWidth, r.y, NameWidth, r.height), name, info != null ? White : Dim);
        GUI.Label(new Rect(r.x + WhenX, r.y, 144, r.height), LeftAgo(recent.SeenUtc), _smallDimStyle);
        // Counts when known, "closed" when the lobby is gone, "..." while waiting.
        var players = info != null ? $"{info.Members}/{info.Places}" : entry.Gone ? "closed" : "...";
        GUI.Label(new Rect(r.x + SavedPlayersX, r.y, SavedPlayersWidth, r.height), players,
            info != null && !info.Full ? _centredStyle : _dimCentredStyle);
        if (info != null) HopButton(SavedButton(r), info);
    }

    /// <summary>
    /// A button the row's full height less one pixel above and below.
    /// </summary>
    private static Rect SavedButton(Rect r) => new(r.xMax - JoinWidth, r.y + 1, JoinWidth, r.height - 2);

    /// <summary>
    /// Examples: 30 seconds gives "left just now", 90 minutes "left 1 h ago", 30 hours "left
    /// yesterday", 50 hours "left 2 days ago".
    /// </summary>
    private static string LeftAgo(DateTime seenUtc)
    {
        var ago = DateTime.UtcNow - seenUtc;
        if (ago.TotalMinutes < 1) return "left just now";
        if (ago.TotalMinutes < 60) return $"left {(int)ago.TotalMinutes} min ago";
        if (ago.TotalHours < 24) return $"left {(int)ago.TotalHours} h ago";
        var days = (int)ago.TotalDays;
        return days == 1 ? "left yesterday" : $"left {days} days ago";
    }

    // ---------------------------------------------------------------------------------- shell

    /// <summary>The session list for the text commands, asking for a fresh search when it's old.</summary>
    internal List<SessionInfo> ShellSessions(out bool looking, out float seconds)
    {
        var now = Time.unscaledTime;
        // Results never fetched or older than the refresh setting ask for a search.
        if (!_search.HasSearched || now - _search.FinishedAt > S.RefreshSeconds.Value)
        {
            // Marks the list as wanted for 10 seconds, so Update keeps searching with the window
            // shut.
            _listWantedUntil = now + 10f;
            // Not while one is already running, to keep its schedule.
            if (!_search.Searching) _nextSearch = 0;
        }
        // Reports looking while a search runs, or while the list was just asked for and the
        // results are still old.
        looking = _search.Searching || now < _listWantedUntil && now - _search.FinishedAt > S.RefreshSeconds.Value;
        seconds = now - _search.FinishedAt;
        // The same order as the panel's default sort, with none of its filters.
        return _search.Results.OrderBy(s => s.Full).ThenBy(s => s.Band).ThenByDescending(s => s.Members).ToList();
    }

    internal List<FriendSession> ShellFriendSessions(out bool looking)
    {
        var now = Time.unscaledTime;
        // Refreshes only when under 20 of the 30 wanted seconds remain: asked at 0 and again at 5
        // does nothing, at 11 refreshes. So friends are refreshed at most about every 10 seconds.
        if (now > _friendsWantedUntil - 20f)
        {
            _friendsWantedUntil = now + 30f;
            _friends.Refresh();
        }
        var sessions = _friends.Sessions(_here, S.RefreshSeconds.Value);
        // Results more than 10 seconds old also count as still looking.
        looking = !_friends.HasScanned || _friends.Waiting || now - _friends.ScannedAt > 10f;
        return sessions;
    }

    /// <summary>Every session the window knows a name for, bar the one you're in.</summary>
    internal Dictionary<ulong, string> ShellKnownSessions()
    {
        // Later sources overwrite earlier ones for the same lobby.
        var known = new Dictionary<ulong, string>();
        foreach (var session in _search.Results) known[session.Id] = session.PlainName;
        foreach (var session in _friends.Sessions(_here, S.RefreshSeconds.Value)) known[session.Lobby] = session.Info.PlainName;
        foreach (var favourite in _saved.Favourites)
            if (favourite.Info != null) known[favourite.Info.Id] = favourite.Info.PlainName;
        // Recent names fill only gaps, since live names are fresher.
        foreach (var recent in _saved.Recent)
            if (!known.ContainsKey(recent.LobbyId)) known[recent.LobbyId] = Game.PlainName(recent.Name);
        // The session you're in is left out.
        known.Remove(_lobby.m_SteamID);
        return known;
    }

    internal string ShellHop(ulong lobby, string name)
    {
        // Checked in order: in a world, no ask pending, not already joining, not the current
        // session.
        if (!Game.InWorld) return "! Join a session first.";
        if (Hopper.Stage == HopStage.Asking)
            return "! You're waiting for a host to let you in. Cancel that in the Room Hop window first.";
        if (Hopper.Stage == HopStage.Joining) return "! You're already hopping.";
        if (lobby == _lobby.m_SteamID) return "! You're already in that session.";

        _status = null;
        // A new target gets the host warning again.
        _hostWarnedFor = 0;
        Hopper.Check(lobby, name ?? "");
        // If Hopper refused, its reason arrived through Said; the on-screen notice is ended
        // because the reason goes back in the text reply.
        if (Hopper.Stage != HopStage.Checking)
        {
            _noticeUntil = 0;
            return "! " + PlainStatus("Couldn't look at that session");
        }

        StopTyping();
        // Opened so the confirmation can be seen and answered.
        _open = true;
        var plain = Game.PlainName(name ?? "");
        return "Looking at " + (plain.Length > 0 ? plain : "that session")
            + ". The Room Hop window asks before you hop: hop yes goes, hop no stays.";
    }

    internal string ShellAnswer(bool yes)
    {
        // Still checking isn't confirming, so this has its own reply.
        if (Hopper.Stage == HopStage.Checking) return "~ Still looking at that session. Try again in a moment.";
        var target = Hopper.Target;
        // Without a confirmation pending there's nothing to answer.
        if (Hopper.Stage != HopStage.Confirming || target == null)
            return "! Nothing to answer. hop <session> first (rooms lists them).";

        var name = target.PlainName.Length > 0 ? target.PlainName : "that session";
        if (!yes)
        {
            // No stops the hop.
            Hopper.Cancel();
            return "Staying here.";
        }

        var others = _here != null ? Math.Max(0, _here.Members - 1) : 0;
        var now = Time.unscaledTime;
        // A host with others present gets the warning first, so a second yes on the same target
        // within HostWarningSeconds goes ahead. A different target, or a later yes, warns again.
        if (_host && others > 0 && (_hostWarnedFor != target.Id || now - _hostWarnedAt >= HostWarningSeconds))
        {
            _hostWarnedFor = target.Id;
            _hostWarnedAt = now;
            return "! You're the host: leaving ends your session for the " + Count(others, "other")
                + " here. hop yes again to go anyway.";
        }

        // Cleared after going ahead, so the next hop warns again.
        _hostWarnedFor = 0;
        StopTyping();
        Hopper.Confirm();
        // Back at None after Confirm means the hop failed; the status gives the reason.
        if (Hopper.Stage == HopStage.None) return "! " + PlainStatus("Couldn't hop there");
        return target.Ask
            ? "Asked the host of " + name + " to let you in. You can keep playing while you wait."
            : "Hopping to " + name + ".";
    }

    internal string ShellBack()
    {
        if (!Game.InWorld) return "! Join a session first.";
        // The first recent entry that isn't the session you're in.
        var last = _saved.Recent.FirstOrDefault(r => r.LobbyId != _lobby.m_SteamID);
        if (last != null) return ShellHop(last.LobbyId, last.Name);
        return "~ No session to go back to yet. The ones you leave are kept (see the Saved tab).";
    }

    /// <summary>The notes shown right now, newest first: who, and which session.</summary>
    internal List<(string, string)> ShellNotes() =>
        _notes.Shown.AsEnumerable().Reverse()
            .Select(n => (PlayerNames.WithoutTags(n.WhoName ?? "").Trim(), Game.PlainName(n.SessionName ?? "")))
            .ToList();

    internal string ShellFollow(string typed)
    {
        if (!Game.InWorld) return "! Join a session first.";
        // Shown reversed, so notes[0] is the last entry of Shown.
        var notes = _notes.Shown.AsEnumerable().Reverse().ToList();
        if (notes.Count == 0) return "~ Nobody to follow right now. A note shows up when someone you were with hops.";

        // With nothing typed, the first note in this reversed order is followed.
        var note = notes[0];
        if (!string.IsNullOrWhiteSpace(typed))
        {
            // Typed text matches anywhere in the player's name without tags, or in the plain
            // session name, ignoring case.
            note = notes.FirstOrDefault(n =>
                PlayerNames.WithoutTags(n.WhoName ?? "").IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0
                || Game.PlainName(n.SessionName ?? "").IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0);
            if (note == null) return "! No note about " + typed + " right now.";
        }

        // A full session can't be followed.
        if (note.Full) return "! That session is full right now.";
        var answer = ShellHop(note.Lobby, note.SessionName);
        // The note is removed only if the check started, so a refused hop leaves it.
        if (Hopper.Stage == HopStage.Checking) _notes.Remove(note);
        return answer;
    }

    /// <summary>
    /// True only after a search has failed and no new one is running.
    /// </summary>
    internal bool ShellSearchFailed => _search.Failed && !_search.Searching;

    internal ulong ShellHere => _lobby.m_SteamID;

    private string PlainStatus(string fallback)
    {
        // The current status line if still showing, with tags stripped; otherwise the fallback.
        var text = _status != null && Time.unscaledTime < _statusUntil ? PlayerNames.WithoutTags(_status).Trim() : fallback;
        // Adds a full stop unless the text already ends in one, "!" or "?".
        return text.EndsWith(".") || text.EndsWith("!") || text.EndsWith("?") ? text : text + ".";
    }

    /// <summary>
    /// One watched full session; Lobby matches SessionInfo.Id.
    /// </summary>
    private sealed class Waiting
    {
        public ulong Lobby;
        public string Name;
        /// <summary>
        /// Cached styled name, used while no live info is known.
        /// </summary>
        public string Styled;
        /// <summary>
        /// Unscaled time when the watch began; UpdateWaiting compares lobby answers against it.
        /// </summary>
        public float Since;
        /// <summary>
        /// The latest info seen, starting with the row the watch began from.
        /// </summary>
        public SessionInfo Info;
    }

    /// <summary>
    /// A row of the Saved tab; only the fields for its Kind are set.
    /// </summary>
    private struct SavedRow
    {
        public SavedKind Kind;
        public string Text;
        public FavouriteHost Favourite;
        public Waiting Waiting;
        public RecentSession Recent;
    }
}
