// Stand-in for the game's own assembly: its singletons, constants and small data classes.

using TMPro;
using UnityEngine;

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _i;

    /// <summary>The one on the scene, or null (a destroyed one reads as null, as in Unity).</summary>
    public static T I => _i != null ? _i : (_i = FindAnyObjectByType<T>());
}

public abstract class NetworkSingleton<T> : PurrNet.NetworkBehaviour where T : NetworkSingleton<T>
{
    private static T _i;

    public static T I => _i != null ? _i : (_i = FindAnyObjectByType<T>());
}

namespace PurrNet
{
    public abstract class NetworkBehaviour : MonoBehaviour { }
}

public static class ConstData
{
    public static string Version = "v1.2.0";
}

public enum RejectReason { Full, Banned, Closed }

public sealed class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public bool isHost;
}

/// <summary>The players of the session, Steam ids as text, parallel to their controllers.</summary>
public sealed class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public System.Collections.Generic.List<string> PlayerSteamIDs = new System.Collections.Generic.List<string>();
    public System.Collections.Generic.List<PlayerController> PlayerControllers = new System.Collections.Generic.List<PlayerController>();
}

public sealed class PlayerController : MonoBehaviour
{
    public TMP_Text PlayerNameText;
}

public sealed class LoadingScreenManager : MonoSingleton<LoadingScreenManager>
{
    private bool _waiting;

    public void SetRequestWaitingPanel(bool show)
    {
        if (show != _waiting) GameLog.Say(show ? "Waiting for the host to answer..." : "Waiting panel closed.");
        _waiting = show;
    }
}

public sealed class BadWordFilterManager : MonoSingleton<BadWordFilterManager>
{
    public static readonly string[] Words = { "darn", "heck" };

    /// <summary>Each listed word masked with stars, whatever its case.</summary>
    public string FilterString(string text)
    {
        foreach (var word in Words)
            text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(word),
                new string('*', word.Length), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return text;
    }
}

/// <summary>The game's own lines, marked as the game's.</summary>
internal static class GameLog
{
    public static void Say(string line) { System.Console.WriteLine("[Game] " + line); }
}
