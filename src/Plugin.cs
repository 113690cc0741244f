/*
 * Loads the mod's settings, starts the track library and applies the Harmony patches when the
 * plugin wakes. Each frame it then refreshes the HUD and turns hotkey presses into requests on one
 * chosen boombox. The target boombox is the one held, then the one looked at, then one in the
 * local player's inventory, preferring one that is playing. The patches keep a held boombox turned
 * toward its holder, register the boombox item once the game loads its items, reshuffle playlists
 * on every level change, and add one boombox to the shop's attic secret room on the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WELVOTO.HachimiMusic.REPO
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so the patches applied there are grouped
        /// under this id.
        /// </summary>
        public const string PluginGuid = "welvoto.hachimimusic.repo";
        public const string PluginName = "自定义唱片 CustomizeMusic";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Both set at the start of Awake; Log must be assigned before TrackLibrary.Initialize
        /// runs, because the library logs through Plugin.Log.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Update reads each key's Value fresh every frame, so a rebinding applies on the next
        /// press without a restart.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyRandomTrack;
        internal static ConfigEntry<KeyCode> KeyPrevTrack;
        internal static ConfigEntry<KeyCode> KeyNextTrack;
        internal static ConfigEntry<KeyCode> KeyVolumeDown;
        internal static ConfigEntry<KeyCode> KeyVolumeUp;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<int> ShopPrice;
        internal static ConfigEntry<int> ShopMaxAmount;
        internal static ConfigEntry<int> ShopMaxAmountInShop;

        // GAME API REFLECTION FIELDS
        private static readonly FieldInfo InputDisableTimerField = AccessTools.Field(typeof(PlayerController), "InputDisableTimer");
        /// <summary>
        /// Private game fields read by reflection; if a field is not found the result is null, and
        /// FindTargetBoombox skips that step through the null-conditional GetValue.
        /// </summary>
        private static readonly FieldInfo GrabbedObjectField = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo LookingAtObjectField = AccessTools.Field(typeof(PhysGrabber), "currentlyLookingAtPhysGrabObject");

        /// <summary>
        /// Order matters: settings are bound first, then the library indexes files and tracks.json,
        /// and only then are the patches applied, so AfterLoadItems and OnLevelChanged never run
        /// against an uninitialized library.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // SETTINGS
            KeyRandomTrack = Config.Bind("Controls", "RandomTrackKey", KeyCode.R, "Key to switch to a random track.");
            KeyPrevTrack = Config.Bind("Controls", "PreviousTrackKey", KeyCode.PageUp, "Key to switch to the previous track in the playlist.");
            KeyNextTrack = Config.Bind("Controls", "NextTrackKey", KeyCode.PageDown, "Key to switch to the next track in the playlist.");
            KeyVolumeDown = Config.Bind("Controls", "VolumeDownKey", KeyCode.Minus, "Key to decrease boombox volume.");
            KeyVolumeUp = Config.Bind("Controls", "VolumeUpKey", KeyCode.Equals, "Key to increase boombox volume.");
            // AcceptableValueRange keeps the stored volume between 0 and 2; out-of-range values in
            // the config file are clamped by BepInEx.
            Volume = Config.Bind("Audio", "Volume", 0.85f, new ConfigDescription("Boombox playback volume (0.0 to 2.0).", new AcceptableValueRange<float>(0f, 2f)));
            ShopPrice = Config.Bind("Shop", "Price", 1000, "Price of the Hachimi Boombox in the shop.");
            ShopMaxAmount = Config.Bind("Shop", "MaxAmount", 3, "Maximum total Hachimi Boomboxes.");
            ShopMaxAmountInShop = Config.Bind("Shop", "MaxAmountInShop", 1, "Maximum Hachimi Boomboxes in the shop at once.");

            GrantOneInSave = Config.Bind("Testing", "GrantOneInSave", false, "If true, grants 1 Hachimi Boombox into your loaded save's truck once, then sets itself to false.");
            KeySpawnTest = Config.Bind("Testing", "SpawnTestKey", KeyCode.F9, "Host-only key to spawn a Hachimi Boombox in front of you for testing.");

            // Info.Location is the plugin assembly's path, so the music folder and tracks.json are
            // searched relative to the folder the DLL sits in.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            TrackLibrary.Initialize(this, pluginDir);

            var harmony = new Harmony(PluginGuid);
            // Each class processor applies only the patch methods inside the named nested class.
            harmony.CreateClassProcessor(typeof(Patches)).Patch();
            harmony.CreateClassProcessor(typeof(SecretShopPatch)).Patch();
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        /// <summary>
        /// The HUD is refreshed before the input check, so it keeps updating while player input is
        /// disabled.
        /// </summary>
        private void Update()
        {
            // Update HUD display
            BoomboxHud.UpdateHud();

            // Skip inputs while player input is disabled
            if (PlayerController.instance != null && InputDisableTimerField != null)
            {
                // Unboxes the private float timer; any positive value means the game is blocking
                // input, and every hotkey is ignored for that frame.
                float timer = (float)InputDisableTimerField.GetValue(PlayerController.instance);
                if (timer > 0f) return;
            }

            // The else-if chain handles at most one hotkey per frame, in this priority order;
            // volume changes in steps of 0.1, and a null target makes the ?. call do nothing.
            if (Input.GetKeyDown(KeyRandomTrack.Value)) FindTargetBoombox()?.RequestRandomTrack();
            else if (Input.GetKeyDown(KeyPrevTrack.Value)) FindTargetBoombox()?.RequestNextTrack(-1);
            else if (Input.GetKeyDown(KeyNextTrack.Value)) FindTargetBoombox()?.RequestNextTrack(1);
            else if (Input.GetKeyDown(KeyVolumeDown.Value)) FindTargetBoombox()?.RequestAdjustVolume(-0.1f);
            else if (Input.GetKeyDown(KeyVolumeUp.Value)) FindTargetBoombox()?.RequestAdjustVolume(0.1f);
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

        /// <summary>
        /// Resolve the target boombox. Priority:
        /// 1. Grabbed object.
        /// 2. Looked-at object.
        /// 3. Any active boombox owned by the local player in inventory (prefers playing boombox).
        /// </summary>
        private static HachimiBoombox FindTargetBoombox()
        {
            // Grabbed and looked-at objects are only checked when a PhysGrabber instance exists;
            // otherwise the inventory passes below decide alone.
            if (PhysGrabber.instance != null)
            {
                PhysGrabObject grabbed = GrabbedObjectField?.GetValue(PhysGrabber.instance) as PhysGrabObject;
                if (grabbed != null)
                {
                    HachimiBoombox bb = grabbed.GetComponent<HachimiBoombox>();
                    if (bb != null) return bb;
                }

                PhysGrabObject lookedAt = LookingAtObjectField?.GetValue(PhysGrabber.instance) as PhysGrabObject;
                if (lookedAt != null)
                {
                    HachimiBoombox bb = lookedAt.GetComponent<HachimiBoombox>();
                    if (bb != null) return bb;
                }
            }

            // First pass: an inventory boombox that is already playing wins, so hotkeys control
            // the audible one when several are carried.
            foreach (HachimiBoombox bb in HachimiBoombox.ActiveBoomboxes)
            {
                if (bb != null && bb.IsLocalOwnedInInventory() && bb.IsPlaying) return bb;
            }

            // Second pass: with none playing, the first inventory boombox in ActiveBoomboxes order
            // is used.
            foreach (HachimiBoombox bb in HachimiBoombox.ActiveBoomboxes)
            {
                if (bb != null && bb.IsLocalOwnedInInventory()) return bb;
            }

            return null;
        }

        private static partial class Patches
        {
            /// <summary>
            /// Prefix on the game's grab torque target: when exactly one player holds a boombox, it
            /// replaces the desired forward and up vectors so the boombox turns to face along the
            /// holder's horizontal line of sight.
            /// </summary>
            [HarmonyPatch(typeof(PhysGrabObject), "GrabTorqueGet")]
            [HarmonyPrefix]
            private static void CassetteHoldTarget(PhysGrabObject __instance, PhysGrabber player, ref Vector3 worldForward, ref Vector3 worldUp)
            {
                // Only single-holder grabs are changed; with two or more holders the game's own
                // orientation targets are left alone.
                if (player == null || !__instance.TryGetComponent(out HachimiBoombox _) || __instance.playerGrabbing.Count != 1) return;

                // Projecting onto the horizontal plane removes height difference, so only the yaw
                // follows the player and the pitch comes from the fixed tilt below.
                Vector3 playerToObject = Vector3.ProjectOnPlane(__instance.transform.position - player.transform.position, Vector3.up);
                // If the object sits almost straight above or below the grabber the horizontal
                // vector is near zero and has no usable direction, so the original targets are
                // kept.
                if (playerToObject.sqrMagnitude < 0.001f) return;

                // LookRotation faces the horizontal direction, then a 10 degree turn about the
                // local X axis adds a constant pitch; the forward and up targets are both taken
                // from this one rotation so they stay perpendicular.
                Quaternion tiltedFront = Quaternion.LookRotation(playerToObject.normalized, Vector3.up) * Quaternion.Euler(10, 0, 0);
                worldForward = tiltedFront * Vector3.forward;
                worldUp = tiltedFront * Vector3.up;
            }

            /// <summary>
            /// Runs after the game loads its item definitions, the point at which the boombox item
            /// can be registered.
            /// </summary>
            [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
            [HarmonyPostfix]
            private static void AfterLoadItems()
            {
                BoomboxPrefabBuilder.TryRegister();
            }

            /// <summary>
            /// Every level change asks for a new shuffle; only the host or single player actually
            /// reshuffles and broadcasts.
            /// </summary>
            [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
            [HarmonyPostfix]
            private static void OnLevelChanged()
            {
                TrackLibrary.ReshuffleForRun();
            }
        }

        /// <summary>
        /// Patches the shop population step so the host places one boombox in the first free attic
        /// secret-room slot before the game fills the rest.
        /// </summary>
        private static class SecretShopPatch
        {
            /// <summary>
            /// The spawn record type and its fields are private to the game, so they are found by
            /// reflection; any null here makes Prefix return without spawning.
            /// </summary>
            private static readonly MethodInfo ItemSpawnApplyMethod = AccessTools.Method(typeof(PunManager), "ItemSpawnApply");
            private static readonly Type ItemSpawnType = typeof(PunManager).GetNestedType("ItemSpawn", BindingFlags.NonPublic | BindingFlags.Public);
            private static readonly FieldInfo SpawnPrefabField = AccessTools.Field(ItemSpawnType, "prefab");
            private static readonly FieldInfo SpawnPosField = AccessTools.Field(ItemSpawnType, "position");
            private static readonly FieldInfo SpawnRotField = AccessTools.Field(ItemSpawnType, "rotation");

            [HarmonyTargetMethod]
            private static MethodBase TargetMethod()
            {
                // Picks the ShopPopulateItemVolumes overload with one instance parameter, the list
                // of pending spawns passed to Prefix.
                foreach (MethodInfo m in typeof(PunManager).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == "ShopPopulateItemVolumes" && m.GetParameters().Length == 1)
                    {
                        return m;
                    }
                }
                return null;
            }

            [HarmonyPrefix]
            private static void Prefix(PunManager __instance, object _spawns)
            {
                // Only the host or a single player decides shop contents, and nothing happens
                // until the boombox item has been registered and a shop exists.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || BoomboxPrefabBuilder.RegisteredItem == null || ShopManager.instance == null) return;

                Item boomboxItem = BoomboxPrefabBuilder.RegisteredItem;

                if (!ShopManager.instance.secretItemVolumes.TryGetValue(SemiFunc.itemSecretShopType.shop_attic, out List<ItemVolume> atticVolumes) ||
                    atticVolumes == null || atticVolumes.Count == 0) return;

                // Once the number already bought reaches the item's maxAmount, no free copy is
                // placed.
                if (StatsManager.instance != null && StatsManager.instance.itemsPurchased.TryGetValue(boomboxItem.name, out int purchased) && purchased >= boomboxItem.maxAmount)
                {
                    return;
                }

                ItemVolume spawnVolume = null;
                int spawnVolumeIndex = -1;
                // Takes the first non-null attic volume; its index is kept so exactly this slot is
                // removed afterwards.
                for (int i = 0; i < atticVolumes.Count; i++)
                {
                    if (atticVolumes[i] != null)
                    {
                        spawnVolume = atticVolumes[i];
                        spawnVolumeIndex = i;
                        break;
                    }
                }

                if (spawnVolume == null || ItemSpawnType == null || SpawnPrefabField == null || SpawnPosField == null || SpawnRotField == null || boomboxItem.prefab == null) return;

                Quaternion spawnRotation = spawnVolume.transform.rotation * boomboxItem.spawnRotationOffset;
                // When the shop's rotate helper exists, the rotation is found by parenting the
                // helper to the volume, setting the item offset as its local rotation and reading
                // its world rotation; the helper is then returned under the shop.
                if (ShopManager.instance.itemRotateHelper != null)
                {
                    ShopManager.instance.itemRotateHelper.transform.parent = spawnVolume.transform;
                    ShopManager.instance.itemRotateHelper.transform.localRotation = boomboxItem.spawnRotationOffset;
                    spawnRotation = ShopManager.instance.itemRotateHelper.transform.rotation;
                    ShopManager.instance.itemRotateHelper.transform.parent = ShopManager.instance.transform;
                }

                // Builds a spawn record of the game's private type and fills prefab, position and
                // rotation by reflection.
                object itemSpawn = Activator.CreateInstance(ItemSpawnType);
                SpawnPrefabField?.SetValue(itemSpawn, boomboxItem.prefab);
                SpawnPosField?.SetValue(itemSpawn, spawnVolume.transform.position);
                SpawnRotField?.SetValue(itemSpawn, spawnRotation);

                // When the argument is a list the record is appended, so the game spawns it with
                // the other pending items; otherwise it is applied at once through ItemSpawnApply.
                if (_spawns is IList list)
                {
                    list.Add(itemSpawn);
                }
                else if (ItemSpawnApplyMethod != null)
                {
                    ItemSpawnApplyMethod.Invoke(__instance, new object[] { itemSpawn });
                }

                // Removes one occurrence of the boombox from the attic candidates so the normal
                // fill does not also choose it.
                if (ShopManager.instance.potentialSecretItems.TryGetValue(SemiFunc.itemSecretShopType.shop_attic, out List<Item> potentialAttic) && potentialAttic != null)
                {
                    potentialAttic.Remove(boomboxItem);
                }

                // The used slot is taken out of the list and its volume object destroyed, so no
                // other item can spawn in the same place.
                atticVolumes.RemoveAt(spawnVolumeIndex);
                Object.Destroy(spawnVolume.gameObject);

                Log.LogInfo("Guaranteed Hachimi Boombox spawned in shop secret room (shop_attic).");
            }
        }
    }
}
