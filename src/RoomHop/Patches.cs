using System;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using PurrNet;

namespace RoomHop
{
    // While the window holds the keys, Enter never reaches the game, and
    // while the mouse is over it, neither does a left click.
    //
    // The setters are reached by name.
    [HarmonyPatch(typeof(InputManager), "Update")]
    internal static class InputPatch
    {
        /// <summary>
        /// As a postfix this runs after the game's Update has set the flags for the frame. Clearing
        /// them here hides that frame's press from the game.
        /// </summary>
        static void Postfix(InputManager __instance)
        {
            if (HopWindow.HoldsKeys)
            {
                SetEnterKeyDown(__instance, false);
                SetEnterKeyUp(__instance, false);
            }

            if (HopWindow.IsMouseOver)
                SetMouse0Down(__instance, false);
        }

        private static Action<InputManager, bool> Setter(string property)
        {
            // The property names have to match the game's. AccessTools gives null for a missing
            // setter, and then CreateDelegate throws when this class is first used.
            var set = AccessTools.PropertySetter(typeof(InputManager), property);
            // A typed delegate lets the setter be called each frame without reflection.
            return (Action<InputManager, bool>)Delegate.CreateDelegate(typeof(Action<InputManager, bool>), set);
        }

        private static readonly Action<InputManager, bool> SetEnterKeyDown = Setter("EnterKeyDown");
        private static readonly Action<InputManager, bool> SetEnterKeyUp = Setter("EnterKeyUp");
        private static readonly Action<InputManager, bool> SetMouse0Down = Setter("IsMouseButton0Down");
    }

    // While the window holds the keys, the game takes its inputs as cancelled.
    [HarmonyPatch(typeof(TaskManager), "IsCancelInputs")]
    internal static class CancelInputsPatch
    {
        static void Postfix(ref bool __result)
        {
            if (HopWindow.HoldsKeys) __result = true;
        }
    }

    [HarmonyPatch(typeof(LobbyRequestManager), "Update")]
    internal static class RequestAnswerPatch
    {
        static void Prefix()
        {
            // An error is logged rather than thrown, so the game's own Update still runs.
            try { Hopper.ReadAnswer(); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    // While the game checks one lobby, an answer about another lobby is left
    // to the game only if this mod had no part in asking for it: not a lookup
    // of its own, not a lobby a hop waits on, and not a search just sent.
    [HarmonyPatch(typeof(SteamLobbyManager), "OnLobbyDataUpdated")]
    internal static class InviteCheckPatch
    {
        /// <summary>
        /// Four underscores are Harmony's three for a private field plus the field's own leading
        /// underscore. Returning false skips the game's handler.
        /// </summary>
        static bool Prefix(LobbyDataUpdate_t lobbyDataUpdate, bool ____isCheckOneLobby, string ___CheckLobbyString)
        {
            try
            {
                var lobby = lobbyDataUpdate.m_ulSteamIDLobby;
                // The game keeps its usual handling when it isn't checking one lobby, when its
                // lobby string isn't a number, and for the very lobby it is checking.
                if (!____isCheckOneLobby || !ulong.TryParse(___CheckLobbyString, out var wanted) || lobby == wanted)
                    return true;
                return !LobbyData.IsOurs(lobby) && !Hopper.IsWaitingFor(lobby) && !SessionSearch.JustAsked;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
            // After an error the answer goes to the game as usual.
            return true;
        }
    }
}
