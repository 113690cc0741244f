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
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "welvoto.hachimimusic.repo";
        public const string PluginName = "HachimiMusic / 基米音乐汇";
        public const string PluginVersion = "1.0.0";

        // reflection: PlayerController.InputDisableTimer must be zero before hotkeys work.
        private static readonly FieldInfo InputDisableTimerField =
            AccessTools.Field(typeof(PlayerController), "InputDisableTimer");

        // reflection: the PhysGrabber fields used to find the held or looked-at object.
        private static readonly FieldInfo GrabbedObjectField =
            AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");

        private static readonly FieldInfo LookingAtObjectField =
            AccessTools.Field(typeof(PhysGrabber), "currentlyLookingAtPhysGrabObject");

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<KeyCode> KeyRandomTrack;
        internal static ConfigEntry<KeyCode> KeyPrevTrack;
        internal static ConfigEntry<KeyCode> KeyNextTrack;
        internal static ConfigEntry<KeyCode> KeyVolumeDown;
        internal static ConfigEntry<KeyCode> KeyVolumeUp;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<int> ShopPrice;
        internal static ConfigEntry<int> ShopMaxAmount;
        internal static ConfigEntry<int> ShopMaxAmountInShop;
        internal static ConfigEntry<bool> GrantOneInSave;
        internal static ConfigEntry<KeyCode> KeySpawnTest;

        private static string toastText;
        private static float toastUntil;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            KeyRandomTrack = Config.Bind("Controls", "RandomTrackKey", KeyCode.R, "Key to switch to a random track.");
            KeyPrevTrack = Config.Bind("Controls", "PreviousTrackKey", KeyCode.PageUp, "Key to switch to the previous track in the playlist.");
            KeyNextTrack = Config.Bind("Controls", "NextTrackKey", KeyCode.PageDown, "Key to switch to the next track in the playlist.");
            KeyVolumeDown = Config.Bind("Controls", "VolumeDownKey", KeyCode.Minus, "Key to decrease boombox volume.");
            KeyVolumeUp = Config.Bind("Controls", "VolumeUpKey", KeyCode.Equals, "Key to increase boombox volume.");

            Volume = Config.Bind("Audio", "Volume", 0.85f, new ConfigDescription("Boombox playback volume (0.0 to 2.0).", new AcceptableValueRange<float>(0f, 2f)));

            ShopPrice = Config.Bind("Shop", "Price", 1000, "Price of the Hachimi Boombox in the shop.");
            ShopMaxAmount = Config.Bind("Shop", "MaxAmount", 3, "Maximum total Hachimi Boomboxes.");
            ShopMaxAmountInShop = Config.Bind("Shop", "MaxAmountInShop", 1, "Maximum Hachimi Boomboxes in the shop at once.");

            GrantOneInSave = Config.Bind("Testing", "GrantOneInSave", false, "If true, grants 1 Hachimi Boombox into your loaded save's truck once, then sets itself to false.");
            KeySpawnTest = Config.Bind("Testing", "SpawnTestKey", KeyCode.F9, "Host-only key to spawn a Hachimi Boombox in front of you for testing.");

            string pluginDir = Path.GetDirectoryName(Info.Location);
            TrackLibrary.Initialize(this, pluginDir);

            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(SecretShopPatch));

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void Update()
        {
            BoomboxHud.UpdateHud();

            // hotkeys are ignored while player input is disabled
            if (PlayerController.instance != null && InputDisableTimerField != null)
            {
                float timer = (float)InputDisableTimerField.GetValue(PlayerController.instance);
                if (timer > 0f) return;
            }

            if (Input.GetKeyDown(KeyRandomTrack.Value))
            {
                FindTargetBoombox()?.RequestRandomTrack();
            }
            else if (Input.GetKeyDown(KeyPrevTrack.Value))
            {
                FindTargetBoombox()?.RequestNextTrack(-1);
            }
            else if (Input.GetKeyDown(KeyNextTrack.Value))
            {
                FindTargetBoombox()?.RequestNextTrack(1);
            }
            else if (Input.GetKeyDown(KeyVolumeDown.Value))
            {
                FindTargetBoombox()?.RequestAdjustVolume(-0.1f);
            }
            else if (Input.GetKeyDown(KeyVolumeUp.Value))
            {
                FindTargetBoombox()?.RequestAdjustVolume(0.1f);
            }
            else if (Input.GetKeyDown(KeySpawnTest.Value) && SemiFunc.IsMasterClientOrSingleplayer())
            {
                var item = BoomboxPrefabBuilder.RegisteredItem;
                var cam = Camera.main;
                if (item != null && cam != null)
                {
                    Vector3 spawnPos = cam.transform.position + cam.transform.forward * 1.2f;
                    Items.SpawnItem(item, spawnPos, Quaternion.identity);
                    ShowToast("已在前方生成一个 Hachimi Boombox");
                }
            }
        }

        private static HachimiBoombox FindTargetBoombox()
        {
            // 1. Currently held or looked at by local player
            if (PhysGrabber.instance != null)
            {
                if (GrabbedObjectField?.GetValue(PhysGrabber.instance) is PhysGrabObject held && held != null)
                {
                    var hb = held.GetComponent<HachimiBoombox>();
                    if (hb != null) return hb;
                }
                if (LookingAtObjectField?.GetValue(PhysGrabber.instance) is PhysGrabObject looking && looking != null)
                {
                    var hb = looking.GetComponent<HachimiBoombox>();
                    if (hb != null) return hb;
                }
            }
            // 2. Another boombox owned by local player in inventory (one playing)
            foreach (var hb in HachimiBoombox.ActiveBoomboxes)
            {
                if (hb != null && hb.IsLocalOwnedInInventory() && hb.IsPlaying)
                    return hb;
            }
            // 3. Any boombox owned by local player
            foreach (var hb in HachimiBoombox.ActiveBoomboxes)
            {
                if (hb != null && hb.IsLocalOwnedInInventory())
                    return hb;
            }
            return null;
        }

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

        // ----------------------------------------------- load-time patches

        private static class Patches
        {
            /// <summary>
            /// Registers the Hachimi Boombox with REPOLib after the game loads its items.
            /// </summary>
            [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
            [HarmonyPostfix]
            private static void AfterLoadItems()
            {
                BoomboxPrefabBuilder.TryRegister();
            }

            [HarmonyPatch(typeof(StatsManager), "LoadGame", typeof(string), typeof(List<string>))]
            [HarmonyPostfix]
            private static void OnLoadGame(StatsManager __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !GrantOneInSave.Value) return;

                string itemName = "Item Hachimi Boombox";
                if (!__instance.itemsPurchased.TryGetValue(itemName, out int current) || current <= 0)
                {
                    __instance.itemsPurchased[itemName] = 1;
                    __instance.itemsPurchasedTotal[itemName] = Mathf.Max(
                        __instance.itemsPurchasedTotal.GetValueOrDefault(itemName, 0), 1);
                    Log.LogInfo("Granted 1 '" + itemName + "' into the loaded save's truck.");
                }
                GrantOneInSave.Value = false;
            }

            [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
            [HarmonyPostfix]
            private static void OnLevelChanged()
            {
                TrackLibrary.ReshuffleForRun();
            }
        }

        // ----------------------------------------------- secret shop guaranteed placement

        private static class SecretShopPatch
        {
            private static readonly MethodInfo SpawnShopItemMethod =
                AccessTools.Method(typeof(PunManager), "SpawnShopItem");

            [HarmonyTargetMethod]
            static MethodBase TargetMethod()
            {
                // PunManager.ShopPopulateItemVolumes, matched by name and its single parameter
                MethodInfo[] methods = typeof(PunManager).GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var m in methods)
                {
                    if (m.Name != "ShopPopulateItemVolumes") continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 1)
                        return m;
                }
                return null;
            }

            [HarmonyPrefix]
            private static void Prefix(PunManager __instance, object _spawns)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (BoomboxPrefabBuilder.RegisteredItem == null) return;
                if (ShopManager.instance == null) return;

                if (!ShopManager.instance.secretItemVolumes.TryGetValue(SemiFunc.itemSecretShopType.shop_attic, out List<ItemVolume> volumes) || volumes == null || volumes.Count == 0)
                    return;

                // choose the first non-null volume, remove it, spawn guaranteed item
                ItemVolume target = null;
                int removeIndex = -1;
                for (int i = 0; i < volumes.Count; i++)
                {
                    if (volumes[i] != null)
                    {
                        target = volumes[i];
                        removeIndex = i;
                        break;
                    }
                }
                if (target == null || SpawnShopItemMethod == null) return;

                List<Item> itemList = new List<Item> { BoomboxPrefabBuilder.RegisteredItem };
                object[] args = { target, itemList, 0, true, _spawns };
                bool spawned = (bool)SpawnShopItemMethod.Invoke(__instance, args);
                if (spawned)
                {
                    volumes.RemoveAt(removeIndex);
                    UnityEngine.Object.Destroy(((Component)target).gameObject);
                    Log.LogInfo("Guaranteed Hachimi Boombox spawned in shop secret room (shop_attic).");
                }
            }
        }
    }
}
