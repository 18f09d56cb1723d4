using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>The client's start: options, content and settings, then the window on the menu.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (!GameOptions.TryParse(args, out var options, out var error))
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine(GameOptions.Usage);
            return 2;
        }
        switch (options.Mode)
        {
            case GameMode.Help:
                Console.WriteLine(GameOptions.Usage);
                return 0;
            case GameMode.Version:
                Console.WriteLine(GameOptions.VersionLine);
                return 0;
        }

        LoggingBootstrap.Apply(new LoggingConfig(), "TheChallenger.Game");
        try
        {
            var content = ContentLoader.Load();
            if (!content.Succeeded)
            {
                Console.Error.WriteLine("FAILED content did not load:");
                foreach (var line in content.Errors) Console.Error.WriteLine("  " + line);
                return 1;
            }

            var settings = ClientSettings.Load(ClientSettings.DefaultPath);
            var rooms = new ChallengerRooms(content.Catalog!, settings, ClientSettings.DefaultPath)
            {
                AutoConnect = options.ConnectAddress is not null,
                SmokeReady = options.Ready,
            };
            if (options.ConnectAddress is { } address) rooms.ConnectAddress = address;
            var game = new TalvoVia.Game(WindowSettings(settings), rooms);
            // With --connect the client opens straight on the lobby, which joins the host.
            game.LoadRoom(options.ConnectAddress is null ? "menu" : "lobby");
            game.Run();
            return 0;
        }
        finally
        {
            LoggingBootstrap.Shutdown();
        }
    }

    /// <summary>The window from the stored settings, on a 1600 × 900 GUI canvas (the lobby's two columns need ≈ 1430).</summary>
    public static GameSettings WindowSettings(ClientSettings settings) => new()
    {
        Title = "The Challenger",
        // Beside the program, where the build links the Inter faces: a studio launch would otherwise read the source folder, which lacks them.
        AssetsRoot = Path.Combine(AppContext.BaseDirectory, ".Resources"),
        Width = settings.WindowWidth > 0 ? (uint)settings.WindowWidth : null,
        Height = settings.WindowHeight > 0 ? (uint)settings.WindowHeight : null,
        Fullscreen = settings.Fullscreen,
        UiLogicalWidth = 1600f,
        UiLogicalHeight = 900f,
        UiScaleMode = UiScaleMode.Expand,
        AntialiasingLevel = 4,
    };
}
