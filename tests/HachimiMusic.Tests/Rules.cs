/*
 * Checks the plug-in's rules through the one shared World host: lyric timing, LRC and track-list
 * parsing, seeded shuffles, index wrapping, volume steps, target choice, HUD lines, the secret
 * shop, holding, track ends and disabled input. Most tests start with World.Reset and then drive
 * the host with text commands through World.Run. The assembly turns off test parallelism, so these
 * tests run one at a time against that shared state.
 */
using System.Linq;
using UnityEngine;
using WELVOTO.HachimiMusic.REPO;
using Xunit;

namespace HachimiMusic.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class Rules
{
    /// <summary>
    /// This category holds three tracks: WrapIndex maps -1 to 2 and 4 to 1.
    /// </summary>
    private const string Sleepy = "困の音箱";

    [Fact]
    public void LyricLookup_LeadGapLastWindowFloorAndCap()
    {
        var track = new TrackEntry();
        // The empty line at 30 s marks a gap. The lines at 14 s and 14.1 s sit only 0.1 s apart.
        foreach ((float time, string line) in new[] { (10f, "a"), (14f, "b"), (14.1f, "c"), (30f, ""), (40f, "d"), (60f, "e") })
            track.Lyrics.Add(new LyricLine { TimeSeconds = time, Text = line });

        // This is the lead gap. At 9.9 s nothing shows yet, but at 9.96 s, 0.04 s early, line "a"
        // shows with progress 0.
        Assert.False(track.TryGetLyricStateAt(9.9f, out _, out _));
        Assert.True(track.TryGetLyricStateAt(9.96f, out string text, out float progress));
        Assert.Equal(("a", 0f), (text, progress));
        // Progress runs from one line's time to the next: (12 - 10) / (14 - 10) = 0.5.
        track.TryGetLyricStateAt(12f, out _, out progress);
        Assert.Equal(0.5f, progress, 4);
        // A 0.1 s window would give 0.2. The asserted 0.05 means the window is floored at 0.4 s:
        // 0.02 / 0.4.
        track.TryGetLyricStateAt(14.02f, out text, out progress);
        Assert.Equal("b", text);
        Assert.Equal(0.05f, progress, 3);
        // An empty lyric line gives false, but text is still set, to "".
        Assert.False(track.TryGetLyricStateAt(35f, out text, out _));
        Assert.Equal("", text);
        // The gap from 40 s to 60 s is 20 s, yet progress 0.5 at 4.5 s in means the window is
        // capped at 9 s.
        track.TryGetLyricStateAt(44.5f, out _, out progress);
        Assert.Equal(0.5f, progress, 4);
        // The last line has no successor, and 0.5 at 2.5 s in implies a 5 s window.
        track.TryGetLyricStateAt(62.5f, out text, out progress);
        Assert.Equal(("e", 0.5f), (text, progress));
    }

    [Fact]
    public void LrcParsing_TagsFractionsUntaggedLinesAndMerges()
    {
        // Reading World.Host runs World's static constructor, which starts the plug-in before
        // TrackLibrary is queried.
        _ = World.Host;
        // This searches all three tracks by title because the shuffle decides where "Tone A" sits.
        TrackEntry toneA = Enumerable.Range(0, 3).Select(i => TrackLibrary.GetTrack(Sleepy, i)).Single(t => t.Title == "Tone A");
        // Times are rounded to three places so that fractional LRC stamps compare exactly as
        // floats.
        Assert.Equal(new[] { 0.5f, 1.25f, 2f, 3.5f, 4.05f }, toneA.Lyrics.Select(l => (float)System.Math.Round(l.TimeSeconds, 3)));
        // "chorus" appears at two times, and two lines sharing one stamp merge with a newline.
        Assert.Equal(new[] { "chorus", "line one\nsecond language", "", "chorus", "after" }, toneA.Lyrics.Select(l => l.Text));
    }

    [Fact]
    public void TracksJson_UnescapesSkipsIncompleteEntriesAndFallsBackOnBlankTitles()
    {
        _ = World.Host;
        string[] titles = Jobs.Titles("基米之声").Concat(Jobs.Titles(Sleepy)).ToArray();
        Assert.Contains("Bass \"Drop\" 基", titles);
        Assert.Contains("loose", titles);
        Assert.Contains("b", titles);
        // The track entry titled "No file" is incomplete, so it is skipped.
        Assert.DoesNotContain("No file", titles);
    }

