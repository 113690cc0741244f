/*
 * Builds a new shop item at runtime by cloning an existing item prefab and reworking it into a
 * boombox, then registers it through REPOLib. TryRegister waits for StatsManager's item
 * dictionary, picks a template, clones it into an inactive persistent container and strips the
 * template's own behaviours. It then gives the clone a fresh Item asset with shop values from
 * Plugin settings, makes sure it can be toggled and equipped, and attaches boombox visuals. Those
 * come from a copy of a ValuableBoombox found in Resources, or from primitives. A HachimiBoombox
 * component is wired to the speakers and lights before registration. Once registration succeeds,
 * later calls return at once; a failed attempt leaves the flag unset so a later call runs again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using REPOLib.Modules;

namespace WELVOTO.HachimiMusic.REPO
{
    public static class BoomboxPrefabBuilder
    {
        public const string ItemName = "Hachimi Boombox";
        public const string PrefabName = "Item Hachimi Boombox";
        public static Item? RegisteredItem { get; private set; }

        /// <summary>
        /// Set only after REPOLib returns a prefab reference.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Inactive parent keeps the cloned item inactive in the hierarchy, so its components do
        /// not run Awake while it serves as a prefab.
        /// </summary>
        private static GameObject? prefabContainer;

        public static void TryRegister()
        {
            if (registered)
            {
                return;
            }

            // An empty or missing dictionary means the game has not loaded its items; the warning
            // is logged and the caller can try again later.
            if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null || StatsManager.instance.itemDictionary.Count == 0)
            {
                Plugin.Log.LogWarning("StatsManager.instance.itemDictionary is not ready yet.");
                return;
            }

            var items = new List<Item>(StatsManager.instance.itemDictionary.Values);
            Item template = FindTemplateItem(items.ToArray());
            if (template == null || template.prefab == null || template.prefab.Prefab == null)
            {
                Plugin.Log.LogError("Could not find a suitable vanilla Item template prefab to clone.");
                return;
            }

            prefabContainer = new GameObject("WELVOTO_PrefabContainer");
            prefabContainer.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabContainer);

            // The template's prefab is cloned rather than edited, so the game's own item stays
            // unchanged.
            GameObject itemObject = UnityEngine.Object.Instantiate(template.prefab.Prefab, prefabContainer.transform);
            itemObject.name = PrefabName;
            // Sets activeSelf to true so spawned copies come out active; here it still stays
            // inactive through its container.
            itemObject.SetActive(true);

            // Order matters: template scripts are removed before new components are added, and
            // SetupItemScriptableObject expects ItemAttributes on the clone's root.
            StripTemplateScripts(itemObject);
            SetupItemScriptableObject(itemObject, template);
            SetupToggleAndEquippable(itemObject);
            SetupBoomboxVisuals(itemObject, out Transform speaker1, out Transform speaker2, out Light light1, out Light light2);

            var boombox = itemObject.AddComponent<HachimiBoombox>();
            boombox.speaker1 = speaker1;
            boombox.speaker2 = speaker2;
            boombox.light1 = light1;
            boombox.light2 = light2;

            var attrs = itemObject.GetComponent<ItemAttributes>();
            // A null result counts as failure and leaves registered false.
            PrefabRef? registeredPrefab = Items.RegisterItem(attrs);
            if (registeredPrefab != null)
            {
                registered = true;

                RegisteredItem = attrs.item;
                // The dictionary is keyed by the Item asset's name (PrefabName); the entry is
                // added only when absent, so a repeat never throws on a duplicate key.
                if (!StatsManager.instance.itemDictionary.ContainsKey(attrs.item.name))
                {
                    StatsManager.instance.itemDictionary.Add(attrs.item.name, attrs.item);
                }

                Plugin.Log.LogInfo($"Registered '{ItemName}' successfully (price: {attrs.item.value.valueMin}).");
            }
            else
            {
                Plugin.Log.LogError("Failed to register 'Hachimi Boombox' via REPOLib.");
            }
        }

        /// <summary>
        /// First pass walks the preferred names in order and returns the first item whose name
        /// contains one, ignoring case, so any tracker-like item beats a walkie talkie. Second pass
        /// takes any item whose prefab has ItemEquippable. Items without a prefab are skipped; null
        /// means no template.
        /// </summary>
        private static Item? FindTemplateItem(Item[] items)
        {
            string[] preferred =
            {
                "Item Tracker",
                "Item Valuable Tracker",
                "Item Extraction Tracker",
                "Item Walkie Talkie",
                "Item Rubber Duck"
            };

            foreach (var wanted in preferred)
            {
                foreach (var item in items)
                {
                    if (item == null || item.prefab == null || item.prefab.Prefab == null)
                    {
                        continue;
                    }

                    if (item.name != null && item.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item;
                    }
                }
            }

            foreach (var item in items)
            {
                if (item == null || item.prefab == null || item.prefab.Prefab == null)
                {
                    continue;
                }

                if (item.prefab.Prefab.GetComponent<ItemEquippable>() != null)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes template-specific behaviours from the root and all children, inactive ones
        /// included. DestroyImmediate makes the removal visible to the GetComponent calls that
        /// follow. Battery visuals lose their whole GameObject, not just the component.
        /// </summary>
        private static void StripTemplateScripts(GameObject root)
        {
            Type[] typesToRemove =
            {
                typeof(ItemTracker),
                typeof(ItemWalkieTalkie),
                typeof(ItemRubberDuck),
                typeof(ItemBattery),
                typeof(ItemLight),
                typeof(ItemHealthPack),
                typeof(ItemDrone),
                typeof(ItemOrb)
            };

            foreach (var type in typesToRemove)
            {
                var comps = root.GetComponentsInChildren(type, true);
                foreach (var comp in comps)
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                }
            }

            var batteryVisuals = root.GetComponentsInChildren<BatteryVisualLogic>(true);
            foreach (var bat in batteryVisuals)
            {
                UnityEngine.Object.DestroyImmediate(bat.gameObject);
            }
        }

        /// <summary>
        /// Creates a fresh Item asset instead of editing the template's, copying only icon, volume
        /// and colour preset from it. Setting valueMin and valueMax to the same setting gives a
        /// fixed price; the icon is cleared.
        /// </summary>
        private static void SetupItemScriptableObject(GameObject root, Item templateItem)
        {
            var attrs = root.GetComponent<ItemAttributes>();

            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = PrefabName;
            item.status = Item.Status.Live;
            item.disabled = false;
            item.itemName = ItemName;
            item.itemNameLocalized = null;
            item.description = "基米音乐汇便携音响：支持放进物品栏继续播放，E键开关，R随机切歌，PgUp/PgDn顺序切歌，-/=调节音量。";
            item.itemType = SemiFunc.itemType.mods;
            item.itemSecretShopType = SemiFunc.itemSecretShopType.mods;
            item.emojiIcon = templateItem.emojiIcon;
            item.itemVolume = templateItem.itemVolume;
            item.colorPreset = templateItem.colorPreset;
            item.maxAmount = Plugin.ShopMaxAmount.Value;
            item.maxAmountInShop = Plugin.ShopMaxAmountInShop.Value;
            item.minPlayerCount = 1;
            item.maxPurchase = false;
            item.physicalItem = true;

            var value = ScriptableObject.CreateInstance<Value>();
            value.valueMin = Plugin.ShopPrice.Value;
            value.valueMax = Plugin.ShopPrice.Value;
            item.value = value;

            attrs.item = item;
            attrs.icon = null;
        }

        private static void SetupToggleAndEquippable(GameObject root)
        {
            // Reuses the template's ItemToggle when present and adds one otherwise.
            var toggle = root.GetComponent<ItemToggle>();
            if (toggle == null)
            {
                toggle = root.AddComponent<ItemToggle>();
            }
            toggle.playSound = true;
            // Keeps equipping the item from switching the toggle off.
            toggle.autoTurnOffWhenEquipped = false;

            if (root.GetComponent<ItemEquippable>() == null)
            {
                root.AddComponent<ItemEquippable>();
            }
        }

        /// <summary>
        /// Disables every mesh renderer of the template while keeping its objects, then shows a
        /// copy of the game's boombox valuable at 48% scale. Colliders and rigidbodies are stripped
        /// from the copy, so physics stays with the template. Speaker and light references are read
        /// before the copy's MonoBehaviours are destroyed. If any of the four is missing, a
        /// primitive model is built as well, and its references replace the outputs.
        /// </summary>
        private static void SetupBoomboxVisuals(GameObject root, out Transform speaker1, out Transform speaker2, out Light light1, out Light light2)
        {
            var allMeshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var mr in allMeshRenderers)
            {
                mr.enabled = false;
            }

            ValuableBoombox? sourceValuable = FindVanillaBoombox();
            if (sourceValuable != null)
            {
                GameObject visualRoot = UnityEngine.Object.Instantiate(sourceValuable.gameObject, root.transform);
                visualRoot.name = "BoomboxVisual";
                visualRoot.transform.localPosition = Vector3.zero;
                visualRoot.transform.localRotation = Quaternion.identity;
                visualRoot.transform.localScale = Vector3.one * 0.48f;

                foreach (var collider in visualRoot.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                foreach (var rb in visualRoot.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.DestroyImmediate(rb);
                }

                var vis = visualRoot.GetComponent<ValuableBoombox>();
                speaker1 = vis != null ? vis.speaker1 : null;
                speaker2 = vis != null ? vis.speaker2 : null;
                light1 = vis != null ? vis.light1 : null;
                light2 = vis != null ? vis.light2 : null;

                foreach (var mono in visualRoot.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(mono);
                }

                // Returning only when all four references exist guarantees the out values are all
                // non-null on this path.
                if (speaker1 != null && speaker2 != null && light1 != null && light2 != null)
                {
                    return;
                }
            }

            GameObject fallbackRoot = new GameObject("BoomboxVisual");
            fallbackRoot.transform.SetParent(root.transform, false);

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            // Primitive colliders are removed so the model does not add physics to the item.
            UnityEngine.Object.DestroyImmediate(body.GetComponent<Collider>());
            body.transform.SetParent(fallbackRoot.transform, false);
            body.transform.localScale = new Vector3(0.42f, 0.22f, 0.16f);
            var bodyMat = new Material(Shader.Find("Standard"))
            {
                color = new Color(0.14f, 0.16f, 0.2f)
            };
            // Body and handle share one material instance.
            body.GetComponent<Renderer>().material = bodyMat;

            GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            handle.name = "Handle";
            UnityEngine.Object.DestroyImmediate(handle.GetComponent<Collider>());
            handle.transform.SetParent(fallbackRoot.transform, false);
            handle.transform.localPosition = new Vector3(0f, 0.14f, 0f);
            handle.transform.localScale = new Vector3(0.24f, 0.03f, 0.04f);
            handle.GetComponent<Renderer>().material = bodyMat;

            speaker1 = CreateSpeaker(fallbackRoot.transform, "Speaker1", new Vector3(-0.11f, 0f, 0.082f), out light1);
            speaker2 = CreateSpeaker(fallbackRoot.transform, "Speaker2", new Vector3(0.11f, 0f, 0.082f), out light2);
        }

        /// <summary>
        /// Builds a flat cylinder turned 90 degrees on X so its face points along local Z. It gets
        /// its own material with emission enabled and set to black, plus a point light with range
        /// 3.5 that starts disabled at zero intensity, so the speaker starts dark.
        /// </summary>
        private static Transform CreateSpeaker(Transform parent, string name, Vector3 localPos, out Light light)
        {
            GameObject spk = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            spk.name = name;
            UnityEngine.Object.DestroyImmediate(spk.GetComponent<Collider>());
            spk.transform.SetParent(parent, false);
            spk.transform.localPosition = localPos;
            spk.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            spk.transform.localScale = new Vector3(0.13f, 0.015f, 0.13f);

            Material mat = new Material(Shader.Find("Standard"))
            {
                color = new Color(0.9f, 0.25f, 0.7f)
            };
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", Color.black);
            spk.GetComponent<Renderer>().material = mat;

            GameObject lightGo = new GameObject(name + "_Light");
            lightGo.transform.SetParent(spk.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 3.5f;
            light.intensity = 0f;
            light.enabled = false;

            return spk.transform;
        }

        /// <summary>
        /// Returns the first ValuableBoombox found under any prefab in Resources "Valuables",
        /// searching inactive children too. An exception is logged at debug level and ends in null,
        /// which sends SetupBoomboxVisuals to the primitive model.
        /// </summary>
        private static ValuableBoombox? FindVanillaBoombox()
        {
            try
            {
                var objects = Resources.LoadAll<GameObject>("Valuables");
                foreach (var go in objects)
                {
                    if (go == null)
                    {
                        continue;
                    }

                    var valuable = go.GetComponentInChildren<ValuableBoombox>(true);
                    if (valuable != null)
                    {
                        return valuable;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"FindVanillaBoombox fallback: {ex.Message}");
            }

            return null;
        }
    }
}
