/*
 * Builds synthetic pixel bands and checks three things: that Compass turns coloured markers into
 * relative bearings, that Heading reads a heading from drawn letter patterns, and that Tracker
 * keeps or smooths markers over time. Band is chained fluently, and its Pixels, Width and Height
 * feed both readers. Their outputs then go to Tracker.Update with a millisecond timestamp.
 */
namespace Navigator.Core.Tests;

public class RadarTests
{
    static readonly string[] N = ["##..#", "#.#.#", "#..##", "#...#"], E = ["#####", "#....", "#....", "#####"];

    static List<Bearing> Compass(Band band) => Navigator.Core.Compass.Read(band.Pixels, Band.Width, Band.Height, 1);

    [Fact]
    public void Band_gives_marker_and_heading_and_a_vanished_marker_keeps_its_world_bearing()
    {
        var band = new Band().Strip().Marker(160, Band.Blue).Letter(40, 0, N);
        var bearings = Compass(band);
        double? heading = Heading.Read(band.Pixels, Band.Width, 1);
        // A marker drawn at pixel offset 160 reads as 60 degrees, and the later tests rely on that
        // same scale.
        Assert.Equal([new Bearing("blue", 60)], bearings);
        Assert.Equal(345, heading!.Value, 6);

        var tracker = new Tracker();
        tracker.Update(bearings, heading, 1000);
        // The marker is missing at 1600 but is still reported. It was seen at 60 degrees under
        // heading 345, which puts it at 405, or 45 world degrees. Under heading 15 it is therefore
        // 30 degrees off, and 1600 minus 1000 gives the 600 in the track.
        var track = Assert.Single(tracker.Update([], 15, 1600));
        Assert.Equal(new Track("blue", 30, 45, 600), track);
    }

    [Fact]
    public void Compass_reads_nothing_without_the_white_band() =>
        Assert.Empty(Compass(new Band().Marker(160, Band.Blue)));

    [Fact]
    public void Red_pass_finds_a_narrow_red_marker_and_adds_no_second_red_for_one_already_found()
    {
        var band = new Band().Strip().Marker(-160, Band.Red, half: 3, pip: 0).Marker(160, Band.Red);
        Assert.Equal([new Bearing("red", -60), new Bearing("red", 60)], Compass(band));
    }

    [Fact]
    public void Gold_notch_is_reported_as_quest()
    {
        var band = new Band().Strip().Fill(-90, -70, 34, 52, Band.Gold).Fill(-80, -80, 40, 46, Band.Black);
        Assert.Equal([new Bearing("quest", -30)], Compass(band));
    }

    [Fact]
    public void Heading_needs_108_rows() =>
        Assert.Null(Heading.Read(new Band().Letter(40, 0, N).Pixels[..(Band.Width * 4 * 107)], Band.Width, 1));

    [Fact]
    public void Heading_is_null_when_two_letters_match_equally() =>
        Assert.Null(Heading.Read(new Band().Letter(40, 0, N).Letter(-40, 0, E).Pixels, Band.Width, 1));

    [Theory]
    [InlineData(1100, 14, 12.16)]   // seen again within 220 and 6°: blended
    [InlineData(1300, 14, 14)]      // too late
    [InlineData(1100, 17, 17)]      // too far
    public void Tracker_smooths_a_lone_marker_only_when_seen_again_soon_and_close(long now, double degrees, double expected)
    {
        var tracker = new Tracker();
        tracker.Update([new("blue", 10)], 100, 1000);
        Assert.Equal(expected, Assert.Single(tracker.Update([new("blue", degrees)], 100, now)).Degrees, 6);
    }

    [Fact]
    public void Tracker_forgets_vanished_markers_on_clear()
    {
        var tracker = new Tracker();
        tracker.Update([new("blue", 10)], 100, 1000);
        tracker.Clear();
        Assert.Empty(tracker.Update([], 100, 1500));
    }
}
