/*
 * Shows a message for three seconds of unscaled time through OnGUI, and runs after
 * StatsManager.LoadGame to put one Hachimi boombox into the loaded save's purchases when the grant
 * option is on and this client is master or alone. The option is then switched off, even when the
 * save already held one, so the grant applies to one load.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace WELVOTO.HachimiMusic.REPO
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> GrantOneInSave;
        internal static ConfigEntry<KeyCode> KeySpawnTest;

        private static string toastText;
        private static float toastUntil;

        internal static void ShowToast(string message)
        {
            toastText = message;
            toastUntil = Time.unscaledTime + 3f;
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(toastText) || Time.unscaledTime > toastUntil) return;
            GUI.Label(new Rect(20, Screen.height - 40, 400, 30), toastText);
        }

        private static partial class Patches
        {
            [HarmonyPatch(typeof(StatsManager), "LoadGame", typeof(string), typeof(List<string>))]
            [HarmonyPostfix]
            private static void OnLoadGame(StatsManager __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !GrantOneInSave.Value) return;

                string itemName = "Item Hachimi Boombox";
                // Grants only when the save has no count or one at or below zero; the total is
                // raised to at least 1 but never lowered.
                if (!__instance.itemsPurchased.TryGetValue(itemName, out int current) || current <= 0)
                {
                    __instance.itemsPurchased[itemName] = 1;
                    __instance.itemsPurchasedTotal[itemName] = Mathf.Max(
                        __instance.itemsPurchasedTotal.GetValueOrDefault(itemName, 0), 1);
                    Log.LogInfo("Granted 1 '" + itemName + "' into the loaded save's truck.");
                }
                GrantOneInSave.Value = false;
            }
        }
    }
}
