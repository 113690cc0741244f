/*
 * Holds one indexed track: its file path, display title, an optional streamed clip and its timed
 * lyric lines. Lyrics must be sorted by time, because the lookup binary-searches for the last line
 * that has started and reports how far playback has moved toward the next line.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WELVOTO.HachimiMusic.REPO
{
    public sealed class LyricLine
    {
        /// <summary>
        /// Seconds from the start of the track.
        /// </summary>
        public float TimeSeconds;
        public string Text;
    }

    public sealed class TrackEntry
    {
        public string FilePath;
        public string FileName;
        public string Title;
        /// <summary>
        /// Null until streamed; IsLoading is true while a load is in flight, so duplicate requests
        /// are ignored.
        /// </summary>
        public AudioClip Clip;
        public bool IsLoading;
        public readonly List<LyricLine> Lyrics = new List<LyricLine>();

        /// <summary>
        /// Lyric lookup that returns only the text (empty if no lyric).
        /// </summary>
        public string GetLyricAt(float timeSeconds)
        {
            TryGetLyricStateAt(timeSeconds, out string text, out _);
            return text;
        }

        /// <summary>
        /// Locate the lyric line that is currently "active" for the given playback time and
        /// expose its progress (0..1) across the interval until the next lyric begins.
        /// Returns false when there is no lyric line for the current moment.
        /// </summary>
        public bool TryGetLyricStateAt(float timeSeconds, out string text, out float progress)
        {
            text = string.Empty;
            progress = 0f;
            if (Lyrics.Count == 0) return false;

            // Binary search to find the last lyric line whose start time is <= current time.
            int low = 0;
            int high = Lyrics.Count - 1;
            int activeIdx = -1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                // A 0.05 second lead shows lines slightly early: a line at 12.03 is already active
                // at 11.99.
                if (Lyrics[mid].TimeSeconds <= timeSeconds + 0.05f)
                {
                    activeIdx = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            if (activeIdx < 0) return false;

            text = Lyrics[activeIdx].Text;
            // Empty lyric lines work as blank gaps, so the text display clears between sung
            // passages.
            if (string.IsNullOrEmpty(text)) return false;

            // Compute progress across the lyric's displayed window.
            float start = Lyrics[activeIdx].TimeSeconds;
            // Worked example: start 10, next line at 14, time 12 gives duration 4 and progress
            // 0.5; the last line gets a 5 second window, and the 0.4 second floor keeps the
            // division away from zero.
            float nextStart = activeIdx + 1 < Lyrics.Count ? Lyrics[activeIdx + 1].TimeSeconds : start + 5f;
            float duration = Mathf.Max(0.4f, nextStart - start);
            // Cap: long pauses in lyrics shouldn't freeze the bar - treat anything beyond 9s as 9s.
            if (duration > 9f) duration = 9f;
            progress = Mathf.Clamp01((timeSeconds - start) / duration);
            return true;
        }
    }
}
