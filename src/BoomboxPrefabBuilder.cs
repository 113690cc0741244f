/*
 * Turns a vanilla shop item into three portable cassette players and registers them with REPOLib.
 * TryRegister waits until StatsManager's item dictionary is filled, then picks a template item and
 * creates one persistent, inactive container to hold all the clones. For each variant it clones
 * the template, strips the template's lights, renderers and behaviours, and creates a fresh Item
 * asset with price and stock taken from the plugin settings. It then makes sure toggle and
 * equippable components exist, builds the visual, attaches HachimiBoombox with its speaker and
 * light references, and registers the clone. The visual is built in one of three ways, tried in
 * order: the embedded cassette model, a tinted copy of a vanilla ValuableBoombox, or plain
 * primitives. Embedded files are found by name suffix, and the cassette meshes are parsed once and
 * then cached for all variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using REPOLib.Modules;
using UnityEngine;

namespace WELVOTO.HachimiMusic.REPO
{
    /// <summary>
    /// 生成/复刻可生成的基米音箱变体预制体，注入 REPOLib 物品系统。
    /// </summary>
    public static class BoomboxPrefabBuilder
    {
        /// <summary>
        /// Each entry's TexturePrefix picks its embedded files, such as "hachimi_icon.png" and
        /// "hachimi_case.png". AccentColor drives emission and the colour of primitive speakers,
        /// and BodyTint multiplies body colours. IsInfinity only raises the case smoothness, from
        /// 0.30 to 0.36. ResolveVariant falls back to index 0.
        /// </summary>
        public static readonly BoomboxVariantInfo[] Variants = new BoomboxVariantInfo[]
        {
            new()
            {
                // PrefabName becomes both the GameObject name and the Item asset name.
                // ResolveVariant matches it as a substring, so each PrefabName must not be
                // contained in another variant's name.
                PrefabName      = "Item Hachimi Boombox",
                DisplayName     = "基米之声",
                CategoryKey     = "基米之声",
                Description     = "基米之声便携卡带：金色复古卡带，经典哈基米歌单，支持放进物品栏继续播放与实时歌词。",
                TexturePrefix   = "hachimi",
                AccentColor     = new Color(1.0f, 0.62f, 0.26f, 1f),
                BodyTint        = new Color(1.18f, 0.94f, 0.58f, 1f),
                IsInfinity      = false,
                SecretShopType  = SemiFunc.itemSecretShopType.Normal
            },
            new()
            {
                PrefabName      = "Item Sleepy Boombox",
                DisplayName     = "困の音箱",
                CategoryKey     = "困の音箱",
                Description     = "困の音箱便携卡带：薰衣草淡紫卡带，专属困音歌单与淡紫滚动歌词。",
                TexturePrefix   = "sleepy",
                AccentColor     = new Color(1.0f, 0.47f, 0.66f, 1f),
                BodyTint        = new Color(0.76f, 0.7f, 1.18f, 1f),
                IsInfinity      = false,
                SecretShopType  = SemiFunc.itemSecretShopType.None
            },
            new()
            {
                PrefabName      = "Item Infinity Boombox",
                DisplayName     = "infinity音箱",
                CategoryKey     = "infinity音箱",
                Description     = "infinity音箱便携卡带：深海科技蓝框 + 动态无尽流光卡带，专属歌单与 &b 滚动歌词。",
                TexturePrefix   = "infinity",
                AccentColor     = new Color(0.12f, 0.94f, 0.76f, 1f),
                BodyTint        = new Color(0.75f, 1.12f, 1.18f, 1f),
                IsInfinity      = true,
                SecretShopType  = SemiFunc.itemSecretShopType.None
            },
        };

        /// <summary>
        /// Filled in Variants order, but only with items REPOLib accepted. A variant that fails is
        /// skipped, so an index here may not match the same index in Variants.
        /// </summary>
        public static readonly List<Item> RegisteredItems = new List<Item>();
        /// <summary>
        /// Returns the first item that registered successfully, or null when none did.
        /// </summary>
        public static Item RegisteredItem => RegisteredItems.Count > 0 ? RegisteredItems[0] : null;

        /// <summary>
        /// Safe to call repeatedly. It returns early until the item dictionary has entries, and
        /// once any variant has registered, later calls do nothing.
        /// </summary>
        public static void TryRegister()
        {
            if (registered) return;
            if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null || StatsManager.instance.itemDictionary.Count == 0)
            {
                Plugin.Log.LogWarning("StatsManager.instance.itemDictionary is not ready yet.");
                return;
            }

            // Snapshots the dictionary values into an array, so the template search runs before
            // any clone is added to the dictionary.
            Item[] allItems = new List<Item>(StatsManager.instance.itemDictionary.Values).ToArray();
            Item template = FindTemplateItem(allItems);
            if (template == null || template.prefab == null || template.prefab.Prefab == null)
            {
                Plugin.Log.LogError("Could not find a suitable vanilla Item template prefab to clone.");
                return;
            }

            // Because the container is inactive, the clones parented under it stay inactive in the
            // hierarchy even after SetActive(true). They act as dormant prefabs, and
            // DontDestroyOnLoad keeps them across scene loads.
            prefabContainer = new GameObject("WELVOTO_PrefabContainer");
            prefabContainer.SetActive(false);
            GameObject.DontDestroyOnLoad(prefabContainer);

            for (int i = 0; i < Variants.Length; i++)
                RegisterSingleVariant(Variants[i], template);

            // Stays false if every variant failed, so a later call runs the whole build again.
            registered = RegisteredItems.Count > 0;
        }

        private static void RegisterSingleVariant(BoomboxVariantInfo info, Item templateItem)
        {
            // The order matters. Stripping forces every existing renderer off, so the new visuals
            // must be added afterwards or they would be hidden too. The Item must be set before
            // RegisterItem reads attrs. HachimiBoombox is added last so it can receive the
            // speakers and lights.
            GameObject itemObj = GameObject.Instantiate(templateItem.prefab.Prefab, prefabContainer.transform);
            itemObj.name = info.PrefabName;
            itemObj.SetActive(true);

            StripTemplateScripts(itemObj);
            SetupItemScriptableObject(itemObj, templateItem, info);
            SetupToggleAndEquippable(itemObj);
            SetupBoomboxVisuals(itemObj, info, out Transform speaker1, out Transform speaker2, out Light light1, out Light light2);

            var boomboxComp = itemObj.AddComponent<HachimiBoombox>();
            boomboxComp.speaker1 = speaker1;
            boomboxComp.speaker2 = speaker2;
            boomboxComp.light1 = light1;
            boomboxComp.light2 = light2;

            ItemAttributes attrs = itemObj.GetComponent<ItemAttributes>();
            // Only a non-null result counts as success. The item is then also added to the game's
            // dictionary under its asset name, unless that key already exists.
            PrefabRef registeredPrefab = Items.RegisterItem(attrs);
            if (registeredPrefab != null)
            {
                RegisteredItems.Add(attrs.item);
                if (!StatsManager.instance.itemDictionary.ContainsKey(attrs.item.name))
                    StatsManager.instance.itemDictionary.Add(attrs.item.name, attrs.item);

                Plugin.Log.LogInfo($"Registered '{info.DisplayName}' ({info.PrefabName}) successfully (price: {attrs.item.value.valueMin}).");
            }
            else
            {
                Plugin.Log.LogError($"Failed to register '{info.DisplayName}' via REPOLib.");
            }
        }

        /// <summary>
        /// Preferred names are tried in list order, each as a case-insensitive substring of the
        /// item's asset name, so the order of names wins over the order of items. For example, if
        /// both a rubber duck and a tracker exist, the tracker is chosen. If no name matches, the
        /// first item whose prefab has ItemEquippable is used, and null is returned when neither
        /// search finds anything.
        /// </summary>
        private static Item FindTemplateItem(Item[] items)
        {
            string[] preferredPrefabNames = new string[]
            {
                "Item Tracker",
                "Item Valuable Tracker",
                "Item Extraction Tracker",
                "Item Walkie Talkie",
                "Item Rubber Duck"
            };

            foreach (string preferred in preferredPrefabNames)
            {
                foreach (var item in items)
                {
                    if (item == null || item.prefab == null || item.prefab.Prefab == null)
                        continue;
                    if (item.name.IndexOf(preferred, StringComparison.OrdinalIgnoreCase) >= 0)
                        return item;
                }
            }

            foreach (var item in items)
            {
                if (item == null || item.prefab == null || item.prefab.Prefab == null)
                    continue;
                if (item.prefab.Prefab.GetComponent<ItemEquippable>() != null)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Template lights are kept but disabled, with cullingMask 0, so they cannot light
        /// anything. Every renderer is forced off. The listed behaviour types are destroyed, and
        /// whole child objects carrying BatteryVisualLogic are removed. DestroyImmediate makes
        /// these removals take effect before the later setup steps look up components in the same
        /// frame.
        /// </summary>
        private static void StripTemplateScripts(GameObject root)
        {
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
                l.cullingMask = 0;
            }

            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                r.forceRenderingOff = true;

            var destroyComponentTypes = new Type[]
            {
                typeof(ItemTracker),
                typeof(ItemWalkieTalkie),
                typeof(ItemRubberDuck),
                typeof(ItemBattery),
                typeof(ItemLight),
                typeof(ItemHealthPack),
                typeof(ItemDrone),
                typeof(ItemOrb),
            };

            foreach (var t in destroyComponentTypes)
            {
                foreach (var comp in root.GetComponentsInChildren(t, true))
                    GameObject.DestroyImmediate(comp);
            }

            foreach (var baseVis in root.GetComponentsInChildren<BatteryVisualLogic>(true))
                GameObject.DestroyImmediate(baseVis.gameObject);
        }

        /// <summary>
        /// Builds a new Item instead of editing the template's asset, so the template item's data
        /// stays unchanged. The emoji, volume and colour preset are still copied from the template.
        /// Because valueMin equals valueMax, the shop price is fixed at ShopPrice. The icon comes
        /// from "&lt;prefix&gt;_icon.png" with a centred pivot, and is shared with ItemEquippable
        /// when that component exists.
        /// </summary>
        private static void SetupItemScriptableObject(GameObject root, Item templateItem, BoomboxVariantInfo info)
        {
            ItemAttributes attrs = root.GetComponent<ItemAttributes>();

            Item copyItem = ScriptableObject.CreateInstance<Item>();
            copyItem.name = info.PrefabName;
            copyItem.status = Item.Status.Active;
            copyItem.disabled = false;
            copyItem.itemName = info.DisplayName;
            copyItem.itemNameLocalized = null;
            copyItem.description = info.Description;
            copyItem.itemType = SemiFunc.itemType.gameObject;
            copyItem.itemSecretShopType = info.SecretShopType;
            copyItem.emojiIcon = templateItem.emojiIcon;
            copyItem.itemVolume = templateItem.itemVolume;
            copyItem.colorPreset = templateItem.colorPreset;
            copyItem.maxAmount = Plugin.ShopMaxAmount.Value;
            copyItem.maxAmountInShop = Plugin.ShopMaxAmountInShop.Value;
            copyItem.minPlayerCount = 1;
            copyItem.maxPurchase = false;
            copyItem.physicalItem = true;

            Value value = ScriptableObject.CreateInstance<Value>();
            value.valueMin = Plugin.ShopPrice.Value;
            value.valueMax = Plugin.ShopPrice.Value;
            copyItem.value = value;

            attrs.item = copyItem;

            Texture2D iconTex = LoadEmbeddedTexture(info.TexturePrefix + "_icon.png", true);
            attrs.icon = Sprite.Create(iconTex, new Rect(0, 0, iconTex.width, iconTex.height), new Vector2(0.5f, 0.5f));

            ItemEquippable eq = root.GetComponent<ItemEquippable>();
            if (eq != null) eq.ItemIcon = attrs.icon;
        }

        /// <summary>
        /// Keeps the template's ItemToggle and ItemEquippable when they exist and adds them
        /// otherwise. autoTurnOffWhenEquipped is set to false, so equipping does not switch the
        /// toggle off.
        /// </summary>
        private static void SetupToggleAndEquippable(GameObject root)
        {
            ItemToggle toggle = root.GetComponent<ItemToggle>();
            if (toggle == null) toggle = root.AddComponent<ItemToggle>();
            toggle.playSound = true;
            toggle.autoTurnOffWhenEquipped = false;

            ItemEquippable eq = root.GetComponent<ItemEquippable>();
            if (eq == null) root.AddComponent<ItemEquippable>();
        }

        /// <summary>
        /// All template MeshRenderers are disabled. The template's shader is still read afterwards,
        /// because disabling a renderer does not clear its material. If the cassette build
        /// succeeds, the method returns; otherwise the vanilla copy is tried, and finally
        /// primitives are built.
        /// </summary>
        private static void SetupBoomboxVisuals(GameObject root, BoomboxVariantInfo info, out Transform speaker1, out Transform speaker2, out Light light1, out Light light2)
        {
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                r.enabled = false;

            Shader fallbackShader = FindTemplateShader(root);

            if (TryBuildCassetteVisual(root, info, fallbackShader, out speaker1, out speaker2, out light1, out light2))
                return;

            ValuableBoombox vanilla = FindVanillaBoombox();
            if (vanilla != null)
            {
                // Scales the vanilla copy to 0.48 and removes its colliders and rigidbodies, so
                // physics stays with the cloned item root. The speaker and light references are
                // read before the MonoBehaviours are destroyed, because destroying them removes
                // the ValuableBoombox that holds those fields. The method returns only if all four
                // references are found; otherwise the tinted copy stays and a primitive visual is
                // built as well.
                var visualObj = GameObject.Instantiate(vanilla.gameObject, root.transform);
                visualObj.name = "BoomboxVisual";
                visualObj.transform.localPosition = Vector3.zero;
                visualObj.transform.localRotation = Quaternion.identity;
                visualObj.transform.localScale = Vector3.one * 0.48f;

                foreach (var col in visualObj.GetComponentsInChildren<Collider>(true))
                    GameObject.DestroyImmediate(col);
                foreach (var rb in visualObj.GetComponentsInChildren<Rigidbody>(true))
                    GameObject.DestroyImmediate(rb);

                var boombox = visualObj.GetComponent<ValuableBoombox>();
                speaker1 = boombox != null ? boombox.speaker1 : null;
                speaker2 = boombox != null ? boombox.speaker2 : null;
                light1 = boombox != null ? boombox.light1 : null;
                light2 = boombox != null ? boombox.light2 : null;

                foreach (var mb in visualObj.GetComponentsInChildren<MonoBehaviour>(true))
                    GameObject.DestroyImmediate(mb);

                ApplyBodyTint(visualObj, speaker1, speaker2, info.BodyTint, info.AccentColor);

                if (speaker1 != null && speaker2 != null && light1 != null && light2 != null)
                    return;
            }

            // Primitive fallback. Multiplying a Color by a float scales alpha too, so the Hachimi
            // tint times 0.22 gives about (0.26, 0.21, 0.13, 0.22). The body and handle share one
            // material.
            var built = new GameObject("BoomboxVisual");
            built.transform.SetParent(root.transform, false);

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            GameObject.DestroyImmediate(body.GetComponent<Collider>());
            body.transform.SetParent(built.transform, false);
            body.transform.localScale = new Vector3(0.42f, 0.22f, 0.16f);

            Material bodyMat = new Material(Shader.Find("Standard")) { color = info.BodyTint * 0.22f };
            body.GetComponent<Renderer>().material = bodyMat;

            GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            handle.name = "Handle";
            GameObject.DestroyImmediate(handle.GetComponent<Collider>());
            handle.transform.SetParent(built.transform, false);
            handle.transform.localPosition = new Vector3(0f, 0.14f, 0f);
            handle.transform.localScale = new Vector3(0.24f, 0.03f, 0.04f);
            handle.GetComponent<Renderer>().material = bodyMat;

            speaker1 = CreateSpeaker(built.transform, "Speaker1", new Vector3(-0.11f, 0f, 0.082f), info.AccentColor, out light1);
            speaker2 = CreateSpeaker(built.transform, "Speaker2", new Vector3(0.11f, 0f, 0.082f), info.AccentColor, out light2);
        }

        /// <summary>
        /// Renderers sitting exactly on a speaker transform keep their colours. Reading r.materials
        /// gives per-renderer copies, so the source prefab's shared materials are not tinted.
        /// _Color is multiplied component-wise; for example, white times (1.18, 0.94, 0.58) gives a
        /// red channel above 1. Emission is set to AccentColor times 0.08 for a faint glow.
        /// </summary>
        private static void ApplyBodyTint(GameObject visualCopy, Transform speaker1, Transform speaker2, Color bodyTint, Color accentColor)
        {
            foreach (var r in visualCopy.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                if (speaker1 != null && r.transform == speaker1) continue;
                if (speaker2 != null && r.transform == speaker2) continue;

                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color"))
                        m.color *= bodyTint;
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", accentColor * 0.08f);
                    }
                }
            }
        }

        /// <summary>
        /// The cylinder is rotated 90 degrees about X, which maps its local Y axis onto the
        /// parent's Z axis, and it is flattened into a disc 0.13 wide. Emission is enabled but
        /// starts black. The point light starts disabled with zero intensity. Its local y of 0.5
        /// inside the 0.015-scaled speaker works out to about 0.0075 along the parent's Z axis.
        /// </summary>
        private static Transform CreateSpeaker(Transform parent, string name, Vector3 localPos, Color accentColor, out Light light)
        {
            GameObject speaker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            speaker.name = name;
            GameObject.DestroyImmediate(speaker.GetComponent<Collider>());
            speaker.transform.SetParent(parent, false);
            speaker.transform.localPosition = localPos;
            speaker.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            speaker.transform.localScale = new Vector3(0.13f, 0.015f, 0.13f);

            Material mat = new Material(Shader.Find("Standard")) { color = accentColor };
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", Color.black);
            speaker.GetComponent<Renderer>().material = mat;

            GameObject lightObj = new GameObject(name + "_Light");
            lightObj.transform.SetParent(speaker.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 3.5f;
            light.intensity = 0f;
            light.enabled = false;

            return speaker.transform;
        }

        /// <summary>
        /// Uses the shader of the first template renderer that has a material. If there is none, it
        /// tries URP Lit, then Standard.
        /// </summary>
        private static Shader FindTemplateShader(GameObject root)
        {
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.shader != null)
                    return r.sharedMaterial.shader;
            }
            Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit != null) return urpLit;
            return Shader.Find("Standard");
        }

        /// <summary>
        /// Returns false only when the model resource is missing, empty or has no parts; missing
        /// textures just leave materials untextured. The base shader is replaced by Standard
        /// whenever that shader is supported. Parts choose a material by MatSlot, clamped to the
        /// range 0 to 3, so slot 7 becomes 3 and -1 becomes 0. Slot 0 is the case, slot 1 the face,
        /// and slots 2 and 3 the cylinders.
        /// </summary>
        private static bool TryBuildCassetteVisual(GameObject root, BoomboxVariantInfo info, Shader baseShader, out Transform speaker1, out Transform speaker2, out Light light1, out Light light2)
        {
            speaker1 = null;
            speaker2 = null;
            light1 = null;
            light2 = null;

            List<CassetteMeshPart> parts = LoadCassetteParts();
            if (parts == null || parts.Count == 0) return false;

            Texture2D caseTex = LoadEmbeddedTexture(info.TexturePrefix + "_case.png", true);
            Texture2D glowTex = LoadEmbeddedTexture(info.TexturePrefix + "_glow.png", true);
            Texture2D faceTex = LoadEmbeddedTexture(info.TexturePrefix + "_face.png", true);
            Texture2D cyl1Tex = LoadEmbeddedTexture(info.TexturePrefix + "_cyl1.png", true);
            Texture2D cyl2Tex = LoadEmbeddedTexture(info.TexturePrefix + "_cyl2.png", true);

            Shader standardShader = Shader.Find("Standard");
            if (standardShader != null && standardShader.isSupported)
                baseShader = standardShader;

            Material[] mats = new Material[]
            {
                CreateTexturedMaterial(baseShader, caseTex, null, info.AccentColor, 0f, info.IsInfinity ? 0.36f : 0.30f),
                CreateTexturedMaterial(baseShader, faceTex, null, info.AccentColor, 0.02f, 0.30f),
                CreateTexturedMaterial(baseShader, cyl1Tex, null, info.AccentColor, 0.04f, 0.35f),
                CreateTexturedMaterial(baseShader, cyl2Tex, null, info.AccentColor, 0.04f, 0.35f),
            };
            // Only the case material receives the glow texture as its emission map.
            if (mats[0].HasProperty("_EmissionMap"))
                mats[0].SetTexture("_EmissionMap", glowTex);

            GameObject visual = new GameObject("BoomboxVisual");
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            // LookRotation(left, back) points the model's forward along the root's -X axis and its
            // up along the root's -Z axis. The uniform scale is 0.08 × 9.1 = 0.728.
            visual.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.back);
            visual.transform.localScale = Vector3.one * (0.08f * 9.1f);

            for (int i = 0; i < parts.Count; i++)
            {
                CassetteMeshPart part = parts[i];
                GameObject obj = new GameObject(part.Name);
                obj.transform.SetParent(visual.transform, false);

                // These offsets are in model space. After the 0.728 scale, 0.006 becomes about
                // 0.0044 at the root.
                if (part.Name == "cylinder" || part.Name == "cylinder_1" || part.Name == "plane")
                {
                    obj.transform.localPosition = new Vector3(0f, 0.006f, 0f);
                }
                else if (part.Name == "plane_1")
                {
                    obj.transform.localPosition = new Vector3(0f, 0.005f, 0f);
                }

                MeshFilter mf = obj.AddComponent<MeshFilter>();
                mf.sharedMesh = part.Mesh;
                MeshRenderer mr = obj.AddComponent<MeshRenderer>();
                int slot = Mathf.Clamp(part.MatSlot, 0, mats.Length - 1);
                mr.sharedMaterial = mats[slot];

                if (part.Name == "cube")
                {
                    continue;
                }

                // The two cylinder parts become the speaker transforms handed to HachimiBoombox.
                // If the model lacks them, the speakers stay null while the method still returns
                // true.
                if (part.Name == "cylinder")
                    speaker1 = obj.transform;
                else if (part.Name == "cylinder_1")
                    speaker2 = obj.transform;
            }

            // The lights sit at ±0.2 on the visual's local Z axis, which after scaling is about
            // ±0.146. Like the speaker lights, they start disabled at zero intensity.
            light1 = CreateCassetteLight(visual.transform, "CassetteLight1", new Vector3(0.02f, 0.08f, 0.2f));
            light2 = CreateCassetteLight(visual.transform, "CassetteLight2", new Vector3(0.02f, 0.08f, -0.2f));

            // Keeps the first non-trigger BoxCollider and resizes it. Every other non-trigger
            // collider is disabled, including a non-box collider found before it, while trigger
            // colliders are left untouched. When the kept collider is on a child, that child's
            // transform is reset so center and size are measured in root space.
            BoxCollider mainCollider = null;
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                if (mainCollider == null)
                {
                    if (col is BoxCollider boxCol)
                    {
                        mainCollider = boxCol;
                        if (boxCol.transform != root.transform)
                        {
                            boxCol.transform.localPosition = Vector3.zero;
                            boxCol.transform.localRotation = Quaternion.identity;
                            boxCol.transform.localScale = Vector3.one;
                        }
                        boxCol.center = new Vector3(0f, 0f, -0.0315f);
                        boxCol.size = new Vector3(0.6622f, 0.4144f, 0.0924f);
                        continue;
                    }
                }
                col.enabled = false;
            }

            Rigidbody rb = root.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Puts the centre of mass at the collider's Z centre and lowers it below the
                // middle of the body.
                rb.centerOfMass = new Vector3(0f, -0.063f, -0.0315f);
            }

            return true;
        }

        private static Light CreateCassetteLight(Transform parent, string name, Vector3 localPos)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = localPos;
            Light l = obj.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 1.2f;
            l.shadows = LightShadows.None;
            l.intensity = 0f;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// Sets both the URP property names (_BaseMap, _BaseColor, _Smoothness) and the Standard
        /// ones (_MainTex, _Color, _Glossiness), so the same code works with either shader. The
        /// base colour is white so the texture shows unchanged. Emission is the accent colour times
        /// the strength, so the case at 0 glows black and the cylinders at 0.04 glow faintly.
        /// </summary>
        private static Material CreateTexturedMaterial(Shader shader, Texture2D tex, Texture2D normalMap, Color accent, float emissionStrength, float smoothness)
        {
            Material mat = new Material(shader);
            if (tex != null)
            {
                if (mat.HasProperty("_BaseMap"))
                    mat.SetTexture("_BaseMap", tex);
                if (mat.HasProperty("_MainTex"))
                    mat.SetTexture("_MainTex", tex);
            }
            if (normalMap != null && mat.HasProperty("_BumpMap"))
            {
                mat.EnableKeyword("_NORMALMAP");
                mat.SetTexture("_BumpMap", normalMap);
                if (mat.HasProperty("_BumpScale"))
                    mat.SetFloat("_BumpScale", 1.15f);
            }
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_Color"))
                mat.color = Color.white;
            if (mat.HasProperty("_Metallic"))
                mat.SetFloat("_Metallic", 0.22f);
            if (mat.HasProperty("_Smoothness"))
                mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Glossiness"))
                mat.SetFloat("_Glossiness", smoothness);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", accent * emissionStrength);
            }
            return mat;
        }

        /// <summary>
        /// One named sub-mesh of the cassette, with the index of the material it uses.
        /// </summary>
        private sealed class CassetteMeshPart
        {
            public string Name;
            public int MatSlot;
            public Mesh Mesh;
        }

        /// <summary>
        /// Parsed once and shared by every variant, since meshes are assigned through sharedMesh.
        /// </summary>
        private static List<CassetteMeshPart> cachedCassetteParts;

        /// <summary>
        /// The binary layout is read with BinaryReader in little-endian order. It starts with an
        /// Int32 part count. Each part then has a length-prefixed string name, an Int32 slot, an
        /// Int32 vertex count, and per vertex eight floats: position, normal and UV. After that
        /// come an Int32 index count and the indices themselves. For example, 24 vertices take 24 ×
        /// 32 = 768 bytes. Truncated data makes the reader throw, and nothing here catches it.
        /// </summary>
        private static List<CassetteMeshPart> LoadCassetteParts()
        {
            if (cachedCassetteParts != null) return cachedCassetteParts;
            byte[] data = ReadEmbeddedBytes("cassette_model.bin");
            if (data == null || data.Length == 0) return null;

            var parts = new List<CassetteMeshPart>();
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    int matSlot = reader.ReadInt32();
                    int vertexCount = reader.ReadInt32();
                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];

                    for (int v = 0; v < vertexCount; v++)
                    {
                        vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    }

                    int triCount = reader.ReadInt32();
                    int[] tris = new int[triCount];
                    for (int t = 0; t < triCount; t++)
                        tris[t] = reader.ReadInt32();

                    Mesh mesh = new Mesh();
                    mesh.name = "Cassette_" + name;
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.triangles = tris;
                    mesh.RecalculateBounds();
                    GameObject.DontDestroyOnLoad(mesh);

                    parts.Add(new CassetteMeshPart { Name = name, MatSlot = matSlot, Mesh = mesh });
                }
            }

            cachedCassetteParts = parts;
            return cachedCassetteParts;
        }

        /// <summary>
        /// The 2×2 size is a placeholder that LoadImage replaces with the image's real size.
        /// isNormal is passed as the constructor's linear flag, and wrap mode is clamp. Returns
        /// null when the resource is missing or cannot be decoded as an image.
        /// </summary>
        internal static Texture2D LoadEmbeddedTexture(string fileName, bool smoothFilter = false, bool isNormal = false)
        {
            byte[] data = ReadEmbeddedBytes(fileName);
            if (data == null || data.Length == 0) return null;

            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, isNormal);
            tex.filterMode = smoothFilter ? FilterMode.Bilinear : FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            if (ImageConversion.LoadImage(tex, data))
            {
                GameObject.DontDestroyOnLoad(tex);
                return tex;
            }
            return null;
        }

        /// <summary>
        /// Manifest names carry a namespace and folder prefix, so a case-insensitive suffix match
        /// is used. For example, "X.Resources.hachimi_case.png" matches "hachimi_case.png", and the
        /// first match in manifest order wins. The read loops because Stream.Read may return fewer
        /// bytes than requested.
        /// </summary>
        internal static byte[] ReadEmbeddedBytes(string fileName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            foreach (string name in names)
            {
                if (!name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) continue;
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = s.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans every prefab under the Resources path "Valuables", including inactive children,
        /// and returns the first ValuableBoombox it finds. Any exception is logged at debug level
        /// and yields null, which sends the caller on to the primitive fallback.
        /// </summary>
        private static ValuableBoombox FindVanillaBoombox()
        {
            try
            {
                var valuablePrefabs = Resources.LoadAll<GameObject>("Valuables");
                foreach (var valuablePrefab in valuablePrefabs)
                {
                    if (valuablePrefab == null) continue;
                    var boombox = valuablePrefab.GetComponentInChildren<ValuableBoombox>(true);
                    if (boombox != null) return boombox;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("FindVanillaBoombox fallback: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same values as the first variant's DisplayName and PrefabName.
        /// </summary>
        public const string ItemName = "基米之声";
        public const string PrefabName = "Item Hachimi Boombox";

        private static bool registered;
        /// <summary>
        /// The shared parent created once in TryRegister; every variant clone is parented under it.
        /// </summary>
        private static GameObject prefabContainer;

        /// <summary>
        /// Substring matching lets runtime names such as "Item Sleepy Boombox(Clone)" map back to
        /// their variant. A null or empty name, or no match, returns the first variant.
        /// </summary>
        public static BoomboxVariantInfo ResolveVariant(string objName)
        {
            if (!string.IsNullOrEmpty(objName))
            {
                for (int i = 0; i < Variants.Length; i++)
                {
                    if (objName.IndexOf(Variants[i].PrefabName, StringComparison.OrdinalIgnoreCase) >= 0)
                        return Variants[i];
                }
            }
            return Variants[0];
        }
    }
}
