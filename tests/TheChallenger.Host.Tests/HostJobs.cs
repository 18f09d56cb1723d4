/*
 * Runs the host's Main in-process for each command-line job and checks the exit code and the text
 * written to standard output and standard error. RunHost swaps the process-wide Console writers
 * for string writers and restores them afterwards. Console is shared across the process, so test
 * parallelisation is turned off for the whole assembly to keep two captures from mixing.
 */
using System.Text.RegularExpressions;
using TheChallenger.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheChallenger.HostSpecs;

/// <summary>Each job as a user starts it: through Main, reading what it prints.</summary>
public class HostJobs
{
    /// <summary>
    /// Blocks on Main's task, so the result holds the exit code and everything printed up to that
    /// point.
    /// </summary>
    private static (int Code, string Out, string Error) RunHost(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var (capturedOut, capturedError) = (new StringWriter(), new StringWriter());
        Console.SetOut(capturedOut);
        Console.SetError(capturedError);
        try
        {
            return (Program.Main(args).GetAwaiter().GetResult(), capturedOut.ToString(), capturedError.ToString());
        }
        finally
        {
            // Restoring in finally keeps later output from still going into this call's writers
            // when Main throws.
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    [Fact]
    public void HelpAndNoModePrintTheUsage()
    {
        // Both "--help" and an empty argument list must print the usage and exit with 0.
        foreach (var args in new[] { ["--help"], Array.Empty<string>() })
        {
            var (code, output, _) = RunHost(args);
            Assert.Equal(0, code);
            Assert.Contains(HostOptions.Usage, output);
        }
    }

    [Fact]
    public void VersionNamesTheHostWireAndSimulation()
    {
        var (code, output, _) = RunHost("--version");
        Assert.Equal(0, code);
        // The text after "sim" is matched only as 32 lowercase hex characters.
        Assert.Matches(@"^TheChallenger\.Host \S+ wire 1 sim [0-9a-f]{32}", output);
    }

    [Fact]
    public void ABadArgumentPrintsTheErrorAndUsageToStderrWithExit2()
    {
        // A --players value outside 1..4 is a usage error: stdout stays empty, and stderr holds
        // the message followed by the usage.
        var (code, output, error) = RunHost("--players", "9");
        Assert.Equal(ExitCodes.Usage, code);
        Assert.Equal("", output);
        Assert.StartsWith("--players must be 1..4.", error);
        Assert.Contains(HostOptions.Usage, error);
    }

    [Fact]
    public void ListLevelsPrintsOneLinePerLevel()
    {
        var (code, output, _) = RunHost("--list-levels");
        Assert.Equal(0, code);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries drops the empty piece after the last newline, so exactly ten levels
        // are counted, the third being level 3.
        Assert.Equal(10, lines.Length);
        Assert.Matches(@"^\s+3\s+ember-quarry\s", lines[2]);
    }

    [Fact]
    public void ValidateFindsALevelByNumberIdOrFileNameAndRefusesAnUnknownOne()
    {
        // A number, a level id and a file name all resolve to the same level.
        foreach (var reference in new[] { "3", "ember-quarry", "level-03" })
        {
            var (code, output, _) = RunHost("--validate", reference);
            Assert.Equal(0, code);
            Assert.StartsWith("VALID level 3 'ember-quarry': min ", output);
            Assert.Contains("shares: ", output);
        }

        var (failed, _, error) = RunHost("--validate", "nowhere");
        Assert.Equal(ExitCodes.Failed, failed);
        Assert.StartsWith("FAILED no level 'nowhere'. Levels: 1 ", error);
    }

    [Fact]
    public void RunPlaysAMatchToItsOutcomeAndPrintsTheTimeline()
    {
        // The one-minute cap can stop the match while it is still running, so exit codes 0, 3 and
        // 4 are all accepted and checked against the printed outcome below.
        var (code, output, _) = RunHost("--run", "1", "--players", "2", "--max-minutes", "1", "--seed", "3");
        Assert.Contains(code, new[] { 0, 3, 4 });
        Assert.StartsWith("LEVEL 1 training-grounds \"Training Grounds\" min=10% ", output);
        Assert.Contains("WAVE 1/5 tick=", output);
        var outcome = Regex.Match(output, @"OUTCOME (\w+) tick=");
        Assert.True(outcome.Success, output);
        Assert.Equal(code switch { 0 => "Victory", 3 => "Defeat", _ => "InProgress" }, outcome.Groups[1].Value);
        Assert.Contains("SEAT 101 \"Bot-1 (Warrior)\" alive=", output);
        Assert.Contains("SEAT 102 \"Bot-2 (Assassin)\" alive=", output);
        // The seats are piloted: every bot fights, so none ends the match without damage dealt.
        Assert.DoesNotContain(" damage=0.0 ", output);
    }

    [Fact]
    public void RunRefusesAConfigFileItCannotRead()
    {
        var path = Path.Combine(Path.GetTempPath(), $"tc-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, "{ not json");
        try
        {
            // A file with invalid JSON and a path that does not exist fail with the same message.
            foreach (var file in new[] { path, path + ".missing" })
            {
                var (code, _, error) = RunHost("--run", "1", "--config", file);
                Assert.Equal(ExitCodes.Failed, code);
                Assert.Equal($"--config: cannot read '{file}'.", error.Trim());
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SmokeHashDependsOnlyOnSeedAndTicks()
    {
        // Two runs with seed 1 must print identical lines, and seed 2 must change the hash.
        var first = RunHost("--smoke", "200", "--seed", "1");
        var second = RunHost("--smoke", "200", "--seed", "1");
        var other = RunHost("--smoke", "200", "--seed", "2");
        Assert.Equal(0, first.Code);
        Assert.Matches(@"^SMOKE ticks=200 seed=1 hash=[0-9a-f]{16}\s*$", first.Out);
        Assert.Equal(first.Out, second.Out);
        Assert.NotEqual(first.Out.Split("hash=")[1], other.Out.Split("hash=")[1]);
    }
}
