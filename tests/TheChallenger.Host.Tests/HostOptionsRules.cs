/*
 * Checks HostOptions.TryParse against argument lines. Each refused line must fail with the message
 * of the rule it breaks and leave the mode at None. Accepted lines must give canonical options
 * whatever the flag order.
 */
using TheChallenger.Host;

namespace TheChallenger.HostSpecs;

public class HostOptionsRules
{
    /// <summary>
    /// Each line is split on single spaces, so "--config-json {}" arrives as two arguments. The
    /// rows cover mode conflicts, missing values (a following flag is not taken as a value), range
    /// checks, flags outside their mode and unknown names, where "--Port" shows that matching is
    /// case-sensitive.
    /// </summary>
    [Theory]
    [InlineData("--run 1 --smoke 5", "conflicts with the mode already chosen")]
    [InlineData("--run 1 --run 2", "'--run' was given twice.")]
    [InlineData("--run", "'--run' needs a value.")]
    [InlineData("--run --players 2", "'--run' needs a value.")]
    [InlineData("--smoke 10 --players 2", "only apply to --run.")]
    [InlineData("--serve --verbose", "only apply to --run.")]
    [InlineData("--run 1 --players 0", "--players must be 1..4.")]
    [InlineData("--run 1 --max-minutes 601", "--max-minutes must be 1..600.")]
    [InlineData("--smoke 0", "--smoke needs a tick count between 1 and 1000000.")]
    [InlineData("--serve --port 0", "--port needs 1–65535.")]
    [InlineData("--serve --bind nowhere", "--bind needs an IP address.")]
    [InlineData("--run 1 --class Mage", "--class must be one of Warrior, Assassin.")]
    [InlineData("--run 1 --pilot-difficulty brutal", "--pilot-difficulty must be easy, normal or hard.")]
    [InlineData("--run 1 --seed -1", "--seed must be a non-negative integer.")]
    [InlineData("--validate 3 --config a.json", "--config needs --run or --serve.")]
    [InlineData("--run 1 --config-json {}", "--config-json needs --serve without --config.")]
    [InlineData("--list-levels --seed 3", "--seed only applies to --run and --smoke.")]
    [InlineData("--run 1 --port 5000", "--port, --bind and --level require --serve or --lobby.")]
    [InlineData("--lobby --level 2", "Choose the level when creating a room.")]
    [InlineData("--lobby --idle-seconds 5", "--idle-seconds requires --serve.")]
    [InlineData("--Port 5", "Unknown argument '--Port'.")]
    public void RefusesWithTheRuleThatFailed(string line, string message)
    {
        Assert.False(HostOptions.TryParse(line.Split(' '), out var options, out var error));
        Assert.Contains(message, error);
        Assert.Equal(HostMode.None, options.Mode);
    }

    [Fact]
    public void AcceptsRunFlagsInAnyOrderAndCanonicalisesNames()
    {
        // Class and difficulty are matched without regard to case and stored as "Assassin" and
        // "hard"; the mode flag may come after its options.
        Assert.True(HostOptions.TryParse(
            ["--seed", "7", "--class", "assassin", "--run", "ember-quarry", "--players", "3", "--pilot-difficulty", "HARD", "--verbose"],
            out var options, out var error), error);
        Assert.Equal(new HostOptions
        {
            Mode = HostMode.Run, Level = "ember-quarry", Players = 3, ClassId = "Assassin", Seed = 7,
            PilotDifficulty = "hard", Verbose = true,
        }, options);
    }

    [Fact]
    public void HelpWinsOverEverythingBeforeIt()
    {
        // An -h after a complete run line still succeeds, with mode None and an empty error, so
        // help is given instead of the run.
        Assert.True(HostOptions.TryParse(["--run", "1", "--players", "2", "-h"], out var options, out var error));
        Assert.Equal((HostMode.None, ""), (options.Mode, error));
    }
}
