/*
 * Adds two extra text lines next to the game's energy readout: the title of a playing boombox
 * relevant to the local player, and a volume message that lasts a few seconds. ShowVolume only
 * records the message and a deadline in static fields. UpdateHud is meant to be called repeatedly:
 * it creates the two texts lazily under the energy UI's parent, repositions them on every call and
 * switches each one on or off. The texts are rebuilt whenever that parent object changes.
 */
using TMPro;
using UnityEngine;
using Photon.Realtime;
using UnityEngine.UI;

namespace WELVOTO.HachimiMusic.REPO
{
    public static class BoomboxHud
    {
        private static TextMeshProUGUI songText;
        private static TextMeshProUGUI volumeText;
        private static Transform lastEnergyParent;
        private static string volumeMessage;
        /// <summary>
        /// Deadline in Time.unscaledTime seconds, so the message expires on real time even while
        /// timeScale is zero.
        /// </summary>
        private static float volumeUntil;

        public static void ShowVolume(int percent)
        {
            volumeMessage = $"音量: {percent}%";
            // Example: a call at unscaled time 10 keeps the message visible until 13.
            volumeUntil = Time.unscaledTime + 3f;
        }

        public static void UpdateHud()
        {
            if (EnergyUI.instance == null)
            {
                return;
            }

            EnsureTexts();
            // EnsureTexts can return without creating anything (no parent, or no TextMeshProUGUI
            // on the energy UI), so both texts are checked before use.
            if (songText == null || volumeText == null)
            {
                return;
            }

            // Positions are recomputed on every call so the lines follow the energy text if it
            // moves or the canvas is resized.
            UpdatePositions();

            // When several boomboxes qualify, the first one in ActiveBoomboxes order is shown.
            var activeBoombox = FindLocalRelevantPlayingBoombox();
            if (activeBoombox != null && !string.IsNullOrEmpty(activeBoombox.CurrentTrackTitle))
            {
                songText.gameObject.SetActive(true);
                songText.text = "正在播放: " + activeBoombox.CurrentTrackTitle;
            }
            else
            {
                songText.gameObject.SetActive(false);
            }

            // An empty message or a deadline already passed hides the line, e.g. with deadline 13
            // it shows at 12.9 and hides at 13.1.
            if (!string.IsNullOrEmpty(volumeMessage) && Time.unscaledTime <= volumeUntil)
            {
                volumeText.gameObject.SetActive(true);
                volumeText.text = volumeMessage;
            }
            else
            {
                volumeText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the first non-null boombox that is playing and passes IsLocalRelevant, or null
        /// when none does.
        /// </summary>
        private static HachimiBoombox FindLocalRelevantPlayingBoombox()
        {
            foreach (var boombox in HachimiBoombox.ActiveBoomboxes)
            {
                if (boombox != null && boombox.IsPlaying && boombox.IsLocalRelevant())
                {
                    return boombox;
                }
            }

            return null;
        }

        private static void EnsureTexts()
        {
            Transform energyParent = EnergyUI.instance.transform.parent;
            if (energyParent == null)
            {
                return;
            }

            // Caching the parent lets a new energy UI parent trigger fresh texts, while an
            // unchanged parent skips all work.
            if (songText != null && volumeText != null && lastEnergyParent == energyParent)
            {
                return;
            }

            lastEnergyParent = energyParent;
            var baseText = EnergyUI.instance.GetComponent<TextMeshProUGUI>();
            if (baseText == null)
            {
                return;
            }

            // Both lines copy font, material and style from the energy text; only size and colour
            // differ.
            songText = CreateHudLine("HachimiSongHUD", energyParent, baseText, 13f, new Color(1f, 0.92f, 0.45f, 1f));
            volumeText = CreateHudLine("HachimiVolumeHUD", energyParent, baseText, 11.5f, new Color(0.85f, 0.95f, 1f, 1f));
            UpdatePositions();
        }

        private static void UpdatePositions()
        {
            if (songText == null || volumeText == null || EnergyUI.instance == null)
            {
                return;
            }

            var energyText = EnergyUI.instance.GetComponent<TextMeshProUGUI>();
            var rootCanvas = EnergyUI.instance.GetComponentInParent<Canvas>()?.rootCanvas;
            if (energyText == null || rootCanvas == null)
            {
                return;
            }

            RectTransform safeRect = rootCanvas.GetComponent<RectTransform>();
            if (safeRect == null)
            {
                return;
            }

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
            // gives the left edge and index 3 the right edge.
            Vector3[] screenCorners = new Vector3[4];
            safeRect.GetWorldCorners(screenCorners);
            float screenLeft = screenCorners[0].x;
            float screenRight = screenCorners[3].x;
            float screenWidth = screenRight - screenLeft;
            // Left margin is 1.5% of the canvas width, e.g. 28.8 for a canvas 1920 wide starting
            // at 0.
            float safeLeft = screenLeft + screenWidth * 0.015f;

            Vector3[] textCorners = new Vector3[4];
            energyText.rectTransform.GetWorldCorners(textCorners);
            float energyLeft = textCorners[0].x;
            // Index 0 is the bottom-left corner, so this is the energy text's bottom edge; the new
            // lines hang below it because their pivot is top-left.
            float topY = textCorners[0].y;
            float lineHeight = textCorners[1].y - textCorners[0].y;

            float z = energyText.transform.position.z;
            // Shifts left by 1.05 line heights but never past the margin: energyLeft 50 and
            // lineHeight 40 give 8, which is clamped up to 28.8.
            float x = Mathf.Max(safeLeft, energyLeft - lineHeight * 1.05f);

            // Song line top sits 0.06 line heights below the energy text; the volume line sits
            // 0.62 below, under the song line.
            songText.rectTransform.position = new Vector3(x, topY - lineHeight * 0.060f, z);
            volumeText.rectTransform.position = new Vector3(x, topY - lineHeight * 0.620f, z);
        }

        /// <summary>
        /// Builds a top-left anchored, 680 by 32 text that never wraps, cuts overflow with an
        /// ellipsis and ignores raycasts so it cannot catch UI clicks. It starts inactive;
        /// UpdateHud turns it on.
        /// </summary>
        private static TextMeshProUGUI CreateHudLine(string name, Transform parent, TextMeshProUGUI template, float fontSize, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(680f, 32f);

            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.fontSize = fontSize;
            text.fontStyle = template.fontStyle;
            text.color = color;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            go.SetActive(false);
            return text;
        }
    }
}