    /// <summary>
    /// This flattens every category into "category/file" strings, capturing the whole shuffled
    /// order for comparison.
    /// </summary>
    private static string[] Order() =>
        TrackLibrary.CategoryKeys.SelectMany(c => Enumerable.Range(0, TrackLibrary.GetTrackCount(c)).Select(i => c + "/" + TrackLibrary.GetTrack(c, i).FileName)).ToArray();

    [Fact]
    public void SeededShuffle_EqualSeedsGiveEqualOrders()
    {
        World.Run("event WELVOTO_HachimiMusic_Seed 1234");
        string[] first = Order();
        // Switching to seed 99 and back to 1234 must restore the first order, so the shuffle
        // depends only on the seed.
        World.Run("event WELVOTO_HachimiMusic_Seed 99");
        World.Run("event WELVOTO_HachimiMusic_Seed 1234");
        Assert.Equal(first, Order());
        TrackLibrary.EnsureSeed(1234);
        Assert.Equal(first, Order());
        Assert.Equal(1234, TrackLibrary.CurrentSeed);
    }

    [Fact]
    public void Indexes_WrapBothWaysAndARandomPickNeverRepeats()
    {
        _ = World.Host;
        Assert.Equal(2, TrackLibrary.WrapIndex(Sleepy, -1));
        Assert.Equal(1, TrackLibrary.WrapIndex(Sleepy, 4));
        Assert.Same(TrackLibrary.GetTrack(Sleepy, 2), TrackLibrary.GetTrack(Sleepy, -4));
        // An empty category wraps any index to 0, GetTrack returns null, and a random pick returns
        // 0.
        Assert.Equal(0, TrackLibrary.WrapIndex("infinity音箱", 5));
        Assert.Null(TrackLibrary.GetTrack("infinity音箱", 0));
        // Sixty draws with current index 1 must never return 1.
        Assert.All(Enumerable.Range(0, 60), _ => Assert.NotEqual(1, TrackLibrary.GetRandomIndex(Sleepy, 1)));
        Assert.Equal(0, TrackLibrary.GetRandomIndex("infinity音箱", 0));
    }

    [Fact]
    public void VolumeStep_RoundsToATenthWithin0To200Percent()
    {
        World.Reset();
        string id = World.Spawn(1);
        World.Run("equip " + id, "key Equals");
        Assert.Equal("音量: 200%", World.Hud("HachimiVolumeHUD").text);
        // Nineteen steps of 0.1 from 2.0 land on 0.1 exactly, because each step rounds to a tenth.
        for (int i = 0; i < 19; i++) World.Run("key Minus");
        Assert.Equal(0.1f, World.Audio(id).volume);
        // The first step reaches 0, and the second is clamped there.
        World.Run("key Minus", "key Minus");
        Assert.Equal(0f, World.Audio(id).volume);
        Assert.Equal("音量: 0%", World.Hud("HachimiVolumeHUD").text);
    }

    [Fact]
    public void Target_HeldThenLookedAtThenPlayingThenAnyInInventory()
    {
        World.Reset();
        string idle = World.Spawn(1), playing = World.Spawn(1), looked = World.Spawn(2), held = World.Spawn(3);
        World.Run("equip " + idle, "equip " + playing, "toggle " + playing);
        float Volume(string id) => World.Audio(id).volume;

        // With nothing held or looked at, the playing boombox is chosen over the idle one.
        World.Run("key Minus");
        Assert.Equal((2f, 1.9f), (Volume(idle), Volume(playing)));
        // A looked-at boombox outranks a playing one.
        World.Run("look " + looked, "key Minus");
        Assert.Equal((1.9f, 1.9f), (Volume(looked), Volume(playing)));
        // A held boombox outranks a looked-at one.
        World.Run("grab " + held, "key Minus");
        Assert.Equal((1.9f, 1.9f), (Volume(held), Volume(looked)));
        // With nothing held, looked at or playing, the idle boombox in the inventory is the
        // target.
        World.Run("release " + held, "look none", "toggle " + playing, "key Minus");
        Assert.Equal((1.9f, 1.9f), (Volume(idle), Volume(playing)));
    }

