/*
 * Harmony patches that connect game lifecycle events to the Lanmevel button, the auto-requeue
 * logic and the controller. Main menu Awake injects the button, starts Steam relay ping warmup and
 * notifies auto-requeue; menu destruction cancels the countdown and the session. The network,
 * course and driving-range patches forward client stop, disconnect reasons, course start and end,
 * and range entry to LanmevelAutoRequeue. Bool-returning prefixes let that class skip the game's
 * original method by returning false, and they return true on exception so the original still
 * runs. Every patch catches and logs its own exceptions.
 */
using System;
using Mirror;
using Steamworks;
using UnityEngine;

namespace Lanmevel
{
    [HarmonyLib.HarmonyPatch(typeof(MainMenu))]
    internal static class MainMenuPatches
    {
        /// <summary>
        /// Static, so the warmup is attempted at most once per process after Steam is found valid,
        /// even across repeated main menu loads.
        /// </summary>
        private static bool _steamRelayWarmedUp;

        [HarmonyLib.HarmonyPatch("Awake")]
        [HarmonyLib.HarmonyPostfix]
        private static void AwakePostfix(MainMenu __instance)
        {
            try
            {
                // The Enabled setting is checked on each menu Awake; when it is off, no button,
                // warmup or requeue work happens.
                if (__instance == null || !Plugin.Enabled.Value)
                {
                    return;
                }

                MainMenuLanmevelUI.Inject(__instance);
                WarmUpSteamRelayPingData();
                LanmevelAutoRequeue.OnMainMenuLoaded(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in MainMenu.Awake postfix: " + ex);
            }
        }

        /// <summary>
        /// A prefix, so the countdown and session are cancelled before the menu's own teardown
        /// runs.
        /// </summary>
        [HarmonyLib.HarmonyPatch("OnDestroy")]
        [HarmonyLib.HarmonyPrefix]
        private static void OnDestroyPrefix(MainMenu __instance)
        {
            try
            {
                LanmevelAutoRequeue.CancelActiveCountdown("MainMenu destroyed");
                LanmevelController.CancelActiveSession("MainMenu destroyed");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in MainMenu.OnDestroy prefix: " + ex);
            }
        }

        /// <summary>
        /// Starts Steam relay network access only when no local ping location is known yet. If
        /// SteamClient.IsValid is false or throws, the flag stays false, so the next main menu load
        /// tries again.
        /// </summary>
        private static void WarmUpSteamRelayPingData()
        {
            if (_steamRelayWarmedUp)
            {
                return;
            }

            try
            {
                if (SteamClient.IsValid)
                {
                    // Set before the ping check, so a valid client with an existing ping location
                    // also counts as warmed up.
                    _steamRelayWarmedUp = true;
                    if (!SteamNetworkingUtils.LocalPingLocation.HasValue)
                    {
                        SteamNetworkingUtils.InitRelayNetworkAccess();
                        Plugin.LogDebug("Initiated Steam SDR relay ping warmup on main menu load.");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogDebug("Steam SDR relay warmup skipped: " + ex.Message);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(BNetworkManager))]
    internal static class NetworkManagerPatches
    {
        [HarmonyLib.HarmonyPatch("OnStopClient")]
        [HarmonyLib.HarmonyPrefix]
        private static void OnStopClientPrefix()
        {
            try
            {
                // A lobby is recorded as recently left only when the client leaves it outside a
                // Lanmevel run, not from the main menu, and the lobby is still valid.
                if (!LanmevelController.IsRunning &&
                    !SingletonBehaviour<MainMenu>.HasInstance &&
                    BEosLobbyManager.CurrentLobby != null &&
                    BEosLobbyManager.CurrentLobby.IsValid())
                {
                    LanmevelController.RecordRecentlyLeftLobby(BEosLobbyManager.CurrentLobby.Id);
                }

                LanmevelAutoRequeue.OnClientStopped();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in BNetworkManager.OnStopClient prefix: " + ex);
            }
        }

        /// <summary>
        /// Targets the overload that takes a DisconnectReason.
        /// </summary>
        [HarmonyLib.HarmonyPatch("DisplayDisconnectReasonMessage", new Type[] { typeof(DisconnectReason) })]
        [HarmonyLib.HarmonyPrefix]
        private static bool DisplayDisconnectReasonMessagePrefix(DisconnectReason reason)
        {
            try
            {
                // Returning false skips the game's own disconnect message, letting auto-requeue
                // handle that reason instead.
                return LanmevelAutoRequeue.OnDisconnectReason(reason);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in BNetworkManager.DisplayDisconnectReasonMessage prefix: " + ex);
                return true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CourseManager))]
    internal static class CourseManagerPatches
    {
        [HarmonyLib.HarmonyPatch("OnStartClient")]
        [HarmonyLib.HarmonyPostfix]
        private static void OnStartClientPostfix()
        {
            try
            {
                LanmevelAutoRequeue.OnCourseStartClient();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in CourseManager.OnStartClient postfix: " + ex);
            }
        }

        [HarmonyLib.HarmonyPatch("UserCode_RpcInformEndingCourse")]
        [HarmonyLib.HarmonyPrefix]
        private static bool UserCodeRpcInformEndingCoursePrefix()
        {
            try
            {
                // The result decides whether the game's ending-course handler runs; false skips
                // it.
                return LanmevelAutoRequeue.OnCourseEndingRpc();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in CourseManager.UserCode_RpcInformEndingCourse prefix: " + ex);
                return true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(DrivingRangeManager))]
    internal static class DrivingRangeManagerPatches
    {
        [HarmonyLib.HarmonyPatch("Awake")]
        [HarmonyLib.HarmonyPostfix]
        private static void AwakePostfix()
        {
            try
            {
                LanmevelAutoRequeue.OnDrivingRangeEntered();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in DrivingRangeManager.Awake postfix: " + ex);
            }
        }
    }
}
