/*
 * Builds a text overlay beside the game's energy meter and fills it from nearby boomboxes. Each
 * UpdateHud call does three things in order. It creates the song, lyric and volume lines under the
 * energy UI's parent if they are missing, along with a masked highlight copy of the lyric line. It
 * then repositions the lines relative to the energy text. Finally it fills them from the most
 * relevant boombox. ShowVolume only stores a message and an expiry time in static state, and
 * UpdateHud displays that message until the time passes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WELVOTO.HachimiMusic.REPO;

public static class BoomboxHud
{
    /// <summary>
    /// Used both as the highlight overlay's initial color and as the sweep color for the
    /// non-infinity category key.
    /// </summary>
    private static readonly Color SleepyLavenderColor = new Color(0.82f, 0.68f, 1f, 1f);
    private static readonly Color InfinityAquaColor = new Color(0.33333334f, 1f, 1f, 1f);
    private static TextMeshProUGUI songText;
    private static TextMeshProUGUI lyricText;
    private static RectTransform lyricMaskRect;
    private static TextMeshProUGUI lyricHighlightText;
    private static TextMeshProUGUI volumeText;
    /// <summary>
    /// The parent the lines were last built under. A different parent makes EnsureTexts create all
    /// lines again.
    /// </summary>
    private static Transform lastEnergyParent;
    /// <summary>
    /// The lyric whose width is cached, so GetPreferredValues runs only when the line changes
    /// rather than on every update.
    /// </summary>
    private static string cachedLyricForWidth;
    private static float cachedLyricWidth;
    private static string volumeMessage;
    /// <summary>
    /// Expiry is measured in unscaled time, so a paused or slowed time scale does not stretch the
    /// three-second display.
    /// </summary>
    private static float volumeUntil;

    /// <summary>
    /// Shows nothing by itself; the message appears on later UpdateHud calls. For example, a
    /// percent of 40 at unscaledTime 10 stays visible until 13.
    /// </summary>
    public static void ShowVolume(int percent)
    {
        volumeMessage = $"音量: {percent}%";
        volumeUntil = Time.unscaledTime + 3f;
    }

    /// <summary>
    /// Returns early while there is no energy UI or any line could not be created. Positions are
    /// set before content, so the volume line's offset uses the lyric visibility left by the
    /// previous call.
    /// </summary>
    public static void UpdateHud()
    {
        if (EnergyUI.instance == null)
        {
            return;
        }
        EnsureTexts();
        if (songText == null || lyricText == null || volumeText == null)
        {
            return;
        }
        UpdatePositions();
        HachimiBoombox boombox = FindLocalRelevantBoombox();
        if (boombox != null)
        {
            // A box that is playing and has a title shows the track name, plus the lyric when one
            // exists. Any other relevant box shows its display name in its accent color.
            if (boombox.IsPlaying && !string.IsNullOrEmpty(boombox.CurrentTrackTitle))
            {
                songText.gameObject.SetActive(true);
                songText.color = new Color(1f, 0.92f, 0.45f, 1f);
                songText.text = "正在播放: " + boombox.CurrentTrackTitle;
                if (boombox.TryGetCurrentLyric(out var lyric, out var lyricProgress))
                {
                    lyricText.gameObject.SetActive(true);
                    lyricText.text = lyric;
                    // Only these two category keys get the progress sweep. Other boxes show the
                    // plain lyric with the mask hidden.
                    bool useProgressHighlight = boombox.CategoryKey == "困の音箱" || boombox.CategoryKey == "infinity音箱";
                    if (lyricMaskRect != null && lyricHighlightText != null)
                    {
                        if (useProgressHighlight)
                        {
                            lyricMaskRect.gameObject.SetActive(true);
                            lyricHighlightText.color = boombox.CategoryKey == "infinity音箱" ? InfinityAquaColor : SleepyLavenderColor;
                            lyricHighlightText.text = lyric;
                            if (cachedLyricForWidth != lyric)
                            {
                                cachedLyricForWidth = lyric;
                                // Measured with the base lyric's font settings, plus two units, so
                                // that at progress 1 the mask spans the whole line. Max keeps the
                                // width from going negative.
                                cachedLyricWidth = Mathf.Max(0f, lyricText.GetPreferredValues(lyric).x + 2f);
                            }
                            // For example, a cached width of 200 and a progress of 0.25 give a
                            // 50-wide mask, revealing the left quarter of the highlight copy.
                            // Progress outside 0..1 is clamped.
                            float currentWidth = cachedLyricWidth * Mathf.Clamp01(lyricProgress);
                            // The height matches the 64 set when the mask was created, so only the
                            // width changes.
                            lyricMaskRect.sizeDelta = new Vector2(currentWidth, 64f);
                        }
                        else
                        {
                            lyricMaskRect.gameObject.SetActive(false);
                        }
                    }
                }
                else
                {
                    lyricText.gameObject.SetActive(false);
                    if (lyricMaskRect != null)
                    {
                        lyricMaskRect.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                songText.gameObject.SetActive(true);
                songText.color = boombox.AccentColor;
                // The mask is a child of the lyric line, so deactivating the lyric line below
                // hides the sweep as well.
                songText.text = "音响: " + boombox.DisplayName;
                lyricText.gameObject.SetActive(false);
            }
        }
        else
        {
            songText.gameObject.SetActive(false);
            lyricText.gameObject.SetActive(false);
        }
        // The message is kept after it expires but is hidden once unscaledTime passes volumeUntil.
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
    /// Returns the first playing, locally relevant box in list order, and otherwise the first
    /// locally relevant one. Returns null when none qualifies, and skips destroyed entries.
    /// </summary>
    private static HachimiBoombox FindLocalRelevantBoombox()
    {
        // A playing boombox takes priority
        foreach (HachimiBoombox current in HachimiBoombox.ActiveBoomboxes)
        {
            if (current != null && current.IsPlaying && current.IsLocalRelevant())
            {
                return current;
            }
        }
        // Then any locally relevant boombox
        foreach (HachimiBoombox current in HachimiBoombox.ActiveBoomboxes)
        {
            if (current != null && current.IsLocalRelevant())
            {
                return current;
            }
        }
        return null;
    }

    private static void EnsureTexts()
    {
        Transform parent = EnergyUI.instance.transform.parent;
        if (parent == null)
        {
            return;
        }
        // Lines are rebuilt when any of them was destroyed or the energy UI moved to a new parent.
        if (songText != null && lyricText != null && volumeText != null && lastEnergyParent == parent)
        {
            return;
        }
        lastEnergyParent = parent;
        // The energy text serves as the template for font, material and anchors.
        TextMeshProUGUI template = EnergyUI.instance.GetComponent<TextMeshProUGUI>();
        if (template == null)
        {
            return;
        }
        songText = CreateHudLine("HachimiSongHUD", parent, template, 13f, new Color(1f, 0.92f, 0.45f, 1f));
        lyricText = CreateHudLine("HachimiLyricHUD", parent, template, 12f, new Color(0.95f, 0.96f, 1f, 0.72f));
        // Must run after the lyric line exists, because the mask is parented to it.
        CreateLyricHighlightOverlay(lyricText, template, 12f);
        volumeText = CreateHudLine("HachimiVolumeHUD", parent, template, 11.5f, new Color(0.85f, 0.95f, 1f, 1f));
        // Positions are set right away so new lines never appear at their default spot.
        UpdatePositions();
    }

    /// <summary>
    /// Adds a RectMask2D at the lyric line's top-left corner and places a bold copy of the lyric
    /// inside it with the same top-left origin. Widening the mask reveals more of the colored copy
    /// over the base lyric. The overlay starts inactive.
    /// </summary>
    private static void CreateLyricHighlightOverlay(TextMeshProUGUI baseLyric, TextMeshProUGUI template, float fontSize)
    {
        GameObject maskObject = new GameObject("HachimiLyricMask", typeof(RectTransform), typeof(RectMask2D));
        maskObject.transform.SetParent(baseLyric.rectTransform, false);
        lyricMaskRect = maskObject.GetComponent<RectTransform>();
        lyricMaskRect.anchorMin = new Vector2(0f, 1f);
        lyricMaskRect.anchorMax = new Vector2(0f, 1f);
        lyricMaskRect.pivot = new Vector2(0f, 1f);
        lyricMaskRect.anchoredPosition = Vector2.zero;
        // A zero width reveals none of the highlight.
        lyricMaskRect.sizeDelta = new Vector2(0f, 64f);
        lyricMaskRect.localScale = Vector3.one;

        GameObject highlightObject = new GameObject("HachimiLyricHighlight", typeof(RectTransform));
        highlightObject.transform.SetParent(lyricMaskRect, false);
        lyricHighlightText = highlightObject.AddComponent<TextMeshProUGUI>();
        lyricHighlightText.font = template.font;
        lyricHighlightText.fontSharedMaterial = template.fontSharedMaterial;
        lyricHighlightText.fontSize = fontSize;
        lyricHighlightText.fontStyle = FontStyles.Bold;
        lyricHighlightText.color = SleepyLavenderColor;
        lyricHighlightText.alignment = TextAlignmentOptions.TopLeft;
        lyricHighlightText.textWrappingMode = TextWrappingModes.NoWrap;
        lyricHighlightText.overflowMode = TextOverflowModes.Overflow;
        lyricHighlightText.raycastTarget = false;
        RectTransform rectTransform = lyricHighlightText.rectTransform;
        rectTransform.anchorMin = new Vector2(0f, 1f);
        rectTransform.anchorMax = new Vector2(0f, 1f);
        rectTransform.pivot = new Vector2(0f, 1f);
        rectTransform.anchoredPosition = Vector2.zero;
        // Uses the same 560 width as the lines from CreateHudLine. No wrapping applies either way.
        rectTransform.sizeDelta = new Vector2(560f, 64f);
        rectTransform.localScale = Vector3.one;
        maskObject.SetActive(false);
    }

    /// <summary>
    /// Places all three lines in world space, left-aligned below the energy text and clamped inside
    /// the canvas.
    /// </summary>
    private static void UpdatePositions()
    {
        if (songText == null || lyricText == null || volumeText == null || EnergyUI.instance == null)
        {
            return;
        }
        TextMeshProUGUI energyText = EnergyUI.instance.GetComponent<TextMeshProUGUI>();
        Canvas rootCanvas = EnergyUI.instance.GetComponentInParent<Canvas>()?.rootCanvas;
        if (energyText == null || rootCanvas == null)
        {
            return;
        }
        RectTransform canvasRect = rootCanvas.GetComponent<RectTransform>();
        if (canvasRect == null)
        {
            return;
        }
        Vector3[] canvasCorners = new Vector3[4];
        canvasRect.GetWorldCorners(canvasCorners);
        // GetWorldCorners returns corners in the order bottom-left, top-left, top-right,
        // bottom-right, so index 3 minus index 0 gives the width.
        float canvasLeft = canvasCorners[0].x;
        float canvasWidth = canvasCorners[3].x - canvasCorners[0].x;
        // Keeps the lines at least 1.5% of the canvas width away from its left edge.
        float minLeft = canvasLeft + canvasWidth * 0.015f;
        Vector3[] energyCorners = new Vector3[4];
        energyText.rectTransform.GetWorldCorners(energyCorners);
        float energyLeft = energyCorners[0].x;
        float energyBottom = energyCorners[0].y;
        float energyHeight = energyCorners[1].y - energyCorners[0].y;
        float energyZ = energyText.transform.position.z;
        // For example, with energyLeft 100 and a height of 40, the left edge is 58. On a canvas
        // starting at 0 and 1920 wide, minLeft is 28.8, so 58 is used.
        float left = Mathf.Max(minLeft, energyLeft - energyHeight * 1.05f);
        songText.rectTransform.position = new Vector3(left, energyBottom - energyHeight * 0.06f, energyZ);
        lyricText.rectTransform.position = new Vector3(left, energyBottom - energyHeight * 0.6f, energyZ);
        // When the lyric line is visible, the volume line sits lower to stay clear of it.
        float volumeOffset = lyricText.gameObject.activeSelf ? 1.14f : 0.62f;
        volumeText.rectTransform.position = new Vector3(left, energyBottom - energyHeight * volumeOffset, energyZ);
    }

    /// <summary>
    /// Creates a bold, non-wrapping, non-raycast line that copies the template's font, material and
    /// anchors. The top-left pivot lets UpdatePositions set the text's top-left corner directly.
    /// </summary>
    private static TextMeshProUGUI CreateHudLine(string name, Transform parent, TextMeshProUGUI template, float fontSize, Color color)
    {
        GameObject lineObject = new GameObject(name, typeof(RectTransform));
        lineObject.transform.SetParent(parent, false);
        TextMeshProUGUI lineText = lineObject.AddComponent<TextMeshProUGUI>();
        lineText.font = template.font;
        lineText.fontSharedMaterial = template.fontSharedMaterial;
        lineText.fontSize = fontSize;
        lineText.fontStyle = FontStyles.Bold;
        lineText.color = color;
        lineText.alignment = TextAlignmentOptions.TopLeft;
        lineText.textWrappingMode = TextWrappingModes.NoWrap;
        lineText.overflowMode = TextOverflowModes.Overflow;
        lineText.raycastTarget = false;
        RectTransform rectTransform = lineText.rectTransform;
        rectTransform.pivot = new Vector2(0f, 1f);
        rectTransform.anchorMin = template.rectTransform.anchorMin;
        rectTransform.anchorMax = template.rectTransform.anchorMax;
        rectTransform.sizeDelta = new Vector2(560f, 36f);
        rectTransform.localScale = Vector3.one;
        // Starts hidden until UpdateHud has content for it.
        lineObject.SetActive(false);
        return lineText;
    }
}
