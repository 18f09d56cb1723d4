/*
 * Checks the shipped content and the loader's errors. One test loads the real content and checks
 * that it covers every hazard kind and every ability kind. The other copies the content to a temp
 * folder, deletes or overwrites one file, and expects the load to fail with an error naming that
 * file.
 */
using TheChallenger.Contracts;

namespace TheChallenger.ContractsSpecs;

public class ContentSpecs
{
    /// <summary>
    /// Puts all loader errors in the failure message, so a broken content file shows what went
    /// wrong.
    /// </summary>
    static ContentCatalog Shipped()
    {
        var result = ContentLoader.Load();
        Assert.True(result.Succeeded, string.Join("\n", result.Errors));
        return result.Catalog!;
    }

    [Fact]
    public void ShippedContentLoadsAndCoversEveryHazardAndAbilityKind()
    {
        var content = Shipped();
        Assert.True(content.Levels.Count >= 3);
        Assert.Equal("ember-quarry", content.FindLevel("level-03")!.Id);
        // A level found by its number and by its id is the same object.
        Assert.Same(content.FindLevel("3"), content.FindLevel("ember-quarry"));
        Assert.Contains(content.Levels, level => level.Waves.Any(wave => wave.Boss) && level.Roster.ContainsKey(CreatureTypeCatalog.BossKey));
        // Taken together, the levels use each hazard kind and no other.
        Assert.Equal(HazardKinds.All.Order(), content.Levels.SelectMany(l => l.Hazards).Select(h => h.Kind).Distinct().Order());
        // Ability kinds are collected only from creature types that appear in some level's roster.
        var used = content.Levels.SelectMany(l => l.Roster.Keys).Distinct()
            .SelectMany(key => content.CreatureTypes.Find(key)!.Abilities).Select(a => a.Kind).Distinct();
        Assert.Equal(AbilityKinds.All.Order(), used.Order());
        Assert.Equal(3, content.Rules.SizeBuckets.Count);
    }

    /// <summary>
    /// Rows: rules.json deleted, truncated JSON, a level with six empty waves, and a roster naming
    /// an unknown type.
    /// </summary>
    [Theory]
    [InlineData("rules.json", null)]
    [InlineData("levels/level-02.json", "{ \"id\": \"frost-hollow\", \"waves\": [")]
    [InlineData("levels/level-02.json", "{ \"id\": \"x\", \"number\": 2, \"waves\": [{},{},{},{},{},{}] }")]
    [InlineData("levels/level-02.json", "{ \"id\": \"x\", \"number\": 2, \"roster\": { \"ghost\": 3 }, \"waves\": [{}] }")]
    public void MissingOrBrokenFileFailsNamingTheFile(string file, string? text)
    {
        var directory = Path.Combine(Path.GetTempPath(), "tc-content-" + Guid.NewGuid().ToString("N"));
        foreach (var source in Directory.GetFiles(ContentLoader.DefaultDirectory, "*.json", SearchOption.AllDirectories))
        {
            // Keeps each file's relative path, so the loader finds the same layout in the copy.
            var target = Path.Combine(directory, Path.GetRelativePath(ContentLoader.DefaultDirectory, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
        }

        var path = Path.Combine(directory, file);
        if (text is null)
            File.Delete(path);
        else
            File.WriteAllText(path, text);
        try
        {
            var result = ContentLoader.Load(directory);
            Assert.False(result.Succeeded);
            // Only the file name is matched, since the error text may not contain the temp folder
            // path.
            Assert.Contains(result.Errors, error => error.Contains(Path.GetFileName(file)));
        }
        finally
        {
            // Deletes the whole copied folder even when an assertion fails.
            Directory.Delete(directory, true);
        }
    }
}
