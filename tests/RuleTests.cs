// The rules that the jobs rest on: Plugin's pure helpers and the factor helpers that Patches calls.
using System;
using System.Globalization;
using System.Linq;
using DarkFogTuner;
using Xunit;

/// <summary>
/// Calls Plugin's static helpers directly, without starting the host.
/// </summary>
public class RuleTests : IDisposable
{
    // The factor helpers read the live factors; every test leaves them at 1.
    public void Dispose() =>
        Plugin.AttackFrequency = Plugin.FleetSizeFactor = Plugin.SpreadFactor = Plugin.LandingFactor = Plugin.PerPlanetFactor =
        Plugin.UnitCapacity = Plugin.EnemyDamageFactor = Plugin.EnemyHealthFactor = 1f;

    /// <summary>
    /// NaN and negative infinity both go to the lower bound .1, positive infinity goes to the upper
    /// bound 100, and an in-range 5 is unchanged.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, .1f)]
    [InlineData(float.NegativeInfinity, .1f)]
    [InlineData(float.PositiveInfinity, 100f)]
    [InlineData(.05f, .1f)]
    [InlineData(150f, 100f)]
    [InlineData(5f, 5f)]
    public void Clamp_BoundsToTheRange(float v, float expected) => Assert.Equal(expected, Plugin.Clamp(v, .1f, 100f));

    /// <summary>
    /// Two significant digits are kept: 3.456 gives 3.5 and .0234 gives .023; from 100 up, 456
    /// stays as it is, and -1 becomes 0. Values are compared to 5 decimal places.
    /// </summary>
    [Theory]
    [InlineData(3.456f, 3.5f)]
    [InlineData(.0234f, .023f)]
    [InlineData(456f, 456f)]
    [InlineData(-1f, 0f)]
    public void Snap_KeepsTwoSignificantDigitsBelow100(float v, float expected) => Assert.Equal(expected, Plugin.Snap(v), 5);

    [Fact]
    public void SliderMapping_LogWholeAndZeroAtLeft()
    {
        // A log track from .1 to 100 spans three decades and 1 is one decade up, so it sits at
        // 1/3; a value of 0 on a log track goes to the left end.
        Assert.Equal(1 / 3f, Plugin.ToSlider(.1f, 100f, true, 1f), 5);
        Assert.Equal(0f, Plugin.ToSlider(.1f, 10f, true, 0f));
        Assert.Equal(.5f, Plugin.ToSlider(0f, 4f, false, 2f));
        // With the zero-at-left flag, .009 gives 0 while .01 already gives the minimum .1.
        Assert.Equal(1f, Plugin.FromSlider(.1f, 100f, true, false, false, 1 / 3f));
        Assert.Equal(0f, Plugin.FromSlider(.1f, 10f, true, true, false, .009f));
        Assert.Equal(.1f, Plugin.FromSlider(.1f, 10f, true, true, false, .01f), 5);
        // Linear 0..5 at .55 is 2.75, which whole numbers round to 3; linear 0..4 at .7 is 2.8,
        // which is kept.
        Assert.Equal(3f, Plugin.FromSlider(0f, 5f, false, false, true, .55f));
        Assert.Equal(2.8f, Plugin.FromSlider(0f, 4f, false, false, false, .7f));
    }

    [Fact]
    public void Matches_SkipsNaNAndAllowsATolerance()
    {
        // A NaN in the first array is skipped whatever the second array holds; 1 matches 1.0005
        // but not 1.002, so the tolerance lies between those two differences.
        Assert.True(Plugin.Matches(new[] { 1f, float.NaN }, new[] { 1.0005f, 9f }));
        Assert.False(Plugin.Matches(new[] { 1f, float.NaN }, new[] { 1.002f, 9f }));
    }

