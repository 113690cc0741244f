/*
 * Indexes .ogg files from three category folders into playlist buckets, attaching display titles
 * from tracks.json and timed lyrics from matching .lrc files. Audio is not loaded up front;
 * RequestStreamClip streams a single clip on demand through a coroutine on the plugin object. Each
 * bucket keeps the files in sorted order plus a shuffled copy built from a shared integer seed.
 * The host picks a new seed on each level change and sends it to other players through a networked
 * event, so every player who has the same files ends up with the same track order for each
 * category.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace WELVOTO.HachimiMusic.REPO
{
    public static class TrackLibrary
    {
        /// <summary>
        /// Coroutine host set in Initialize; while it is null RequestStreamClip does nothing.
        /// </summary>
        private static MonoBehaviour _runner;

        /// <summary>
        /// Folder names under the audio root and also the category keys callers pass in; lookups
        /// ignore case.
        /// </summary>
        public static readonly string[] CategoryKeys = new[] { "基米之声", "困の音箱", "infinity音箱" };
        private static readonly Dictionary<string, PlaylistBucket> Buckets = new Dictionary<string, PlaylistBucket>(StringComparer.OrdinalIgnoreCase);

        public static int CurrentSeed => currentSeed;
        public static bool IsLoaded { get; private set; }

        // Network sync event
        private static NetworkedEvent seedEvent;
        /// <summary>
        /// The seed that produced the current shuffle; hasSeed stays false until the first
        /// ApplySeed, which lets EnsureSeed tell an unset seed from a seed of 0.
        /// </summary>
        private static int currentSeed;
        private static bool hasSeed;

        private static readonly Dictionary<string, string> TitleMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Compiled LRC parser regex - matches [mm:ss.xx] or [mm:ss:xx] patterns
        private static readonly Regex LrcTimeRegex = new Regex(@"\[(\d{1,3}):(\d{1,2})(?:[\.:](\d{1,3}))?\]", RegexOptions.Compiled);
        private static bool loadingStarted;

        /// <summary>
        /// Runs once; later calls return early. Titles are loaded before folders are scanned,
        /// because each track's title is settled at scan time.
        /// </summary>
        public static void Initialize(MonoBehaviour runner, string pluginDir)
        {
            if (loadingStarted) return;
            loadingStarted = true;

            _runner = runner;

            // Register networked seed sync event
            seedEvent = new NetworkedEvent("WELVOTO_HachimiMusic_Seed", OnSeedEventReceived);

            foreach (string key in CategoryKeys)
            {
                Buckets[key] = new PlaylistBucket();
            }

            string audioRoot = Path.Combine(pluginDir, "CustomBoomboxMusic");
            // If the music folder is not directly beside the DLL, the first folder with that name
            // found anywhere below the plugin directory is used.
            if (!Directory.Exists(audioRoot) && Directory.Exists(pluginDir))
            {
                string[] matches = Directory.GetDirectories(pluginDir, "CustomBoomboxMusic", SearchOption.AllDirectories);
                if (matches.Length > 0) audioRoot = matches[0];
            }

            string tracksJsonPath = Path.Combine(pluginDir, "tracks.json");
            // Falls back to a tracks.json in the parent of the music folder when none sits beside
            // the DLL.
            if (!File.Exists(tracksJsonPath) && Directory.Exists(audioRoot))
            {
                string parentJson = Path.Combine(Path.GetDirectoryName(audioRoot) ?? pluginDir, "tracks.json");
                if (File.Exists(parentJson)) tracksJsonPath = parentJson;
            }
            LoadTrackTitles(tracksJsonPath);

            if (!Directory.Exists(audioRoot))
            {
                Plugin.Log.LogWarning("CustomBoomboxMusic directory not found: " + audioRoot);
                // Marked loaded even with no music folder, leaving every bucket empty.
                IsLoaded = true;
                return;
            }

            int scannedCount = 0;
            foreach (string key in CategoryKeys)
            {
                string sub = Path.Combine(audioRoot, key);
                if (Directory.Exists(sub))
                {
                    scannedCount += ScanFolderIntoBucket(sub, Buckets[key]);
                }
            }

            string[] rootOggs = Directory.GetFiles(audioRoot, "*.ogg", SearchOption.TopDirectoryOnly);
            if (rootOggs.Length > 0)
            {
                // Loose .ogg files in the root of the music folder are added to the first
                // category's bucket.
                scannedCount += ScanFolderIntoBucket(audioRoot, Buckets["基米之声"]);
            }

            // Gives an initial local shuffle; the host's seed replaces it later through
            // ReshuffleForRun or the network event.
            ApplySeed(Environment.TickCount);
            IsLoaded = true;
            Plugin.Log.LogInfo($"Indexed {scannedCount} .ogg tracks across 3 boomboxes (streaming on-demand).");
        }

        /// <summary>
        /// Adds one entry per .ogg file directly in dir, with no recursion. Files are sorted by
        /// name so the unshuffled order is the same on every machine, and that shared starting
        /// order is what the seeded shuffle depends on.
        /// </summary>
        private static int ScanFolderIntoBucket(string dir, PlaylistBucket bucket)
        {
            string[] oggs = Directory.GetFiles(dir, "*.ogg", SearchOption.TopDirectoryOnly);
            Array.Sort(oggs, StringComparer.OrdinalIgnoreCase);
            foreach (string p in oggs)
            {
                string fn = Path.GetFileName(p);
                string baseName = Path.GetFileNameWithoutExtension(p);
                // A title from tracks.json wins when present and not blank; otherwise the file
                // name without extension is used.
                string title = TitleMap.TryGetValue(fn, out string mapped) && !string.IsNullOrWhiteSpace(mapped) ? mapped : baseName;

                TrackEntry entry = new TrackEntry
                {
                    FilePath = p,
                    FileName = fn,
                    Title = title
                };

                // Lyrics come from an .lrc file with the same base name in the same folder.
                string lrcPath = Path.Combine(dir, baseName + ".lrc");
                if (File.Exists(lrcPath))
                {
                    ParseLrcFile(lrcPath, entry.Lyrics);
                }

                bucket.All.Add(entry);
            }
            return oggs.Length;
        }

        /// <summary>
        /// Adds one LyricLine per timestamp, sorts the lines by time and merges lines that share a
        /// timestamp. Any exception is logged as a warning instead of being thrown.
        /// </summary>
        private static void ParseLrcFile(string lrcPath, List<LyricLine> output)
        {
            try
            {
                string[] allLines = File.ReadAllLines(lrcPath, Encoding.UTF8);
                foreach (string rawLine in allLines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;

                    MatchCollection timeMatches = LrcTimeRegex.Matches(rawLine);
                    // Lines without a time tag, such as blank lines or metadata tags made of
                    // letters, are skipped.
                    if (timeMatches.Count == 0) continue;

                    // The lyric text is whatever follows the last time tag, so a line carrying
                    // several tags gives the same text to each of those times.
                    int textStartIdx = timeMatches[timeMatches.Count - 1].Index + timeMatches[timeMatches.Count - 1].Length;
                    string textContent = rawLine.Substring(textStartIdx).Trim();

                    foreach (Match tm in timeMatches)
                    {
                        if (!int.TryParse(tm.Groups[1].Value, out int mins)) continue;
                        if (!int.TryParse(tm.Groups[2].Value, out int secs)) continue;

                        float fracSecs = 0f;
                        if (tm.Groups[3].Success)
                        {
                            string frac = tm.Groups[3].Value;
                            // The fraction digits are read as decimal places: 5 becomes 0.5, 30
                            // becomes 0.30 and 300 becomes 0.300; the invariant culture keeps the
                            // dot as the decimal separator whatever the system locale.
                            if (float.TryParse("0." + frac, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fVal))
                            {
                                fracSecs = fVal;
                            }
                        }

                        float totalTime = mins * 60f + secs + fracSecs;
                        output.Add(new LyricLine { TimeSeconds = totalTime, Text = textContent });
                    }
                }

                // Sort chronologically
                output.Sort((a, b) => a.TimeSeconds.CompareTo(b.TimeSeconds));

                // Merge duplicates happening near-simultaneously (bilingual support)
                for (int i = output.Count - 1; i > 0; i--)
                {
                    // Walking backwards, any line within 0.02 seconds of the one before it is
                    // folded into that earlier line with a newline, so two languages at one time
                    // show as one two-row lyric; an empty duplicate is simply dropped.
                    if (Math.Abs(output[i].TimeSeconds - output[i - 1].TimeSeconds) < 0.02f)
                    {
                        if (!string.IsNullOrEmpty(output[i].Text))
                        {
                            output[i - 1].Text = string.IsNullOrEmpty(output[i - 1].Text)
                                ? output[i].Text
                                : output[i - 1].Text + "\n" + output[i].Text;
                        }
                        output.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to parse LRC '{lrcPath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Reads tracks.json with regular expressions instead of a JSON library: each brace pair
        /// that contains no nested braces is treated as one entry, and it counts only if it has
        /// both a string "title" and a string "file".
        /// </summary>
        private static void LoadTrackTitles(string jsonPath)
        {
            if (!File.Exists(jsonPath)) return;
            try
            {
                string text = File.ReadAllText(jsonPath);
                var entries = Regex.Matches(text, "\\{[^{}]*\\}", RegexOptions.Singleline);
                foreach (Match m in entries)
                {
                    var titleMatch = Regex.Match(m.Value, "\"title\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
                    var fileMatch = Regex.Match(m.Value, "\"file\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
                    if (titleMatch.Success && fileMatch.Success)
                    {
                        // Escape sequences in the values are undone with Regex.Unescape; a
                        // repeated file name keeps the last title found.
                        string fileName = Regex.Unescape(fileMatch.Groups[1].Value);
                        string title = Regex.Unescape(titleMatch.Groups[1].Value);
                        TitleMap[fileName] = title;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to parse tracks.json: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts at most one load per entry: nothing happens when the clip already exists, a load
        /// is running, or Initialize has not set the runner.
        /// </summary>
        public static void RequestStreamClip(TrackEntry entry)
        {
            if (entry == null || entry.Clip != null || entry.IsLoading || _runner == null) return;
            entry.IsLoading = true;
            _runner.StartCoroutine(LoadSingleClipCoroutine(entry));
        }

        private static IEnumerator LoadSingleClipCoroutine(TrackEntry entry)
        {
            // Turns the local path into a file URI so UnityWebRequest can read it.
            string uri = new Uri(entry.FilePath).AbsoluteUri;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                if (req.downloadHandler is DownloadHandlerAudioClip handler)
                {
                    // Streaming lets playback start without decoding the whole file into memory.
                    handler.streamAudio = true;
                }

                yield return req.SendWebRequest();

                // The flag is cleared whatever the result, so after a failure Clip stays null and
                // a later request can try again.
                entry.IsLoading = false;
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
                    Plugin.Log.LogWarning($"Failed to stream track '{entry.FileName}': {req.error}");
                }
            }
        }

        /// <summary>
        /// Only the host or a single player makes a new seed; other players wait for the broadcast.
        /// </summary>
        public static void ReshuffleForRun()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                int newSeed = Guid.NewGuid().GetHashCode();
                ApplySeed(newSeed);

                // Broadcast to clients if multiplayer
                if (GameManager.Multiplayer() && seedEvent != null)
                {
                    // RaiseOthers leaves the host out, since it has already applied the seed
                    // above; reliable delivery keeps the seed from being lost.
                    seedEvent.RaiseEvent(newSeed, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
                }
            }
        }

        private static void OnSeedEventReceived(EventData data)
        {
            // Payloads that are not an int are ignored.
            if (data.CustomData is int receivedSeed)
            {
                ApplySeed(receivedSeed);
            }
        }

        /// <summary>
        /// Reshuffles only when no seed has been applied yet or the given seed differs from the
        /// current one, so repeated calls with the same seed cost nothing.
        /// </summary>
        public static void EnsureSeed(int seed)
        {
            if (!hasSeed || currentSeed != seed) ApplySeed(seed);
        }

        /// <summary>
        /// A new System.Random from the same seed yields the same sequence, and the categories are
        /// always shuffled in CategoryKeys order from one shared generator, so equal seeds and
        /// equal file lists give equal playlists.
        /// </summary>
        private static void ApplySeed(int seed)
        {
            currentSeed = seed;
            hasSeed = true;
            var rng = new System.Random(currentSeed);
            foreach (string key in CategoryKeys)
            {
                if (!Buckets.TryGetValue(key, out var bucket)) continue;

                bucket.Shuffled.Clear();
                bucket.Shuffled.AddRange(bucket.All);

                // Multiplayer Fisher-Yates using seeded RNG to guarantee exact host-to-client track ordering match
                for (int i = bucket.Shuffled.Count - 1; i > 0; i--)
                {
                    // Fisher-Yates: j is drawn from 0 to i inclusive, so every position, including
                    // staying in place, is possible.
                    int j = rng.Next(i + 1);
                    (bucket.Shuffled[i], bucket.Shuffled[j]) = (bucket.Shuffled[j], bucket.Shuffled[i]);
                }
            }
        }

        public static int GetTrackCount(string category)
        {
            if (string.IsNullOrEmpty(category) || !Buckets.TryGetValue(category, out var bucket)) return 0;
            // Shuffled is empty only when the bucket has no tracks, so the fallback to All returns
            // the same count in practice.
            return bucket.Shuffled.Count > 0 ? bucket.Shuffled.Count : bucket.All.Count;
        }

        public static TrackEntry GetTrack(string category, int index)
        {
            if (string.IsNullOrEmpty(category) || !Buckets.TryGetValue(category, out var bucket)) return null;
            List<TrackEntry> list = bucket.Shuffled.Count > 0 ? bucket.Shuffled : bucket.All;
            if (list.Count == 0) return null;
            // Wraps negative and overflowing indexes: with 5 tracks, -1 becomes (-1 % 5 + 5) % 5 =
            // 4, and 7 becomes 2.
            index = (index % list.Count + list.Count) % list.Count;
            return list[index];
        }

        public static int WrapIndex(string category, int index)
        {
            int count = GetTrackCount(category);
            // An empty category maps every index to 0.
            if (count == 0) return 0;
            return ((index % count) + count) % count;
        }

        public static int GetRandomIndex(string category, int currentIndex)
        {
            int count = GetTrackCount(category);
            // A category with one track or none always gives index 0.
            if (count <= 1) return 0;
            int next = UnityEngine.Random.Range(0, count);
            // A roll equal to the current index moves one step on, wrapping at the end, so a
            // random pick never repeats the current track: with 5 tracks and current index 4, a
            // roll of 4 becomes 0.
            if (next == currentIndex) next = (next + 1) % count;
            return next;
        }

        /// <summary>
        /// All holds the files in sorted scan order and is never reordered; Shuffled is rebuilt
        /// from All by every ApplySeed.
        /// </summary>
        private sealed class PlaylistBucket
        {
            public readonly List<TrackEntry> All = new List<TrackEntry>();
            public readonly List<TrackEntry> Shuffled = new List<TrackEntry>();
        }
    }
}
