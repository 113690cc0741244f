using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using WELVOTO.HachimiMusic.REPO;
using Xunit;

namespace HachimiMusic.Tests;

/// <summary>One short test a job of shared/JOBS.md, through the host's commands.</summary>
public class Jobs
{
    private const string Sleepy = "困の音箱";

    [Fact]
    public void J1_Start_BindsSettingsReadsThemBackAndPatches()
    {
        _ = World.Host;
        string cfg = File.ReadAllText(World.ConfigPath);
        // Volume 7 was read back from the file and clamped to 2.
        Assert.Contains("Volume = 2\n", cfg);
        foreach (string line in new[] { "[Controls]", "RandomTrackKey = R", "PreviousTrackKey = PageUp", "NextTrackKey = PageDown", "VolumeDownKey = Minus",
                     "VolumeUpKey = Equals", "Price = 1000", "MaxAmount = 3", "MaxAmountInShop = 1", "SpawnTestKey = F9" })
            Assert.Contains(line, cfg);
        Assert.Contains("v1.0.0 loaded.", World.Log.ToString());
        Assert.Equal(new[] { "ChangeLevel", "GrabTorqueGet", "LoadGame", "LoadItemsFromFolder", "ShopPopulateItemVolumes" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Fact]
    public void J2_Library_IndexesEachCategoryUnderItsTitles()
    {
        _ = World.Host;
        Assert.Contains("Indexed 5 .ogg tracks across 3 boomboxes", World.Log.ToString());
        // The loose .ogg in the music folder's root joins 基米之声; the folder sits below the plug-in's.
        Assert.Equal(new[] { "Bass \"Drop\" 基", "loose" }, Titles("基米之声"));
        Assert.Equal(new[] { "Tone A", "b", "c" }, Titles(Sleepy));
        Assert.Empty(Titles("infinity音箱"));
    }

    internal static string[] Titles(string category) =>
        Enumerable.Range(0, TrackLibrary.GetTrackCount(category)).Select(i => TrackLibrary.GetTrack(category, i).Title).OrderBy(t => t, System.StringComparer.Ordinal).ToArray();

    [Fact]
    public void J3_Registration_BuildsThreeBoomboxesFromTheTemplate()
    {
        _ = World.Host;
        Assert.Equal(new[] { "基米之声", Sleepy, "infinity音箱" }, BoomboxPrefabBuilder.RegisteredItems.Select(i => i.itemName));
        Assert.Equal(BoomboxPrefabBuilder.RegisteredItems, Items.RegisteredItems);
        foreach (Item item in BoomboxPrefabBuilder.RegisteredItems)
        {
            Assert.Same(item, StatsManager.instance.itemDictionary[item.name]);
            Assert.Equal(1000f, item.value.valueMin);
            Assert.Equal(3, item.maxAmount);
            GameObject prefab = item.prefab.Prefab;
            Assert.Equal(4, prefab.GetComponent<ItemAttributes>().icon.texture.width);
            Assert.Same(prefab.GetComponent<ItemAttributes>().icon, prefab.GetComponent<ItemEquippable>().ItemIcon);
            Assert.False(prefab.GetComponent<ItemToggle>().autoTurnOffWhenEquipped);
            Assert.Null(prefab.GetComponent<ItemTracker>());
            var box = prefab.GetComponent<HachimiBoombox>();
            Assert.Equal(new[] { "cylinder", "cylinder_1" }, new[] { box.speaker1.name, box.speaker2.name });
            Assert.Equal(new[] { "CassetteLight1", "CassetteLight2" }, new[] { box.light1.name, box.light2.name });
            Assert.Same(box.speaker1, prefab.transform.Find("BoomboxVisual/cylinder"));
        }
        // The template item and its prefab stay as they were.
        Assert.Equal("Tracker", World.Host.TemplateItem.itemName);
        Assert.NotNull(World.Host.TemplateItem.prefab.Prefab.GetComponent<ItemTracker>());
    }

    [Fact]
    public void J4_Playback_StreamsFollowsAdvancesAndStops()
    {
        World.Reset();
        string id = World.Spawn(1);
        World.Run("toggle " + id, "wait 0.5");
        HachimiBoombox box = World.Box(id);
        AudioSource audio = World.Audio(id);
        Assert.True(audio.isPlaying);
        Assert.Equal(box.CurrentTrackTitle, audio.clip.name);
        Assert.InRange(audio.time, 0.4f, 0.55f);
        Assert.Equal(2f, audio.volume);
        Assert.Equal(box.transform.position, audio.transform.position);

        World.Run("equip " + id);
        Assert.Equal(World.Host.Player.transform.position + Vector3.up * 1.1f, audio.transform.position);

        string first = box.CurrentTrackTitle;
        World.Run("wait " + (audio.clip.length - audio.time + 0.6f).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Assert.NotEqual(first, box.CurrentTrackTitle);
        Assert.True(audio.isPlaying);
        Assert.Equal(box.CurrentTrackTitle, audio.clip.name);

        World.Run("toggle " + id);
        Assert.False(audio.isPlaying);
        Assert.False(box.IsPlaying);
    }

    [Fact]
    public void J5_Hotkeys_SwitchTracksAndVolumeOnTheCarriedBoombox()
    {
        World.Reset();
        string id = World.Spawn(2);
        World.Run("event WELVOTO_HachimiMusic_Seed 11", "equip " + id, "toggle " + id);
        HachimiBoombox box = World.Box(id);
        string Track(int i) => TrackLibrary.GetTrack(Sleepy, i).Title;
        Assert.Equal(Track(0), box.CurrentTrackTitle);
        World.Run("key PageDown");
        Assert.Equal(Track(1), box.CurrentTrackTitle);
        World.Run("key PageUp", "key PageUp");
        Assert.Equal(Track(2), box.CurrentTrackTitle);
        World.Run("key R");
        Assert.NotEqual(Track(2), box.CurrentTrackTitle);
        World.Run("key Minus");
        Assert.Equal(1.9f, World.Audio(id).volume);
        World.Run("key Equals", "key Equals");
        Assert.Equal(2f, World.Audio(id).volume);

        string title = box.CurrentTrackTitle;
        World.Run("toggle " + id, "key PageDown");
        Assert.Equal(title, box.CurrentTrackTitle);
    }

    [Fact]
    public void J6_Hud_ShowsTitleLyricSweepVolumeAndTheIdleName()
    {
        World.Reset();
        World.FirstTracks((Sleepy, "Tone A"));
        string id = World.Spawn(2);
        World.Run("grab " + id, "toggle " + id, "wait 0.8");
        Assert.Equal("正在播放: Tone A", World.Hud("HachimiSongHUD").text);
        Assert.Equal("chorus", World.Hud("HachimiLyricHUD").text);
        Assert.Equal("chorus", World.Hud("HachimiLyricHighlight").text);
        Assert.InRange(((RectTransform)World.Hud("HachimiLyricHighlight").transform.parent).sizeDelta.x, 1f, World.Hud("HachimiLyricHUD").GetPreferredValues("chorus").x);

        World.Run("key Minus");
        Assert.Equal("音量: 190%", World.Hud("HachimiVolumeHUD").text);

        World.Run("toggle " + id);
        Assert.Equal("音响: 困の音箱", World.Hud("HachimiSongHUD").text);
        Assert.Equal(World.Box(id).AccentColor, World.Hud("HachimiSongHUD").color);
        Assert.Null(World.Hud("HachimiLyricHUD"));

        World.Run("release " + id, "wait 3.1");
        Assert.Null(World.Hud("HachimiSongHUD"));
        Assert.Null(World.Hud("HachimiVolumeHUD"));
    }

    [Fact]
    public void J7_Visuals_PulseWithTheBassAndFadeWhenStopped()
    {
        World.Reset();
        World.FirstTracks(("基米之声", "Bass \"Drop\" 基"), (Sleepy, "Tone A"));
        string bass = World.Spawn(1), high = World.Spawn(2);
        World.Run("toggle " + bass, "toggle " + high, "grab " + bass, "wait 0.8");
        Assert.Equal(1.15f, PhysGrabber.instance.MinimumGrabDistanceOverride);
        float bassPeak = 0f, highPeak = 0f, scalePeak = 0f;
        for (int frame = 0; frame < 24; frame++)
        {
            GameHost.Frames(1);
            bassPeak = Mathf.Max(bassPeak, World.Box(bass).light1.intensity);
            highPeak = Mathf.Max(highPeak, World.Box(high).light1.intensity);
            scalePeak = Mathf.Max(scalePeak, World.Box(bass).speaker1.localScale.x);
        }
        Assert.True(bassPeak > 0.15f, "bass light peak " + bassPeak);
        Assert.True(highPeak < 0.1f, "treble light peak " + highPeak);
        Assert.True(scalePeak > 1.005f, "speaker scale peak " + scalePeak);

        World.Run("photosensitive on", "wait 0.5");
        Assert.Equal(0.5f * Mathf.Lerp(0.19f, 0.53f, 0.28f), World.Box(bass).light1.intensity, 3);

        World.Run("toggle " + bass, "wait 1.5");
        Assert.False(World.Box(bass).light1.enabled);
        Assert.Equal(1f, World.Box(bass).speaker1.localScale.x, 3);
    }

    [Fact]
    public void J8_Holding_TurnsTheBoomboxAlongTheHoldersLineOfSight()
    {
        World.Reset();
        string id = World.Spawn(1);
        World.Run("grab " + id);
        Transform box = World.Host.ItemById(id).transform;
        float sin = (float)System.Math.Sin(System.Math.PI / 18), cos = (float)System.Math.Cos(System.Math.PI / 18);
        AssertClose(new Vector3(0f, -sin, cos), box.forward);
        World.Run("move 3 0 1.2");
        AssertClose(new Vector3(-cos, -sin, 0f), box.forward);
    }

    internal static void AssertClose(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    [Fact]
    public void J9_Multiplayer_SendsTrackVolumeJoinAndSeed()
    {
        World.Reset();
        World.Run("mp on", "master on");
        string id = World.Spawn(2);
        Assert.Contains("RPC RPC_SyncTrack to All on view", World.Run("toggle " + id));
        Assert.True(World.Box(id).IsPlaying);
        Assert.Contains("RPC RPC_SetVolume to All on view", World.Run("equip " + id, "key Minus"));
        Assert.Equal(1.9f, World.Audio(id).volume);
        Assert.Matches(@"RPC RPC_SyncTrack to player #\d+ Guest on view \d+: \(\d+, -?\d+, [0-9.]+, 1\.9\)", World.Run("wait 0.3", "join"));
        Assert.Matches(@"RPC RPC_SetVolume to player #\d+ Guest on view \d+: \(1\.9\)", World.Run("toggle " + id, "join"));

        string sent = System.Text.RegularExpressions.Regex.Match(World.Run("level"), @"\[Photon\] event \d+ sent to Others \(reliable: True\): (-?\d+)").Groups[1].Value;
        Assert.Equal(TrackLibrary.CurrentSeed.ToString(), sent);
        World.Run("event WELVOTO_HachimiMusic_Seed 42");
        Assert.Equal(42, TrackLibrary.CurrentSeed);

        // A joiner's copy of a playing boombox wakes with its toggle on and its clip not loaded;
        // then the host's sync arrives with the position.
        World.FirstTracks((Sleepy, "Tone A"));
        World.Run("master off", "toggle " + id);
        TrackLibrary.GetTrack(Sleepy, 0).Clip = null;
        HachimiBoombox joined = Object.Instantiate(World.Box(id), Vector3.zero, Quaternion.identity);
        joined.photonView.RPC("RPC_SyncTrack", Photon.Pun.RpcTarget.All, 0, TrackLibrary.CurrentSeed, 1f, 1.9f);
        World.Run("wait 0.1");
        AudioSource joinedAudio = World.Audio(joined);
        Assert.True(joinedAudio.isPlaying);
        Assert.InRange(joinedAudio.time, 1f, 1.15f);

        // A client's boombox that is off gets the sync, then sees its toggle switch on.
        World.Run("toggle " + id);
        World.Box(id).photonView.RPC("RPC_SyncTrack", Photon.Pun.RpcTarget.All, 0, TrackLibrary.CurrentSeed, 1f, 1.9f);
        World.Run("toggle " + id);
        Assert.InRange(World.Audio(id).time, 1f, 1.1f);
    }

    [Fact]
    public void J10_SecretShop_PlacesOneBoomboxInTheFirstAtticVolume()
    {
        World.Reset();
        Item boombox = BoomboxPrefabBuilder.RegisteredItem;
        List<ItemVolume> volumes = World.FreshAttic(boombox, World.Host.TemplateItem);
        ItemVolume first = volumes[0];
        Vector3 firstPosition = first.transform.position, secondPosition = volumes[1].transform.position;
        Assert.Contains("Guaranteed Hachimi Boombox spawned in shop secret room", World.Run("shop"));
        Assert.False(first);
        Assert.Single(ShopManager.instance.secretItemVolumes[SemiFunc.itemSecretShopType.shop_attic]);
        Assert.DoesNotContain(boombox, ShopManager.instance.potentialSecretItems[SemiFunc.itemSecretShopType.shop_attic]);
        Assert.Equal(firstPosition, Assert.Single(HachimiBoombox.ActiveBoomboxes).transform.position);
        Assert.Contains(Object.FindObjectsOfType<ItemTracker>(), t => (t.transform.position - secondPosition).sqrMagnitude < 1e-6f);
    }

    [Fact]
    public void J11_Testing_SpawnKeyAndOneBoomboxGrantedIntoTheSave()
    {
        World.Reset();
        World.Run("key F9");
        Assert.Equal(new Vector3(0f, 1.6f, 1.2f), Assert.Single(HachimiBoombox.ActiveBoomboxes).transform.position);
        Assert.Equal(new[] { "已在前方生成一个 Hachimi Boombox" }, GUI.LabelsDrawn);
        World.Run("wait 3.1");
        Assert.Empty(GUI.LabelsDrawn);

        Assert.Contains("Granted 1 'Item Hachimi Boombox' into the loaded save's truck.", World.Run("loadgame"));
        Assert.Equal(1, StatsManager.instance.itemsPurchased["Item Hachimi Boombox"]);
        Assert.Contains("GrantOneInSave = false", File.ReadAllText(World.ConfigPath));
        Assert.DoesNotContain("Granted", World.Run("loadgame"));
        Assert.Empty(StatsManager.instance.itemsPurchased);
    }
}
