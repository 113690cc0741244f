/*
 * The host's part: the scene the game would hold around the plug-in, and the commands that stand
 * for what the game, the engine and the player do. Nothing of the plug-in is called directly; its
 * boomboxes are found in the scene and read through their public members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds a scene in its constructor, then turns each text command into calls on the game's
/// managers, the grabber, input or the network flags, and runs EngineLoop frames after them; items
/// are named by small integer ids that only grow.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// One frame at 60 per second; wait divides its seconds by this, so wait 0.5 gives
    /// Math.Round(0.5 / 0.01667) = 30 frames.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    public readonly GameObject Player;
    public readonly Camera MainCamera;
    public readonly TextMeshProUGUI EnergyText;
    /// <summary>
    /// World positions of the attic volumes, taken when they are made, so that state can list the
    /// items standing on each.
    /// </summary>
    public readonly List<Vector3> AtticVolumePositions = new List<Vector3>();
    public readonly Item TemplateItem;
    /// <summary>
    /// An item's id is its index here plus one; entries are never removed, so ids stay stable and a
    /// destroyed item keeps its slot.
    /// </summary>
    private readonly List<GameObject> ids = new List<GameObject>();
    private readonly System.IO.TextWriter output;

    public GameHost(System.IO.TextWriter output)
    {
        this.output = output;

        Player = new GameObject("Player", typeof(PlayerAvatar), typeof(PlayerController));
        var cameraObject = new GameObject("Main Camera", typeof(Camera));
        cameraObject.transform.SetParent(Player.transform, false);
        // Eye height above the player's origin; spawn places items relative to this point.
        cameraObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        MainCamera = cameraObject.GetComponent<Camera>();
        var grabberObject = new GameObject("PhysGrabber");
        // Inactive while PhysGrabber is added and set up, so its Awake waits for SetActive(true)
        // below and then already sees isLocal and playerAvatar; on an active object AddComponent
        // wakes a component at once.
        grabberObject.SetActive(false);
        grabberObject.transform.SetParent(cameraObject.transform, false);
        var grabber = grabberObject.AddComponent<PhysGrabber>();
        grabber.isLocal = true;
        grabber.playerAvatar = Player.GetComponent<PlayerAvatar>();
        grabberObject.SetActive(true);

        var canvas = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas));
        var canvasRect = canvas.GetComponent<RectTransform>();
        // A pivot at the origin and the screen's size make the canvas cover the screen from its
        // bottom-left corner at (0, 0).
        canvasRect.pivot = Vector2.zero;
        canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
        var energyParent = new GameObject("Energy", typeof(RectTransform));
        energyParent.transform.SetParent(canvas.transform, false);
        var energy = new GameObject("Energy Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(EnergyUI));
        energy.transform.SetParent(energyParent.transform, false);
        // Placed by world position; with the default 1920 by 1080 screen this is near the top-left
        // corner.
        energy.transform.position = new Vector3(140f, 1000f, 0f);
        energy.GetComponent<RectTransform>().sizeDelta = new Vector2(120f, 40f);
        EnergyText = energy.GetComponent<TextMeshProUGUI>();
        // The energy readout starts at 100; hud prints every other text under the same parent but
        // not this one.
        EnergyText.text = "100";

        // All game managers sit on one object, and AudioManager gets a named sound master mixer
        // group.
        var managers = new GameObject("Game Managers", typeof(StatsManager), typeof(RunManager), typeof(PunManager), typeof(ShopManager), typeof(AudioManager));
        managers.GetComponent<AudioManager>().SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };

        // The game's items live as assets, outside the scene.
        var assets = new GameObject("Assets");
        // Inactive, so the prefab below is never active in the hierarchy: its components are not
        // woken and FindObjectsOfType and the frame loop skip it, while a copy made by Instantiate
        // outside this parent is woken.
        assets.SetActive(false);
        var prefab = new GameObject("Item Tracker", typeof(ItemAttributes), typeof(ItemEquippable), typeof(ItemToggle), typeof(PhysGrabObject),
            typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(MeshRenderer), typeof(Light), typeof(ItemTracker));
        prefab.transform.SetParent(assets.transform, false);
        prefab.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Tracker" };
        TemplateItem = ScriptableObject.CreateInstance<Item>();
        TemplateItem.name = "Item Tracker";
        TemplateItem.itemName = "Tracker";
        TemplateItem.itemSecretShopType = SemiFunc.itemSecretShopType.shop_attic;
        TemplateItem.prefab = new PrefabRef { Prefab = prefab };
        // Links prefab and item both ways; Instantiate leaves references to objects outside the
        // copied hierarchy as they are, so every copy's ItemAttributes points at this same Item.
        prefab.GetComponent<ItemAttributes>().item = TemplateItem;
        // Put under the Items resources path, where Resources.LoadAll("Items") finds it.
        Resources.Add("Items", TemplateItem);

        var shop = managers.GetComponent<ShopManager>();
        var helper = new GameObject("Item Rotate Helper");
        helper.transform.SetParent(managers.transform, false);
        shop.itemRotateHelper = helper.transform;
        var attic = new List<ItemVolume>();
        // Two attic volumes, at (10, 3, 5) and (11, 3, 5), each turned 90 degrees about the
        // vertical axis.
        for (int i = 0; i < 2; i++)
        {
            var volume = new GameObject("Attic Volume " + (i + 1), typeof(ItemVolume));
            volume.transform.position = new Vector3(10f + i, 3f, 5f);
            volume.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            AtticVolumePositions.Add(volume.transform.position);
            attic.Add(volume.GetComponent<ItemVolume>());
        }
        // The attic's volumes, and the tracker template as its only potential item.
        shop.secretItemVolumes[SemiFunc.itemSecretShopType.shop_attic] = attic;
        shop.potentialSecretItems[SemiFunc.itemSecretShopType.shop_attic] = new List<Item> { TemplateItem };
    }

    public static void Main(string[] args)
    {
        // Exactly one argument, the BepInEx folder, is needed; otherwise the process exits with
        // code 2.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project examples/Host -- <BepInEx folder>");
            Environment.Exit(2);
        }
        var host = new GameHost(Console.Out);
        // Plug-ins start after the scene exists, so their Awake already finds the player, the HUD
        // and the managers.
        Chainloader.Start(args[0]);
        string line;
        // Reads commands until end of input; blank lines and lines starting with # are skipped,
        // and the rest are echoed after "> " before they run.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (!host.Run(line)) break;
        }
    }

    public static void Frames(int count)
    {
        // Each step advances time by FrameTime and runs one full frame.
        for (int i = 0; i < count; i++) EngineLoop.Step(FrameTime);
    }

    /// <summary>
    /// Runs one command; false on quit. Every command but wait, hud, state and quit is followed by
    /// two frames (a key's own frame comes before them): the plug-in's HUD is drawn before the
    /// items update, so what the command set off shows on the HUD a frame later.
    /// </summary>
    public bool Run(string line)
    {
        // An empty line gives an empty array, so a[0] throws inside the try below and is reported
        // as a bad command.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Null when the command has no argument; a command that parses it then throws and is
        // reported.
        string arg = a.Length > 1 ? a[1] : null;
        try
        {
            switch (a[0])
            {
                case "quit": return false;
                // Returns before the two closing frames, so wait 1 runs exactly 60 frames.
                case "wait": Frames((int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) / FrameTime)); return true;
                case "hud": PrintHud(); return true;
                case "state": PrintState(); return true;
                case "items": StatsManager.instance.LoadItemsFromFolder(); break;
                case "spawn":
                    // The argument is a 1-based index into Items.RegisteredItems; the item appears
                    // 1.2 units ahead of the camera, e.g. at (0, 1.6, 1.2) for a player at the
                    // origin facing +Z.
                    GameObject spawned = Items.SpawnItem(Items.RegisteredItems[int.Parse(arg) - 1], MainCamera.transform.position + MainCamera.transform.forward * 1.2f, Quaternion.identity);
                    // IdOf gives the new object the next free id.
                    output.WriteLine($"spawned {IdOf(spawned)} {spawned.name}");
                    break;
                // Flips the toggle state.
                case "toggle": ItemById(arg).GetComponent<ItemToggle>().toggleState ^= true; break;
                case "grab": PhysGrabber.instance.GrabStart(ItemById(arg).GetComponent<PhysGrabObject>()); break;
                case "release": PhysGrabber.instance.GrabEnd(); break;
                // "look none" clears the look target by passing null.
                case "look": PhysGrabber.instance.LookAt(arg == "none" ? null : ItemById(arg).GetComponent<PhysGrabObject>()); break;
                case "equip": ItemById(arg).GetComponent<ItemEquippable>().Equip(PlayerAvatar.instance); break;
                case "unequip": ItemById(arg).GetComponent<ItemEquippable>().Equip(null); break;
                // Needs three numbers after move; with fewer, a[2] or a[3] throws and the line is
                // reported.
                case "move": Player.transform.position = new Vector3(Float(a[1]), Float(a[2]), Float(a[3])); break;
                case "key":
                    // Key names parse case-insensitively; the key is down only in the next frame,
                    // which Frames(1) runs before the two closing frames.
                    Input.Press(Enum.Parse<KeyCode>(arg, true));
                    Frames(1);
                    break;
                case "inputoff": PlayerController.instance.InputDisable(Float(arg)); break;
                case "level": RunManager.instance.ChangeLevel(true, false); break;
                case "shop": PunManager.instance.ShopPopulateItemVolumes(); break;
                case "loadgame": StatsManager.instance.LoadGame("save", new List<string> { "host" }); break;
                // Only the word "on" sets the flag; any other argument, or none, clears it.
                case "mp": PhotonNetwork.InRoom = arg == "on"; break;
                case "master": PhotonNetwork.IsMasterClient = arg == "on"; break;
                case "join": PhotonNetwork.PlayerJoined("Guest"); break;
                case "event":
                    // First throws when no networked event has that name, and the line is then
                    // reported.
                    NetworkedEvent ev = NetworkedEvent.NetworkedEvents.First(e => e.Name == arg);
                    // The third word is the event's integer payload.
                    PhotonNetwork.DeliverEvent(ev.EventCode, int.Parse(a[2]));
                    break;
                case "photosensitive": SemiFunc.PhotosensitivitySetting = arg == "on"; break;
                // An unknown command returns without running frames.
                default: output.WriteLine("unknown command: " + a[0]); return true;
            }
        }
        catch (Exception e)
        {
            // Any failure is printed with the full exception, and the loop goes on with the next
            // line.
            output.WriteLine($"bad command '{line}': {e}");
            return true;
        }
        Frames(2);
        return true;
    }

    private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The ids that spawn prints; items first seen elsewhere (the shop, a key) get the next ones.</summary>
    public int IdOf(GameObject item)
    {
        if (!ids.Contains(item)) ids.Add(item);
        return ids.IndexOf(item) + 1;
    }

    public GameObject ItemById(string id)
    {
        // A number past the end of the list throws ArgumentOutOfRangeException, which Run reports
        // as a bad command.
        GameObject item = ids[int.Parse(id) - 1];
        // A destroyed item still fills its slot but compares equal to null under the engine's ==
        // operator, so it is reported as gone.
        return item != null ? item : throw new InvalidOperationException("item " + id + " is gone");
    }

    /// <summary>The plug-in's boomboxes in the scene, by the name of their behaviour.</summary>
    public static IEnumerable<MonoBehaviour> Boomboxes() =>
        Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "HachimiBoombox");

    /// <summary>
    /// Reports every text under the energy readout's parent except the readout: one inside a
    /// RectMask2D as the sweep with the mask's width, the others by object name; then the labels
    /// drawn by the last frame's OnGUI.
    /// </summary>
    private void PrintHud()
    {
        foreach (TextMeshProUGUI line in EnergyText.transform.parent.GetComponentsInChildren<TextMeshProUGUI>())
        {
            if (line == EnergyText) continue;
            RectMask2D mask = line.GetComponentInParent<RectMask2D>();
            output.WriteLine(mask != null
                ? $"hud sweep: '{line.text}' {line.color} mask width {mask.GetComponent<RectTransform>().sizeDelta.x:F1}"
                : $"hud {line.name}: '{line.text}' {line.color}");
        }
        // GUI.LabelsDrawn is cleared before each frame's OnGUI pass, so these are the labels of
        // the last frame that ran.
        foreach (string label in GUI.LabelsDrawn) output.WriteLine("gui label: " + label);
    }

    /// <summary>
    /// Prints each boombox's playback, lyric, lights and audio host, then the purchases, the shop
    /// volumes left and the items standing on each attic volume.
    /// </summary>
    private void PrintState()
    {
        AudioSource[] sources = Object.FindObjectsOfType<AudioSource>();
        // dynamic reads the boombox's members by name at run time; a missing member throws inside
        // Run's try and is reported.
        foreach (dynamic box in Boomboxes())
        {
            MonoBehaviour behaviour = box;
            // The boombox's audio host is matched by name, a fixed prefix plus the boombox's
            // instance id; when there is none, the audio fields print empty.
            AudioSource audio = sources.FirstOrDefault(s => s.gameObject.name == "HachimiAudioHost_" + behaviour.GetInstanceID());
            Light l1 = box.light1, l2 = box.light2;
            Transform s1 = box.speaker1;
            output.WriteLine($"boombox {IdOf(behaviour.gameObject)} '{behaviour.gameObject.name}': playing={box.IsPlaying} title='{box.CurrentTrackTitle}' lyric='{box.CurrentLyric}'"
                + $" clip='{audio?.clip?.name}' time={audio?.time:F2} audio={audio?.isPlaying} volume={audio?.volume:F2} host={audio?.transform.position}"
                + $" light1={l1?.enabled}/{l1?.intensity:F3}/{l1?.color} light2={l2?.enabled}/{l2?.intensity:F3}/{l2?.color}"
                + $" speaker={s1?.localScale} forward={behaviour.transform.forward}");
        }
        StatsManager stats = StatsManager.instance;
        // Each purchased item with its count and its total, or 0 when the total has no entry.
        output.WriteLine("purchases: " + string.Join(", ", stats.itemsPurchased.Select(p => $"{p.Key}={p.Value} (total {stats.itemsPurchasedTotal.GetValueOrDefault(p.Key)})")));
        foreach (var pair in ShopManager.instance.secretItemVolumes)
            output.WriteLine($"shop {pair.Key} volumes left: {pair.Value.Count(v => v != null)}");
        foreach (Vector3 position in AtticVolumePositions)
        {
            // Items whose position lies within 0.01 units of the volume's, since the squared
            // distance is compared with 1e-4.
            var standing = Object.FindObjectsOfType<ItemAttributes>().Where(i => (i.transform.position - position).sqrMagnitude < 1e-4f);
            output.WriteLine($"attic volume at {position}: {string.Join(", ", standing.Select(i => i.gameObject.name))}");
        }
    }
}
