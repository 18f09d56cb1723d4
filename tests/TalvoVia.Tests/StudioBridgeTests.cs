/*
 * Runs a game as if the editor had launched it, by setting the three launch variables before the
 * game is built, then checks the game's bridge from a client on a second thread. Each message on
 * the named pipe is a four-byte little-endian length followed by that many bytes of UTF-8 JSON.
 * StudioSession is the xunit class fixture: its constructor blocks in Game.Run until the client
 * has sent every request and stored each answer under its label. The tests then only read those
 * stored answers, so they need no pipe of their own.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SFML.System;
using TalvoVia;

namespace TalvoVia.Specs;

/// <summary>Runs one game launched "by the editor" (the three variables set) and talks to its bridge over the pipe.</summary>
public sealed class StudioSession
{
    /// <summary>
    /// Keyed by request label, which each request also sends as its id; the client thread fills it
    /// before the constructor returns.
    /// </summary>
    public readonly Dictionary<string, JsonNode> Answers = [];
    public readonly string CapturePath = Path.Combine(TestGame.TempDir(), "capture.png");
    /// <summary>
    /// Counts runs of the room design: one for the first load plus one per reload, so the reload
    /// test expects 2.
    /// </summary>
    public int Replays;
    /// <summary>
    /// A fresh pipe name and token per session; every request carries this token unless a test
    /// overrides it.
    /// </summary>
    private readonly string pipeName = $"talvovia-test-{Guid.NewGuid():N}";
    private readonly string token = Guid.NewGuid().ToString("N");

    public StudioSession()
    {
        var variables = new Dictionary<string, string>
        {
            [StudioLaunchEnvironment.PipeName] = pipeName,
            [StudioLaunchEnvironment.SessionToken] = token,
            [StudioLaunchEnvironment.ProjectRoot] = AppContext.BaseDirectory,
        };
        // Saved here and put back in finally, so whatever the run leaves in the log settings does
        // not reach later tests.
        var (sink, level) = (Log.Sink, Log.MinimumLevel);
        foreach (var (name, value) in variables) Environment.SetEnvironmentVariable(name, value);
        try
        {
            // Talk runs on a pool thread because Game.Run below holds this thread until the window
            // closes.
            var client = Task.Run(Talk);
            var game = TestGame.Make(_ =>
            {
                Replays++;
                // The instance id "crate-a" is what the capture and sprite review requests name.
                new Probe("crate") { Position = new Vector2f(40, 40), SceneInstanceId = "crate-a" };
                new Probe { OnStep = self =>
                {
                    // Logs a warning on the first step, which gives the logs request an entry the
                    // logs test looks for.
                    if (self.Steps == 1) Log.Warn("probe ready");
                    // Closes the game once the client has finished, so Run returns without waiting
                    // out the 30-second cap.
                    if (client.IsCompleted) self.Engine.Close();
                } };
            });
            game.ExitAfter(30f);
            game.Run();
            // Rethrows any exception from the client thread as itself rather than wrapped in an
            // AggregateException.
            client.GetAwaiter().GetResult();
        }
        finally
        {
            // Clears the variables even when the run fails, so later tests do not start as if the
            // editor had launched them.
            foreach (var name in variables.Keys) Environment.SetEnvironmentVariable(name, null);
            (Log.Sink, Log.MinimumLevel) = (sink, level);
        }
    }

    private void Talk()
    {
        // Requests go out in order on one connection; select and decide act on the review that
        // present opened.
        using var pipe = Connect();
        var png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, ".Resources", ".Images", "player.png")));
        Ask(pipe, "health", "health");
        Ask(pipe, "logs", "logs", new { limit = 1 });
        Ask(pipe, "reload", "content.reload");
        Ask(pipe, "capture", "capture", new { instanceIds = new[] { "crate-a" }, outputPath = CapturePath });
        Ask(pipe, "present", "spriteReview.present", new { studyId = "s1", instanceIds = new[] { "crate-a" }, candidates = new[]
        {
            new { nodeId = "n1", imageBase64 = png, width = 32, height = 32 },
            new { nodeId = "n2", imageBase64 = png, width = 32, height = 32 },
        } });
        // Present selects n1; the test expects n2 after a delta of -1, so stepping back from the
        // first candidate lands on the last.
        Ask(pipe, "select", "spriteReview.select", new { delta = -1 });
        Ask(pipe, "decide", "spriteReview.decide", new { action = "promote" });
        Ask(pipe, "badDecision", "spriteReview.decide", new { action = "burn" });
        // The refusals follow the successful calls on the same connection; their answers are still
        // read back from it.
        Ask(pipe, "wrongToken", "health", tokenOverride: "wrong");
        Ask(pipe, "wrongVersion", "health", version: 2);
        Ask(pipe, "unknown", "teleport");
        Ask(pipe, "notOffered", "scenario", new { name = "boss" });

        // The header 00 00 00 7F reads little-endian as 0x7F000000, a claimed length of
        // 2,130,706,432 bytes, and no body follows.
        using var second = Connect();
        second.Write(new byte[] { 0, 0, 0, 0x7F });
        Answers["tooLarge"] = Read(second);
    }

    private NamedPipeClientStream Connect()
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(TimeSpan.FromSeconds(20));
        return pipe;
    }

    private void Ask(Stream pipe, string label, string method, object? parameters = null, string? tokenOverride = null, int version = 1)
    {
        // A missing parameters argument is serialized as null; id carries the label so each answer
        // can be matched to its request.
        var request = JsonSerializer.SerializeToUtf8Bytes(new { id = label, method, parameters, token = tokenOverride ?? token, protocolVersion = version });
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, request.Length);
        // Header and body go out in a single write.
        pipe.Write([.. header, .. request]);
        Answers[label] = Read(pipe);
    }

    private static JsonNode Read(Stream pipe)
    {
        var header = new byte[4];
        pipe.ReadExactly(header);
        // The length comes from the prefix, so the answer is read in full before it is parsed;
        // ReadExactly throws if the stream ends early.
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        pipe.ReadExactly(body);
        return JsonNode.Parse(Encoding.UTF8.GetString(body))!;
    }
}

/// <summary>The bridge's jobs and refusals on the pipe, against a running <see cref="Game"/>.</summary>
public sealed class StudioBridgeTests(StudioSession session) : IClassFixture<StudioSession>
{
    /// <summary>
    /// Checks that the answer succeeded and echoes the request label as its id, then returns its
    /// data node.
    /// </summary>
    private JsonNode Data(string label)
    {
        var answer = session.Answers[label];
        Assert.True(answer["success"]!.GetValue<bool>(), answer.ToJsonString());
        Assert.Equal(label, answer["id"]!.GetValue<string>());
        return answer["data"]!;
    }

    private void AssertRefused(string label, string code) =>
        Assert.Equal((false, code), (session.Answers[label]["success"]!.GetValue<bool>(), session.Answers[label]["errorCode"]!.GetValue<string>()));

    [Fact]
    public void Health_reports_the_protocol_version_room_and_offered_methods()
    {
        var health = Data("health");
        Assert.Equal(StudioProtocol.ProtocolVersion, health["protocolVersion"]!.GetValue<int>());
        Assert.Equal("test", health["room"]!.GetValue<string>());
        Assert.Contains("capture", health["methods"]!.AsArray().Select(m => m!.GetValue<string>()));
    }

    [Fact]
    public void Logs_come_from_the_games_buffer_up_to_the_limit()
    {
        var entry = Assert.Single(Data("logs").AsArray());
        Assert.Contains("probe ready", entry!["text"]!.GetValue<string>());
    }

    [Fact]
    public void Reload_replays_the_room_and_reports_the_content_revision()
    {
        Assert.Equal(64, Data("reload")["revision"]!.GetValue<string>().Length);
        // Two design runs: the initial load and the one the reload request triggered.
        Assert.Equal(2, session.Replays);
    }

    [Fact]
    public void Capture_writes_a_png_of_the_chosen_instances()
    {
        Assert.Equal(1, Data("capture")["instance_count"]!.GetValue<int>());
        Assert.Equal((48, 48), TestGame.PngSize(session.CapturePath));
    }

    [Fact]
    public void A_sprite_review_presents_candidates_selects_one_and_records_the_decision()
    {
        Assert.Equal(("n1", 2), (Data("present")["selectedNodeId"]!.GetValue<string>(), Data("present")["count"]!.GetValue<int>()));
        Assert.Equal("n2", Data("select")["selectedNodeId"]!.GetValue<string>());
        Assert.Equal("promote", Data("decide")["decision"]!["action"]!.GetValue<string>());
        AssertRefused("badDecision", "SPRITE_REVIEW_DECISION_INVALID");
    }

    [Fact]
    public void Wrong_tokens_versions_methods_capabilities_and_sizes_are_refused()
    {
        AssertRefused("wrongToken", "UNAUTHORIZED");
        AssertRefused("wrongVersion", "PROTOCOL_VERSION");
        AssertRefused("unknown", "UNKNOWN_METHOD");
        AssertRefused("notOffered", "CAPABILITY_DISABLED");
        AssertRefused("tooLarge", "MESSAGE_TOO_LARGE");
        // A refused request still echoes its id.
        Assert.Equal("wrongToken", session.Answers["wrongToken"]["id"]!.GetValue<string>());
    }
}
