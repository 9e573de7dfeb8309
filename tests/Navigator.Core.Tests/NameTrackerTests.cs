namespace Navigator.Core.Tests;

public class NameTrackerTests
{
    const int W = 1920, H = 1080;
    static readonly List<Bearing> BlueAhead = [new("blue", 0), new("quest", 2)];

    static NameTracker Observe(int times, List<Bearing> bearings, params Plate[] plates)
    {
        var tracker = new NameTracker();
        for (int i = 0; i < times; i++) tracker.Observe(bearings, [.. plates], W, H);
        return tracker;
    }

    [Fact]
    public void A_name_is_adopted_on_the_third_agreeing_call()
    {
        var plate = new Plate("Alex", 960, 500, 20);
        Assert.Empty(Observe(2, BlueAhead, plate).Names);
        Assert.Equal(new Dictionary<string, string> { ["blue"] = "Alex" }, Observe(3, BlueAhead, plate).Names);
    }

    [Theory]
    [InlineData("Campfire", 500, null)]   // an ignored word
    [InlineData("Alex", 100, null)]       // above the screen area for names
    [InlineData("Alex", 500, "Sam")]      // two names for one colour
    public void No_name_is_adopted_for_unusable_plates(string name, double y, string? second)
    {
        Plate[] plates = second is null ? [new(name, 960, y, 20)] : [new(name, 960, y, 20), new(second, 1000, 520, 20)];
        Assert.Empty(Observe(3, BlueAhead, plates).Names);
    }

    [Fact]
    public void A_name_held_by_another_colour_is_not_taken_again()
    {
        var tracker = Observe(3, BlueAhead, new Plate("Alex", 960, 500, 20));
        for (int i = 0; i < 3; i++) tracker.Observe([new("red", 30)], [new("Alex", 960 + Math.Tan(Math.PI / 6) * H * .68, 500, 20)], W, H);
        Assert.Equal(new Dictionary<string, string> { ["blue"] = "Alex" }, tracker.Names);
    }
}
