namespace Navigator.Core.Tests;

public class AutoCoachTests
{
    [Fact]
    public void Auto_mode_grants_ten_tips_45_seconds_apart_and_none_while_inactive()
    {
        var auto = new AutoCoach();
        auto.Start(0);
        Assert.False(auto.Take(0, false));
        for (long i = 0; i < 10; i++)
        {
            Assert.True(auto.Take(i * 45_000, true));
            Assert.False(auto.Take(i * 45_000 + 44_999, true));
        }
        Assert.False(auto.Take(10 * 45_000, true));
    }
}
