/*
 * A plain stand-in of the game the plug-in runs in: its managers, items and player parts in the
 * global namespace, with only what the plug-in and the host example call. Methods the plug-in
 * patches are plain methods with bodies, kept from inlining so that Harmony's patches take.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public static class SemiFunc
{
    public enum itemSecretShopType { None, Normal, shop_attic }
    public enum itemType { item_upgrade, drone, orb, cart, item, gameObject }
    public enum itemVolume { small, medium, large }

    /// <summary>The player's photosensitivity setting, set by the host.</summary>
    public static bool PhotosensitivitySetting;

    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    public static bool Photosensitivity() => PhotosensitivitySetting;
}

public class GameManager : MonoBehaviour
{
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Item : ScriptableObject
{
    public enum Status { Active, Disabled }

    public Status status;
    public bool disabled;
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public string emojiIcon;
    public SemiFunc.itemVolume itemVolume;
    public Color colorPreset;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public int minPlayerCount;
    public bool maxPurchase;
    public bool physicalItem = true;
    public Value value;
    public PrefabRef prefab;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool autoTurnOffWhenEquipped = true;
    public bool playSound;
}

public class ItemEquippable : MonoBehaviour
{
    public Sprite ItemIcon;
    private PlayerAvatar owner;

    public bool IsEquipped() => owner != null;

    public PlayerAvatar GetOwnerPlayerAvatar() => owner;

    /// <summary>Into a player's inventory (null takes it out).</summary>
    public void Equip(PlayerAvatar player) => owner = player;
}

public class ItemVolume : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    private void Awake() => instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private float InputDisableTimer;

    private void Awake() => instance = this;

    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);

    private void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.deltaTime;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool isLocal;
    public PlayerAvatar playerAvatar;
    private PhysGrabObject grabbedPhysGrabObject;
    private PhysGrabObject currentlyLookingAtPhysGrabObject;
    private float minimumGrabDistanceOverride;
    private float overrideFrameTime = -1f;

    private void Awake()
    {
        if (isLocal) instance = this;
    }

    /// <summary>The override set this frame, or null when none was.</summary>
    public float? MinimumGrabDistanceOverride => overrideFrameTime == Time.time ? minimumGrabDistanceOverride : (float?)null;

    public void OverrideMinimumGrabDistance(float distance)
    {
        minimumGrabDistanceOverride = distance;
        overrideFrameTime = Time.time;
    }

    public void LookAt(PhysGrabObject target) => currentlyLookingAtPhysGrabObject = target;

    public void GrabStart(PhysGrabObject target)
    {
        GrabEnd();
        grabbedPhysGrabObject = target;
        target.grabbed = true;
        target.playerGrabbing.Add(this);
    }

    public void GrabEnd()
    {
        if (grabbedPhysGrabObject == null) return;
        grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject.grabbed = grabbedPhysGrabObject.playerGrabbing.Count > 0;
        grabbedPhysGrabObject = null;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;

    /// <summary>While grabbed, each holder asks for a target once a frame, starting from the
    /// current forward and up, and the object turns to the target it ends with.</summary>
    private void Update()
    {
        centerPoint = transform.position;
        if (!grabbed) return;
        foreach (PhysGrabber player in playerGrabbing.ToArray())
            GrabTorqueGet(player, transform.forward, transform.up);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GrabTorqueGet(PhysGrabber player, Vector3 worldForward, Vector3 worldUp)
    {
        transform.rotation = Quaternion.LookRotation(worldForward, worldUp);
        return Vector3.zero;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();

    private void Awake() => instance = this;

    /// <summary>Fills the dictionary with the items under the Resources path "Items".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (Item item in Resources.LoadAll<Item>("Items"))
            itemDictionary[item.name] = item;
    }

    /// <summary>Loads a fresh save: its purchases are empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> playerNames)
    {
        itemsPurchased.Clear();
        itemsPurchasedTotal.Clear();
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        if (_completedLevel) levelsCompleted++;
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>> secretItemVolumes = new Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>>();
    public Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemSecretShopType, List<Item>>();
    public Transform itemRotateHelper;

    private void Awake() => instance = this;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;

    private class ItemSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
    }

    public void ShopPopulateItemVolumes() => ShopPopulateItemVolumes(new List<ItemSpawn>());

    /// <summary>Fills each remaining secret volume from its candidates, then spawns every pending item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShopPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        ShopManager shop = ShopManager.instance;
        foreach (var pair in shop.secretItemVolumes)
        {
            if (!shop.potentialSecretItems.TryGetValue(pair.Key, out List<Item> candidates)) continue;
            foreach (ItemVolume volume in pair.Value)
            {
                if (volume == null || candidates.Count == 0) continue;
                Item item = candidates[0];
                candidates.RemoveAt(0);
                _spawns.Add(new ItemSpawn { prefab = item.prefab, position = volume.transform.position, rotation = volume.transform.rotation * item.spawnRotationOffset });
            }
        }
        foreach (ItemSpawn spawn in _spawns) ItemSpawnApply(spawn);
    }

    private void ItemSpawnApply(ItemSpawn spawn)
    {
        if (spawn.prefab?.Prefab != null) Instantiate(spawn.prefab.Prefab, spawn.position, spawn.rotation);
    }
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;

    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() => instance = this;
}

public class ValuableBoombox : MonoBehaviour
{
    public Transform speaker1;
    public Transform speaker2;
    public Light light1;
    public Light light2;
}

public class ItemTracker : MonoBehaviour { }
public class ItemWalkieTalkie : MonoBehaviour { }
public class ItemRubberDuck : MonoBehaviour { }
public class ItemBattery : MonoBehaviour { }
public class ItemLight : MonoBehaviour { }
public class ItemHealthPack : MonoBehaviour { }
public class ItemDrone : MonoBehaviour { }
public class ItemOrb : MonoBehaviour { }
public class BatteryVisualLogic : MonoBehaviour { }
