// Stand-in for the game's managers that the mod calls or patches: Steam, joining, requests, input.

using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class SteamManager : MonoSingleton<SteamManager>
{
    public static bool Initialized { get; private set; }

    private void Awake() { Initialized = SteamAPI.Init(); }

    private void Update() { if (Initialized) SteamAPI.RunCallbacks(); }
}

public sealed class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
    private const float JoinSeconds = 0.5f;
    private const int WorldScene = 2;
    private static ulong _nextHosted = 109775244000000001;

    public string LobbyCode = "";
    public bool IsConnecting;
    private ulong _joining;
    private float _joinAt;

    /// <summary>Joins the lobby with that code a moment later, as the game's join button does.</summary>
    public void JoinByCode(string code, bool fromWorld)
    {
        if (!ulong.TryParse(code, out _joining) || _joining == 0) { GameLog.Say("That isn't a lobby code."); return; }
        IsConnecting = true;
        _joinAt = Time.unscaledTime + JoinSeconds;
        GameLog.Say("Joining lobby " + code + "...");
    }

    /// <summary>Opens a public lobby of your own and goes into it.</summary>
    public void Host(string name)
    {
        var lobby = SteamNetwork.AddLobby(_nextHosted++, SteamNetwork.Me, 8, ELobbyDistanceFilter.k_ELobbyDistanceFilterClose);
        lobby.Data["Name"] = name;
        lobby.Data["public"] = "t";
        lobby.Data["version"] = ConstData.Version;
        lobby.Data["Started"] = "False";
        lobby.Data["owner"] = SteamNetwork.Me.ToString();
        Enter(lobby);
    }

    private void Update()
    {
        if (!IsConnecting || Time.unscaledTime < _joinAt) return;
        IsConnecting = false;
        var lobby = SteamNetwork.Find(_joining);
        if (lobby == null) GameLog.Say("Couldn't join: that lobby doesn't exist.");
        else if (lobby.Members.Count >= lobby.Limit && !lobby.Members.Contains(SteamNetwork.Me)) GameLog.Say("Couldn't join: that lobby is full.");
        else Enter(lobby);
    }

    private void Enter(Lobby lobby)
    {
        SteamNetwork.Join(lobby.Id, SteamNetwork.Me);
        LobbyCode = lobby.Id.ToString();
        TextChannelManager.I.isHost = lobby.Owner == SteamNetwork.Me;
        // The player panel lists everyone in the lobby, each with a name label.
        var panel = PlayerPanelController.I;
        foreach (var player in panel.PlayerControllers) Destroy(player.gameObject);
        panel.PlayerSteamIDs.Clear();
        panel.PlayerControllers.Clear();
        foreach (var member in lobby.Members)
        {
            var label = new GameObject("Player " + member).AddComponent<TextMeshProUGUI>();
            label.text = SteamFriends.GetFriendPersonaName(new CSteamID(member));
            var player = label.gameObject.AddComponent<PlayerController>();
            player.PlayerNameText = label;
            panel.PlayerSteamIDs.Add(member.ToString());
            panel.PlayerControllers.Add(player);
        }
        SceneManager.LoadScene(WorldScene);
        GameLog.Say("You're in " + SteamMatchmaking.GetLobbyData(new CSteamID(lobby.Id), "Name") + " (" + lobby.Id + ").");
    }
}

public sealed class LobbyRequestManager : MonoSingleton<LobbyRequestManager>
{
    private const float RequestSeconds = 60f;

    /// <summary>The host asked to let you in, 0 when no request is out.</summary>
    public ulong AskedHost { get; private set; }
    private float _askedAt;

    public void RequestToJoin(string code)
    {
        var lobby = new CSteamID(ulong.TryParse(code, out var id) ? id : 0);
        AskedHost = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
        _askedAt = Time.unscaledTime;
        var note = System.Text.Encoding.UTF8.GetBytes("REQUEST " + SteamUser.GetSteamID() + " " + code);
        SteamNetworking.SendP2PPacket(new CSteamID(AskedHost), note, (uint)note.Length, EP2PSend.k_EP2PSendReliable, 0);
        MonoSingleton<LoadingScreenManager>.I.SetRequestWaitingPanel(true);
    }

    public void CancelJoinRequest()
    {
        if (AskedHost != 0) GameLog.Say("Join request closed.");
        AskedHost = 0;
    }

    /// <summary>The game gives up on a request nobody answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (AskedHost != 0 && Time.unscaledTime > _askedAt + RequestSeconds) CancelJoinRequest();
    }
}

public sealed class SteamLobbyManager : MonoSingleton<SteamLobbyManager>
{
    private bool _isCheckOneLobby;
    public string CheckLobbyString = "";
    private Callback<LobbyDataUpdate_t> _lobbyDataUpdated;

    private void Awake() { _lobbyDataUpdated = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated); }

    /// <summary>The game's own look at one lobby, e.g. before joining by a pasted code.</summary>
    public void CheckOneLobby(string code)
    {
        _isCheckOneLobby = true;
        CheckLobbyString = code;
        GameLog.Say("Checking lobby " + code + "...");
        if (!ulong.TryParse(code, out var id) || !SteamMatchmaking.RequestLobbyData(new CSteamID(id)))
        {
            _isCheckOneLobby = false;
            GameLog.Say("That isn't a lobby code.");
        }
    }

    // Any answer ends the check: the game takes it as the one it asked about.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLobbyDataUpdated(LobbyDataUpdate_t lobbyDataUpdate)
    {
        if (!_isCheckOneLobby) return;
        _isCheckOneLobby = false;
        GameLog.Say("Lobby check ended by the answer about " + lobbyDataUpdate.m_ulSteamIDLobby + ": "
                 + (lobbyDataUpdate.m_bSuccess != 0 ? "open." : "closed."));
    }
}

public sealed class TaskManager : MonoSingleton<TaskManager>
{
    /// <summary>The game's chat box is open.</summary>
    public bool IsWriting { get; set; }

    /// <summary>The game holds its inputs while its own menus are up; none are here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCancelInputs() { return false; }
}

public sealed class InputManager : MonoSingleton<InputManager>
{
    public bool EnterKeyDown { get; private set; }
    public bool EnterKeyUp { get; private set; }
    public bool IsMouseButton0Down { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        EnterKeyDown = Input.GetKeyDown(KeyCode.Return);
        EnterKeyUp = Input.GetKeyUp(KeyCode.Return);
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
    }

    // The game's reaction, after every Update: Enter opens or closes its chat, a left click acts.
    private void LateUpdate()
    {
        var tasks = MonoSingleton<TaskManager>.I;
        if (tasks == null || tasks.IsCancelInputs()) return;
        if (EnterKeyDown)
        {
            tasks.IsWriting = !tasks.IsWriting;
            GameLog.Say(tasks.IsWriting ? "Chat opened." : "Chat closed.");
        }
        if (IsMouseButton0Down) GameLog.Say("Left click at " + Input.mousePosition + ".");
    }
}
