using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using WELVOTO.HachimiMusic.REPO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HachimiMusic.Tests;

/// <summary>
/// One started plug-in for the whole run, as TrackLibrary indexes once a process: the host's scene,
/// a BepInEx folder whose config asks for Volume 7 and one boombox granted into the next save, and
/// the loader started on it. The loader's LoadFrom hands back the HachimiMusic assembly that the
/// test run already loaded, so the plug-in finds its music under this test's data folder, beside
/// its own DLL.
/// </summary>
internal static class World
{
    public static readonly StringWriter Log = new StringWriter();
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "hachimi-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ConfigPath = Path.Combine(Folder, "config", Plugin.PluginGuid + ".cfg");
    public static readonly GameHost Host;

    static World()
    {
        Console.SetOut(Log);
        Directory.CreateDirectory(Path.Combine(Folder, "plugins"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "HachimiMusic.dll"), Path.Combine(Folder, "plugins", "HachimiMusic.dll"));
        File.WriteAllText(ConfigPath, "[Audio]\nVolume = 7\n\n[Testing]\nGrantOneInSave = true\n");
        Host = new GameHost(Log);
        Chainloader.Start(Folder);
        Run("items");
    }

    /// <summary>Runs host commands and returns what they printed.</summary>
    public static string Run(params string[] commands)
    {
        int start = Log.GetStringBuilder().Length;
        foreach (string command in commands) Host.Run(command);
        return Log.GetStringBuilder().ToString(start, Log.GetStringBuilder().Length - start);
    }

    /// <summary>A fresh scene for the next test: no boomboxes, nothing held, single player.</summary>
    public static void Reset()
    {
        foreach (HachimiBoombox box in HachimiBoombox.ActiveBoomboxes.ToArray()) UnityEngine.Object.Destroy(box.gameObject);
        PhysGrabber.instance.GrabEnd();
        PhysGrabber.instance.LookAt(null);
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        SemiFunc.PhotosensitivitySetting = false;
        Run("move 0 0 0", "wait 3.1");
    }

    /// <summary>Spawns registered item n (1: 基米之声, 2: 困の音箱, 3: infinity音箱) and returns its id.</summary>
    public static string Spawn(int n) => Regex.Match(Run("spawn " + n), @"spawned (\d+)").Groups[1].Value;

    public static HachimiBoombox Box(string id) => Host.ItemById(id).GetComponent<HachimiBoombox>();

    public static AudioSource Audio(string id) => Audio(Box(id));

    public static AudioSource Audio(HachimiBoombox box) =>
        UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.gameObject.name == "HachimiAudioHost_" + box.GetInstanceID());

    /// <summary>Sends, as the host would, a seed that puts these tracks first in their categories.</summary>
    public static void FirstTracks(params (string Category, string Title)[] firsts)
    {
        int seed = Enumerable.Range(1, 1000).First(s =>
        {
            TrackLibrary.EnsureSeed(s);
            return firsts.All(f => TrackLibrary.GetTrack(f.Category, 0).Title == f.Title);
        });
        Run("event WELVOTO_HachimiMusic_Seed " + seed);
    }

    private static int atticCount;

    /// <summary>The shop of a new level: two fresh attic volumes and these candidates, nothing bought.</summary>
    public static List<ItemVolume> FreshAttic(params Item[] candidates)
    {
        var volumes = new List<ItemVolume>();
        for (int i = 0; i < 2; i++)
        {
            var volume = new GameObject("Attic Volume", typeof(ItemVolume));
            volume.transform.position = new Vector3(20f + atticCount++, 3f, 5f);
            volumes.Add(volume.GetComponent<ItemVolume>());
        }
        ShopManager.instance.secretItemVolumes[SemiFunc.itemSecretShopType.shop_attic] = volumes;
        ShopManager.instance.potentialSecretItems[SemiFunc.itemSecretShopType.shop_attic] = candidates.ToList();
        StatsManager.instance.itemsPurchased.Clear();
        return volumes;
    }

    /// <summary>The HUD lines now shown, by object name.</summary>
    public static TMPro.TextMeshProUGUI Hud(string name) =>
        Host.EnergyText.transform.parent.GetComponentsInChildren<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == name);
}
