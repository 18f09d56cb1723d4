// Stand-in for the outside editor "Sysadex Studio": it starts a game with SYSADEX_STUDIO_PIPE, SYSADEX_STUDIO_TOKEN and
// SYSADEX_STUDIO_PROJECT_ROOT set, connects to the game's Studio bridge pipe, sends a few requests and prints the answers.
// Usage: StudioEditor <game project folder> [capture.png]
// Wire format: each message is a 4-byte little-endian length and UTF-8 JSON ({id, method, parameters, token, protocolVersion}).
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: StudioEditor <game project folder> [capture.png]");
    return 2;
}

var projectRoot = Path.GetFullPath(args[0]);
var capturePath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "studio-editor", "capture.png"));
var pipeName = $"studio-editor-{Environment.ProcessId}";
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

var start = new ProcessStartInfo("dotnet", ["run", "--project", projectRoot]) { WorkingDirectory = projectRoot, UseShellExecute = false };
start.Environment["SYSADEX_STUDIO_PIPE"] = pipeName;
start.Environment["SYSADEX_STUDIO_TOKEN"] = token;
start.Environment["SYSADEX_STUDIO_PROJECT_ROOT"] = projectRoot;
using var game = Process.Start(start)!;
Console.WriteLine($"editor: started the game (pid {game.Id}) in {projectRoot}, pipe '{pipeName}'");
var failures = 0;
try
{
    using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
    pipe.Connect(TimeSpan.FromMinutes(3));
    var next = 0;
    JsonNode? Send(string method, object? parameters = null, string? withToken = null)
    {
        var request = new JsonObject
        {
            ["id"] = $"r{++next}",
            ["method"] = method,
            ["parameters"] = parameters is null ? null : JsonSerializer.SerializeToNode(parameters),
            ["token"] = withToken ?? token,
            ["protocolVersion"] = 1,
        };
        var body = Encoding.UTF8.GetBytes(request.ToJsonString());
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        pipe.Write(header);
        pipe.Write(body);
        pipe.Flush();
        pipe.ReadExactly(header);
        var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        pipe.ReadExactly(reply);
        var response = JsonNode.Parse(reply)!;
        var text = response.ToJsonString();
        Console.WriteLine($"{method,-22} -> {(text.Length > 600 ? text[..600] + "..." : text)}");
        return response;
    }

    bool Expect(JsonNode? response, bool success)
    {
        var ok = response?["success"]?.GetValue<bool>() == success;
        if (!ok) failures++;
        return ok;
    }

    Expect(Send("health"), true);
    Expect(Send("logs", new { limit = 5 }), true);
    Expect(Send("content.revision"), true);
    Expect(Send("content.reload"), true);
    var instances = Send("instances");
    Expect(instances, true);
    var scene = instances?["data"]?.AsArray().Where(i => i?["sceneInstanceId"] is not null).ToList() ?? [];
    if (scene.Count == 0)
    {
        Console.WriteLine("editor: the room has no scene instances; capture and sprite review skipped");
        failures++;
    }
    else
    {
        var ids = scene.Select(i => i!["sceneInstanceId"]!.GetValue<string>()).ToArray();
        Expect(Send("capture", new { instanceIds = ids, outputPath = capturePath, padding = 8, scale = 1 }), true);
        Console.WriteLine($"editor: capture exists: {File.Exists(capturePath)} ({capturePath})");
        if (!File.Exists(capturePath)) failures++;
        var target = scene[0]!;
        var (width, height) = (target["spriteWidth"]!.GetValue<uint>(), target["spriteHeight"]!.GetValue<uint>());
        var candidates = new[] { (0, 200, 120), (200, 60, 60) }.Select((c, n) => new
        {
            nodeId = $"candidate-{n + 1}",
            imageBase64 = Convert.ToBase64String(SolidPng((int)width, (int)height, (byte)c.Item1, (byte)c.Item2, (byte)c.Item3)),
            width,
            height,
        }).ToArray();
        Expect(Send("spriteReview.present", new { studyId = "study-1", instanceIds = new[] { target["sceneInstanceId"]!.GetValue<string>() }, candidates }), true);
        Expect(Send("spriteReview.select", new { delta = 1 }), true);
        Expect(Send("spriteReview.decide", new { action = "promote" }), true);
        Expect(Send("spriteReview.clear"), true);
    }

    Expect(Send("health", withToken: "not-the-token"), false);
}
catch (Exception failure)
{
    Console.Error.WriteLine($"editor: {failure.Message}");
    failures++;
}
finally
{
    // The editor closes the game it started.
    if (!game.HasExited) game.Kill(entireProcessTree: true);
    game.WaitForExit();
}

Console.WriteLine(failures == 0 ? "editor: all answers as expected" : $"editor: {failures} unexpected answer(s)");
return failures == 0 ? 0 : 1;

// A PNG of one colour (RGBA, no filtering).
static byte[] SolidPng(int width, int height, byte r, byte g, byte b)
{
    var raw = new MemoryStream();
    using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
    {
        var row = new byte[1 + (width * 4)];
        for (var x = 0; x < width; x++) { row[1 + (x * 4)] = r; row[2 + (x * 4)] = g; row[3 + (x * 4)] = b; row[4 + (x * 4)] = 255; }
        for (var y = 0; y < height; y++) z.Write(row);
    }

    var png = new MemoryStream();
    png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
    var header = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(header, width);
    BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
    header[8] = 8;
    header[9] = 6;
    Chunk(png, "IHDR", header);
    Chunk(png, "IDAT", raw.ToArray());
    Chunk(png, "IEND", []);
    return png.ToArray();
}

static void Chunk(Stream png, string type, byte[] data)
{
    var buffer = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
    png.Write(buffer);
    var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
    png.Write(typed);
    BinaryPrimitives.WriteUInt32BigEndian(buffer, Crc32(typed));
    png.Write(buffer);
}

static uint Crc32(byte[] bytes)
{
    var crc = 0xFFFFFFFFu;
    foreach (var value in bytes)
    {
        crc ^= value;
        for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }

    return ~crc;
}