    /// <summary>
    /// Edits are "row=value" pairs over the Normal values; expected lists the start of each hint in order.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("0=0 1=2", "Dummy never")]
    [InlineData("0=0 13=2", "Dummy never")]
    [InlineData("0=1 17=5", "Passive never")]
    [InlineData("0=1", "")]
    [InlineData("5=0 6=2", "Ground bases landing 0")]
    [InlineData("5=2", "Bases only land")]
    [InlineData("6=2 4=2", "")]
    [InlineData("5=3 4=2", "Many landings")]
    [InlineData("4=0", "Spread 0")]
    [InlineData("2=2 11=5 12=1", "Bigger fleets|Very high")]
    [InlineData("2=2 11=2 12=2", "")]
    [InlineData("12=10", "Very high")]
    [InlineData("15=3 16=2", "New hive level|New hive head start")]
    public void Hints_FollowTheirRules(string edits, string expected)
    {
        // Both arrays start at every row's Normal value; opened stays as the baseline while v
        // takes the edits, so an empty edit list must give no hints.
        float[] opened = Enumerable.Range(0, Plugin.RowCount).Select(Plugin.NormalValue).ToArray(), v = (float[])opened.Clone();
        foreach (var edit in edits.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            v[int.Parse(edit.Split('=')[0])] = float.Parse(edit.Split('=')[1], CultureInfo.InvariantCulture);
        var hints = Plugin.Hints(v, opened);
        var starts = expected.Split('|', StringSplitOptions.RemoveEmptyEntries);
        // The count must match, so a rule that fires an extra hint fails the case; each hint only
        // has to start with its expected text, in order.
        Assert.Equal(starts.Length, hints.Count);
        for (int i = 0; i < starts.Length; i++) Assert.StartsWith(starts[i], hints[i]);
    }

    [Fact]
    public void ThreatAt_TruncatesAndNeverPassesMax()
    {
        // 50% of 7 is 3.5, which is truncated to 3; 150% of 3000 is held at the maximum of 3000.
        Assert.Equal(3, Plugin.ThreatAt(7, 50f));
        Assert.Equal(3000, Plugin.ThreatAt(3000, 150f));
    }

    [Fact]
    public void SpreadAndLanding_Helpers()
    {
        Plugin.SpreadFactor = 2f;
        // .125 is twice the .0625 spread chance that the unpatched game reports in PluginTests; a
        // factor of 0 gives -1 rather than 0.
        Assert.Equal(.125, Plugin.SpreadChance());
        Plugin.SpreadFactor = 0f;
        Assert.Equal(-1, Plugin.SpreadChance());
        Plugin.LandingFactor = .3f;
        // At factor .3 there is one pass and relay demand 1. A roll runs the check only below the
        // factor: .2 runs at .3, .4 does not, 0 does not at 0, and .99 does at 2.5.
        Assert.Equal(new[] { 1, 1 }, new[] { Plugin.LandingPasses(), (int)Plugin.ScaleRelayDemand(1f) });
        Assert.True(Plugin.LandingCheckRuns(.2f));
        Assert.False(Plugin.LandingCheckRuns(.4f));
        Plugin.LandingFactor = 0f;
        Assert.False(Plugin.LandingCheckRuns(0f));
        Plugin.LandingFactor = 2.4f;
        // 2.4 gives two passes and 2.5 gives three, so halves do not round to even; a relay cap of
        // 3 at factor 1.5 is 4.5, which gives 4.
        Assert.Equal(2, Plugin.LandingPasses());
        Plugin.LandingFactor = 2.5f;
        Assert.Equal(3, Plugin.LandingPasses());
        Assert.True(Plugin.LandingCheckRuns(.99f));
        Plugin.PerPlanetFactor = 1.5f;
        Assert.Equal(4, Plugin.ScalePlanetRelayCap(3));
    }

    [Fact]
    public void SupplyCountAndAssault_Scaling()
    {
        // At capacity 2.5, 12 becomes 30; a second argument of 20 caps it at 20, and 0 and -5 pass
        // through unscaled.
        Plugin.UnitCapacity = 2.5f;
        Assert.Equal(new[] { 30, 20, 0, -5 },
            new[] { Plugin.ScaleSupply(12), Plugin.ScaleSupply(12, 20), Plugin.ScaleSupply(0), Plugin.ScaleSupply(-5, 20) });
        // At fleet factor .1, 3 becomes .3 but is kept at 1, while 0 stays 0; at 1.5, 7 becomes
        // 10.5, which gives 11.
        Plugin.FleetSizeFactor = .1f;
        Assert.Equal(1, Plugin.ScaleCount(3));
        Assert.Equal(0, Plugin.ScaleCount(0));
        Plugin.FleetSizeFactor = 1.5f;
        Assert.Equal(11, Plugin.ScaleCount(7));
        Plugin.UnitCapacity = 2f;
        // Capacity 2 bounds an assault between 2.5 and 720; at capacity 10 the top is 1440, so the
        // upper bound grows more slowly than the capacity.
        Assert.Equal(new[] { 720f, 2.5f, 100f }, new[] { Plugin.ClampAssault(1000f), Plugin.ClampAssault(1f), Plugin.ClampAssault(100f) });
        Plugin.UnitCapacity = 10f;
        Assert.Equal(1440f, Plugin.ClampAssault(5000f));
    }

    [Theory]
    [InlineData(100, ETargetType.Enemy, ETargetType.Enemy, 25)]
    [InlineData(2, ETargetType.Enemy, ETargetType.Player, 1)]
    [InlineData(100, ETargetType.Player, ETargetType.Enemy, 250)]
    [InlineData(100, ETargetType.Player, ETargetType.Player, 100)]
    [InlineData(0, ETargetType.Player, ETargetType.Enemy, 0)]
    public void ScaleDamage_DividesHitsOnEnemiesAndMultipliesTheirs(int damage, ETargetType target, ETargetType caster, int expected)
    {
        // Health factor 4 divides every hit on an enemy, whoever casts it: 100 gives 25, and 2
        // gives 0.5, which is kept at 1. Damage factor 2.5 turns an enemy's hit of 100 on the
        // player into 250; player-on-player hits and a zero hit are unchanged.
        Plugin.EnemyHealthFactor = 4f;
        Plugin.EnemyDamageFactor = 2.5f;
        Assert.Equal(expected, Plugin.ScaleDamage(damage, target, caster));
    }

    [Theory]
    [InlineData(3f, 600, 200)]
    [InlineData(100f, 50, 1)]
    [InlineData(.5f, 1000000000, 1000000000)]
    public void ScaleThreat_DividesByFrequency(float frequency, int threat, int expected)
    {
        // 600 at frequency 3 gives 200; 50 at frequency 100 gives .5, which is kept at 1; at
        // frequency .5, 1000000000 stays as it is instead of doubling.
        Plugin.AttackFrequency = frequency;
        Assert.Equal(expected, Plugin.ScaleThreat(threat));
    }
}
