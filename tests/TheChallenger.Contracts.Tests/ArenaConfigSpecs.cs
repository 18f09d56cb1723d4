/*
 * Tests arena configs against the shipped content, which is loaded once into a static field. The
 * tests check that each level's minimum preset passes, that a config survives a JSON round trip
 * and that broken text is refused. They also check that each kind of faulty config is refused with
 * its first error as the reason.
 */
using TheChallenger.Contracts;

namespace TheChallenger.ContractsSpecs;

public class ArenaConfigSpecs
{
    /// <summary>
    /// Loaded once for the class; the null-forgiving operator assumes the shipped content loads.
    /// </summary>
    static readonly ContentCatalog Content = ContentLoader.Load().Catalog!;

    [Fact]
    public void MinimumPresetIsAcceptableAndTheEmptyConfigIsBelowTheMinimum()
    {
        foreach (var level in Content.Levels)
        {
            var preset = ArenaConfigPresets.Minimum(level, Content);
            var check = ArenaConfigValidator.Check(preset, level, Content);
            Assert.True(check.IsAcceptable, check.RefusalReason);
            Assert.Equal(level.MinDifficultyPercent, check.MinimumPercent);

            var empty = ArenaConfig.ForLevel(level.Id);
            var low = ArenaConfigValidator.Check(empty, level, Content);
            // An empty config has no errors yet is still refused: falling below the minimum counts
            // as a refusal, not an error.
            Assert.Empty(low.Errors);
            Assert.False(low.IsAcceptable);
            Assert.Contains("minimum", low.RefusalReason);
        }
    }

    [Fact]
    public void ConfigRoundTripsThroughJsonAndGarbageIsRefused()
    {
        var level = Content.FindLevel("ember-quarry")!;
        var config = ArenaConfigPresets.Minimum(level, Content).WithPercent("brute", "speed", 35);
        Assert.True(ArenaConfig.TryParse(config.ToJson(), out var parsed, out var error), error);
        Assert.Equal(config.LevelId, parsed.LevelId);
        Assert.Equal(35, parsed.Percent("brute", "speed"));
        Assert.Equal(config.Percent("hound", "health"), parsed.Percent("hound", "health"));
        // A creature type absent from the config reads as 0 percent.
        Assert.Equal(0, parsed.Percent("ghost", "health"));
        Assert.False(ArenaConfig.TryParse("{ not json", out _, out error));
        Assert.NotEmpty(error);
        // Valid JSON without the needed fields is refused as well.
        Assert.False(ArenaConfig.TryParse("{}", out _, out _));
    }

    [Theory]
    [InlineData("level", "other-level")]
    [InlineData("caps", "99")]
    [InlineData("type", "ghost")]
    [InlineData("trait", "luck")]
    [InlineData("range", "110")]
    [InlineData("range", "-10")]
    [InlineData("grid", "15")]
    public void ValidatorRefuses(string fault, string value)
    {
        var level = Content.FindLevel("1")!;
        var config = ArenaConfigPresets.Minimum(level, Content);
        // The "range" and "grid" rows fall through to the last arm, which sets grunt health to
        // 110, -10 or 15.
        config = fault switch
        {
            "level" => config with { LevelId = value },
            "caps" => config with { CapsVersion = int.Parse(value) },
            "type" => config.WithPercent(value, "health", 10),
            "trait" => config.WithPercent("grunt", value, 10),
            _ => config.WithPercent("grunt", "health", int.Parse(value)),
        };
        var check = ArenaConfigValidator.Check(config, level, Content);
        Assert.False(check.IsAcceptable);
        Assert.NotEmpty(check.Errors);
        // The refusal reason is the first error in the list.
        Assert.Equal(check.Errors[0], check.RefusalReason);
    }
}
