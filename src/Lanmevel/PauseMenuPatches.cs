/*
 * Harmony patches on PauseMenu that forward to PauseMenuLanmevelUI at three points: injection
 * before Awake, a visibility update after the invite button state is set, and a layout update
 * after the menu's dimensions change. Each patch catches and logs its own exceptions, so the
 * game's method still runs.
 */
using System;

namespace Lanmevel
{
    [HarmonyLib.HarmonyPatch(typeof(PauseMenu))]
    internal static class PauseMenuPatches
    {
        /// <summary>
        /// A prefix, so injection happens before PauseMenu's own Awake code runs.
        /// </summary>
        [HarmonyLib.HarmonyPatch("Awake")]
        [HarmonyLib.HarmonyPrefix]
        private static void AwakePrefix(PauseMenu __instance)
        {
            try
            {
                PauseMenuLanmevelUI.InjectBeforeAwake(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in PauseMenu.Awake prefix: " + ex);
            }
        }

        /// <summary>
        /// Postfix, so Lanmevel visibility is set after the game has decided the invite button
        /// state.
        /// </summary>
        [HarmonyLib.HarmonyPatch("UpdateInviteButtonEnabled")]
        [HarmonyLib.HarmonyPostfix]
        private static void UpdateInviteButtonEnabledPostfix(PauseMenu __instance)
        {
            try
            {
                PauseMenuLanmevelUI.UpdateVisibility(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in PauseMenu.UpdateInviteButtonEnabled postfix: " + ex);
            }
        }

        /// <summary>
        /// Runs after each dimension change so the Lanmevel element can respond to the new menu
        /// size.
        /// </summary>
        [HarmonyLib.HarmonyPatch("OnRectTransformDimensionsChange")]
        [HarmonyLib.HarmonyPostfix]
        private static void OnRectTransformDimensionsChangePostfix()
        {
            try
            {
                PauseMenuLanmevelUI.OnDimensionsChanged();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in PauseMenu.OnRectTransformDimensionsChange postfix: " + ex);
            }
        }
    }
}
