/*
 * Indexes the .ogg files in a plugin folder, names them from tracks.json, loads each one as an
 * AudioClip in a coroutine, and keeps a seeded shuffle of the catalog. Initialize must run first:
 * it registers the networked seed event, fills AllTracks, builds a first shuffle from the tick
 * count and starts clip loading. Per run, the master client or singleplayer picks a new seed in
 * ReshuffleForRun and sends it to the other clients, whose handler rebuilds the order from that
 * seed. The index helpers wrap any integer into the shuffled list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;

namespace WELVOTO.HachimiMusic.REPO
{
    public static class TrackLibrary
    {
        private static readonly List<TrackEntry> AllTracks = new List<TrackEntry>();
        private static readonly List<TrackEntry> ShuffledTracks = new List<TrackEntry>();
        /// <summary>
        /// Keys are file names compared case-insensitively, so a "Song.OGG" entry in tracks.json
        /// also matches song.ogg on disk.
        /// </summary>
        private static readonly Dictionary<string, string> TitleMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static REPOLib.Modules.NetworkedEvent seedEvent;
        private static int currentSeed = 0;
        private static bool hasSeed = false;
        /// <summary>
        /// Never reset, so any second call to Initialize returns at once, even one that follows an
        /// early return.
        /// </summary>
        private static bool loadingStarted = false;

        public static int CurrentSeed => currentSeed;
        public static bool IsLoaded { get; private set; } = false;
        /// <summary>
        /// Falls back to AllTracks when no shuffle exists; once Initialize has found files,
        /// BuildShuffle has already copied every entry, so both counts match.
        /// </summary>
        public static int TrackCount => ShuffledTracks.Count > 0 ? ShuffledTracks.Count : AllTracks.Count;

        public static void Initialize(MonoBehaviour runner, string pluginDir)
        {
            if (loadingStarted) return;
            loadingStarted = true;

            // Set up REPOLib network event
            seedEvent = new REPOLib.Modules.NetworkedEvent("WELVOTO_HachimiMusic_Seed", OnSeedEventReceived);

            // Load titles from tracks.json (tiny text file, no streaming needed)
            LoadTrackTitles(Path.Combine(pluginDir, "tracks.json"));

            // Index .ogg files (no loading yet)
            string dir = Path.Combine(pluginDir, "CustomBoomboxMusic");
            // A missing folder leaves zero tracks and starts no coroutine, so IsLoaded is set here
            // instead; the seed event is still registered.
            if (!Directory.Exists(dir))
            {
                Plugin.Log.LogWarning($"CustomBoomboxMusic directory not found: {dir}");
                IsLoaded = true;
                return;
            }

            string[] files = Directory.GetFiles(dir, "*.ogg", SearchOption.TopDirectoryOnly);
            // Sorting makes the order of AllTracks independent of how the file system lists files,
            // so clients holding the same files get the same shuffle from the same seed.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                // A missing or blank title falls back to the bare file name, so "intro.ogg"
                // becomes "intro".
                string title = TitleMap.TryGetValue(fileName, out string t) && !string.IsNullOrWhiteSpace(t)
                    ? t
                    : Path.GetFileNameWithoutExtension(file);

                AllTracks.Add(new TrackEntry
                {
                    FilePath = file,
                    FileName = fileName,
                    Title = title
                });
            }

            BuildShuffle(Environment.TickCount);
            Plugin.Log.LogInfo($"Found {AllTracks.Count} .ogg tracks in CustomBoomboxMusic.");

            runner.StartCoroutine(LoadAllClipsCoroutine());
        }

        private static void LoadTrackTitles(string jsonPath)
        {
            if (!File.Exists(jsonPath)) return;
            try
            {
                string json = File.ReadAllText(jsonPath);
                // Each brace pair that has no braces inside is searched separately for "title" and
                // "file" string values. Objects lacking either are skipped, and a later entry for
                // the same file overwrites an earlier one.
                foreach (Match m in System.Text.RegularExpressions.Regex.Matches(json, @"\{[^{}]*\}",
                    System.Text.RegularExpressions.RegexOptions.Singleline))
                {
                    Match titleMatch = System.Text.RegularExpressions.Regex.Match(m.Value, @"""title""\s*:\s*""((?:\\.|[^""])*)""");
                    Match fileMatch = System.Text.RegularExpressions.Regex.Match(m.Value, @"""file""\s*:\s*""((?:\\.|[^""])*)""");
                    if (!titleMatch.Success || !fileMatch.Success)
                        continue;

                    // Regex.Unescape resolves backslash escapes such as \" in the captured text.
                    string fileName = System.Text.RegularExpressions.Regex.Unescape(fileMatch.Groups[1].Value);
                    string title = System.Text.RegularExpressions.Regex.Unescape(titleMatch.Groups[1].Value);
                    TitleMap[fileName] = title;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to parse tracks.json: {ex.Message}"); }
        }

        private static IEnumerator LoadAllClipsCoroutine()
        {
            foreach (TrackEntry entry in AllTracks)
            {
                string uri = new System.Uri(entry.FilePath).AbsoluteUri;
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
                {
                    // Requests run one at a time, and each waits across frames until it finishes.
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                        if (clip != null)
                        {
                            clip.name = entry.Title;
                            entry.Clip = clip;
                        }
                    }
                    else
                    {
                        // A failed track stays in both lists with a null Clip, so GetTrack can
                        // return it.
                        Plugin.Log.LogWarning($"Failed to load track '{entry.FileName}': {req.error}");
                    }
                }
            }
            // Set after every file has been tried, whether or not some of them failed.
            IsLoaded = true;
            Plugin.Log.LogInfo($"Finished loading audio clips ({AllTracks.FindAll(t => t.Clip != null).Count}/{AllTracks.Count} ready).");
        }

        public static void ReshuffleForRun()
        {
            if (AllTracks.Count == 0) return;

            // Other clients do nothing here and wait for the seed to arrive through
            // OnSeedEventReceived.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                int newSeed = Guid.NewGuid().GetHashCode();
                BuildShuffle(newSeed);

                if (GameManager.Multiplayer() && seedEvent != null)
                {
                    // RaiseOthers skips the sender, which has already built its shuffle from this
                    // seed.
                    seedEvent.RaiseEvent(newSeed, REPOLib.Modules.NetworkingEvents.RaiseOthers, ExitGames.Client.Photon.SendOptions.SendReliable);
                }
            }
        }

        private static void OnSeedEventReceived(ExitGames.Client.Photon.EventData data)
        {
            // Payloads that are not an int are ignored.
            if (data.CustomData is int seed)
            {
                BuildShuffle(seed);
            }
        }

        public static void EnsureSeed(int seed)
        {
            // The first call always builds a shuffle. A repeated call with the current seed keeps
            // the order as it is.
            if (!hasSeed || currentSeed != seed)
            {
                BuildShuffle(seed);
            }
        }

        private static void BuildShuffle(int seed)
        {
            currentSeed = seed;
            hasSeed = true;
            ShuffledTracks.Clear();
            ShuffledTracks.AddRange(AllTracks);

            System.Random rng = new System.Random(currentSeed);
            // Fisher–Yates shuffle: with 3 tracks, i=2 swaps with j drawn from 0..2, then i=1
            // swaps with j drawn from 0..1.
            for (int i = ShuffledTracks.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (ShuffledTracks[i], ShuffledTracks[j]) = (ShuffledTracks[j], ShuffledTracks[i]);
            }
        }

        public static TrackEntry GetTrack(int index)
        {
            if (ShuffledTracks.Count == 0) return null;
            // The double modulo keeps negative indexes in range: with 5 tracks, -1 % 5 = -1, plus
            // 5 gives 4, and 4 % 5 = 4, the last track.
            int safeIndex = ((index % ShuffledTracks.Count) + ShuffledTracks.Count) % ShuffledTracks.Count;
            return ShuffledTracks[safeIndex];
        }

        public static int WrapIndex(int index)
        {
            if (ShuffledTracks.Count == 0) return 0;
            return ((index % ShuffledTracks.Count) + ShuffledTracks.Count) % ShuffledTracks.Count;
        }

        public static int GetRandomIndex(int excludeIndex)
        {
            // With one track, excluding index 0 would make the loop below run forever, so 0 or 1
            // tracks return 0 at once.
            if (ShuffledTracks.Count <= 1) return 0;
            int r;
            // Uses Unity's unseeded generator, not the shared seed, so each client picks
            // differently. An excludeIndex outside the range accepts the first draw.
            do { r = UnityEngine.Random.Range(0, ShuffledTracks.Count); } while (r == excludeIndex);
            return r;
        }
    }
}