    [Fact]
    public void Hud_NoSweepFor基米之声AndNothingWithoutARelevantBoombox()
    {
        World.Reset();
        World.FirstTracks(("基米之声", "Bass \"Drop\" 基"));
        string id = World.Spawn(1);
        // A boombox that is playing but neither held nor equipped shows no song HUD.
        World.Run("toggle " + id, "wait 0.2");
        Assert.Null(World.Hud("HachimiSongHUD"));
        World.Run("grab " + id);
        // For 基米之声 the lyric line shows without the highlight sweep.
        Assert.Equal("low line", World.Hud("HachimiLyricHUD").text);
        Assert.Null(World.Hud("HachimiLyricHighlight"));
        // The volume HUD is still shown after 2.9 s and gone by 3.1 s.
        World.Run("key Minus", "wait 2.9");
        Assert.NotNull(World.Hud("HachimiVolumeHUD"));
        World.Run("wait 0.2");
        Assert.Null(World.Hud("HachimiVolumeHUD"));
    }

    [Theory]
    [InlineData("not master")]
    [InlineData("no attic volume")]
    [InlineData("bought up to its max")]
    public void SecretShop_Refuses(string reason)
    {
        World.Reset();
        var volumes = World.FreshAttic();
        if (reason == "not master") World.Run("mp on", "master off");
        if (reason == "no attic volume") volumes.Clear();
        if (reason == "bought up to its max") StatsManager.instance.itemsPurchased["Item Hachimi Boombox"] = 3;
        Assert.DoesNotContain("Guaranteed", World.Run("shop"));
        Assert.Empty(HachimiBoombox.ActiveBoomboxes);
        // A refused shop leaves the attic volumes as they were: two, or zero once cleared.
        Assert.Equal(reason == "no attic volume" ? 0 : 2, volumes.Count);
    }

    [Fact]
    public void Holding_TwoHoldersOrStraightAboveKeepTheGamesTargets()
    {
        World.Reset();
        string id = World.Spawn(1);
        // A second grabber stands in for another player holding the same item.
        var other = new GameObject("Other Player's Grabber").AddComponent<PhysGrabber>();
        other.GrabStart(World.Host.ItemById(id).GetComponent<PhysGrabObject>());
        World.Run("grab " + id);
        Jobs.AssertClose(Vector3.forward, World.Host.ItemById(id).transform.forward);
        other.GrabEnd();
        World.Run("move 0 0.5 1.2");
        Jobs.AssertClose(Vector3.forward, World.Host.ItemById(id).transform.forward);
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void TrackEnd_AdvancesOnlyOnTheMaster()
    {
        World.Reset();
        World.FirstTracks(("基米之声", "Bass \"Drop\" 基"));
        World.Run("mp on", "master off");
        string id = World.Spawn(1);
        // On a non-master client, audio stops at the track's end but the track is not advanced and
        // IsPlaying stays true.
        World.Run("toggle " + id, "wait 2.6");
        Assert.Equal("Bass \"Drop\" 基", World.Box(id).CurrentTrackTitle);
        Assert.False(World.Audio(id).isPlaying);
        Assert.True(World.Box(id).IsPlaying);
    }

    [Fact]
    public void Hotkeys_IgnoredWhileInputIsDisabled()
    {
        World.Reset();
        World.Run("event WELVOTO_HachimiMusic_Seed 3");
        string id = World.Spawn(2);
        // While input is off for 1 s, PageDown and Minus change neither the track nor the volume.
        World.Run("equip " + id, "toggle " + id, "inputoff 1", "key PageDown", "key Minus");
        Assert.Equal(TrackLibrary.GetTrack(Sleepy, 0).Title, World.Box(id).CurrentTrackTitle);
        Assert.Equal(2f, World.Audio(id).volume);
        World.Run("wait 1", "key Minus");
        Assert.Equal(1.9f, World.Audio(id).volume);
    }
}
