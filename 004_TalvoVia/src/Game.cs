using System.Diagnostics;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace TalvoVia;

/// <summary>
/// Runtime event pump with SFML-backed rendering.
/// Use <see cref="HeadlessGameHost"/> when configuration requests headless simulation.
/// </summary>
public sealed class Game : IDisposable
{
    public Gamepad Gamepad { get; } = new();

    public Particles Particles { get; } = new();

    private readonly RectangleShape blackScreen;
    private bool roomChanged;
    private string? pendingRoomName;
    private float renderDeltaSeconds;
    private float freezeSecondsLeft;

    // Topology hash of the dynamic auto-tiles, compared each step to decide
    // whether they need to be resolved again.
    private int dynamicAutoTileHash;
    private bool hasDynamicAutoTileHash;

    // Off-screen target the scene is drawn into when PostProcess is set. Created
    // lazily, re-created on window resize, and disabled for good if the GPU
    // refuses it (the scene then draws straight to the window, unprocessed).
    private RenderTexture? sceneTexture;
    private bool sceneTextureFailed;

    // The camera-independent view for GUI drawing, rebuilt on every resize.
    private View? uiView;
    private UiViewMath.Layout uiLayout;

    // Log buffer feeding the Studio bridge's log provider.
    private MemoryLogSink? studioLogBuffer;

    // Scene-data watcher, set in Run() and disposed with the game.
    private SceneDataWatcher? sceneWatcher;
    private FixedTimestep timestep = new(60, 250);
    private readonly Stopwatch lifeClock = Stopwatch.StartNew();
    private readonly InputState<Keyboard.Key> keyboard = new();
    private readonly InputState<Mouse.Button> mouseButtons = new();
    private readonly SpriteReviewSession spriteReview = new();
    private readonly PushOutScratch<GameObject> pushOutScratch = new();
    // Live Collision callbacks still allowed in the current step.
    private int contactBudgetThisStep = int.MaxValue;
    private readonly List<GameObject> collisionScratch = [];
    private readonly List<GameObject> neighborScratch = [];
    private readonly GameObjectPushOutDriver pushOutDriver;
    private bool contactCapWarned;
    // Broadphase for large collider snapshots; below GridActivationThreshold
    // the plain snapshot list is scanned instead.
    private SpatialGrid<GameObject>? collisionGrid;
    private bool useGridThisStep;
    private const float BroadphaseMargin = 48f;
    private const int GridActivationThreshold = 48;
    private float? exitAfterSeconds;
    private float? exitDeadlineSeconds;
    private string? exitScreenshotPath;
    private string? pendingScreenshotPath;

    public Game(GameSettings settings, RoomData roomData)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(roomData);
        settings.Validate();
        Settings = settings;
        // Settings.AssetsRoot -> Assets.Root, once, before anything loads.
        Assets.Root = settings.AssetsRoot;
        RedirectAssetsForStudioLaunch(settings);
        RoomData = roomData;
        ActiveGame = this;
        Clock = new Clock();
        blackScreen = new RectangleShape();
        pushOutDriver = new(this);
    }

    private static void RedirectAssetsForStudioLaunch(GameSettings settings)
    {
        var studioPipe = Environment.GetEnvironmentVariable("SYSADEX_STUDIO_PIPE");
        var studioToken = Environment.GetEnvironmentVariable("SYSADEX_STUDIO_TOKEN");
        if (string.IsNullOrWhiteSpace(studioPipe) || string.IsNullOrWhiteSpace(studioToken))
        {
            return;
        }

        // An absolute assets root points at the same place from any working directory, so there is
        // nothing to redirect.
        if (Path.IsPathRooted(settings.AssetsRoot))
        {
            return;
        }

        var cwdAssets = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, settings.AssetsRoot));
        var baseAssets = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, settings.AssetsRoot));
        // The working-directory copy is used only when it differs from the copy beside the
        // executable and actually exists; otherwise the assets root set by the constructor stays.
        if (string.Equals(cwdAssets, baseAssets, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(cwdAssets))
        {
            return;
        }

        Assets.Root = cwdAssets;
        Log.Info($"Studio launch: loading assets from source '{cwdAssets}' so editor saves apply live.");
    }

    public Game(string windowCaption, RoomData roomData) : this(new GameSettings { Title = windowCaption }, roomData)
    {
    }

    public event Action<string>? RoomChanged;
    public event Action? Closed;

    /// <summary>Fires with the new client size after the GUI view has been rebuilt,
    /// so <see cref="UiSize"/> and <see cref="UiScale"/> already describe the new
    /// canvas. Not fired when the size is clamped up to the configured minimum.</summary>
    public event Action<uint, uint>? Resized;

    /// <summary>The window lost (<c>false</c>) or regained (<c>true</c>) focus.
    /// Key, mouse button and wheel state are cleared when focus is lost.</summary>
    public event Action<bool>? FocusChanged;

    public void LoadRoom(string roomName)
    {
        // Without a window the room cannot be built yet; only the last requested name is kept and
        // Run applies it.
        if (Window is null)
        {
            pendingRoomName = roomName;
            return;
        }

        spriteReview.Clear();
        // The room object is replaced at once but Load runs at the start of the next Update (or
        // within the current step walk), so a room change requested from a handler does not tear
        // down the list being iterated.
        ActiveRoom = new Room(roomName, RoomData);
        // A fully opaque black overlay starts the fade-in; DrawOverlay lowers its alpha each
        // frame.
        blackScreen.FillColor = new Color(0, 0, 0, 255);
        roomChanged = true;
        // A room change always leaves the game unpaused.
        IsPaused = false;
        RoomChanged?.Invoke(roomName);
    }

    /// <summary>
    /// Loads the room after the current one in the rooms list (or the one
    /// before it, for <see cref="LoadPreviousRoom"/>).
    /// Returns false (and stays put) when there is no such room.
    /// </summary>
    public bool LoadNextRoom() => LoadAdjacentRoom(+1);

    /// <inheritdoc cref="LoadNextRoom"/>
    public bool LoadPreviousRoom() => LoadAdjacentRoom(-1);

    private bool LoadAdjacentRoom(int direction)
    {
        var rooms = RoomData.GetRooms();
        var index = RoomNavigation.AdjacentIndex(rooms, ActiveRoom.RoomName, direction);
        if (index < 0)
        {
            Log.Warn($"No room {(direction > 0 ? "after" : "before")} '{ActiveRoom.RoomName}'.");
            return false;
        }

        LoadRoom(rooms[index]);
        return true;
    }

    public void Run()
    {
        try
        {
            Initialization();
            EnableStudioLaunchBridge();
            if (Settings.WatchSceneData || StudioBridge is not null)
            {
                sceneWatcher = new SceneDataWatcher();
            }

            GameStart();

            if (pendingRoomName is not null)
            {
                LoadRoom(pendingRoomName);
                pendingRoomName = null;
            }

            // LoadRoom before the window exists only records the name, so the pending room is
            // applied now that Initialization has created the window.
            var room = ActiveRoom ?? throw new InvalidOperationException("Call LoadRoom(...) before Run() to choose the starting room.");
            room.Load();
            SyncDynamicAutoTileHash();
            // The room was just loaded directly, so the flag set by LoadRoom is cleared to keep
            // the first Update from loading it a second time.
            roomChanged = false;
            MainLoop();
            GameEnd();
        }
        catch
        {
            // Release the GPU context + render window on an abnormal exit too.
            try { Dispose(); }
            catch (Exception cleanupFailure) { Log.Error(cleanupFailure, "Failed to release game resources after an error."); }
            throw;
        }

        Dispose();
    }

    /// <summary>
    /// Studio-launch bridge: a game launched by Studio gets the pipe, token and
    /// project root through environment variables. A game launched normally
    /// (no such variables) skips this. Called once from Run().
    /// </summary>
    private void EnableStudioLaunchBridge()
    {
        if (StudioBridge is not null)
        {
            return;
        }

        var studioPipe = Environment.GetEnvironmentVariable("SYSADEX_STUDIO_PIPE");
        var studioToken = Environment.GetEnvironmentVariable("SYSADEX_STUDIO_TOKEN");
        var projectRoot = Environment.GetEnvironmentVariable("SYSADEX_STUDIO_PROJECT_ROOT");
        if (string.IsNullOrWhiteSpace(studioPipe)
            || string.IsNullOrWhiteSpace(studioToken)
            || string.IsNullOrWhiteSpace(projectRoot))
        {
            return;
        }

        // The memory sink wraps the existing sink so logs go both to the old destination and to
        // the buffer the bridge reads.
        studioLogBuffer = MemoryLogSink.ForSettings(Settings, Log.Sink);
        Log.Sink = studioLogBuffer;
        // A game that logs nothing would leave the editor's log view empty, so logging is raised
        // to Debug only in that case.
        if (Log.MinimumLevel == LogLevel.None)
        {
            Log.MinimumLevel = LogLevel.Debug;
        }

        StudioBridge = StudioBridgeHost.ForGame(
            this,
            new StudioBridgeOptions
            {
                PipeName = studioPipe,
                SessionToken = studioToken,
                ProjectRoot = Path.GetFullPath(projectRoot),
                Capabilities = StudioCapability.PlayOwned
                    | StudioCapability.RuntimeLogs
                    | StudioCapability.RuntimeInspect,
                LogProvider = limit =>
                    [.. studioLogBuffer.Snapshot()
                        .TakeLast(limit)
                        .Select(line => new StudioLogEntry(
                            DateTimeOffset.UtcNow,
                            StudioLogLevel.Info,
                            "runtime",
                            line))],
            },
            contentRevisionProvider: () => SceneContentRevision.Compute(),
            reloadContent: () =>
            {
                ReloadSceneData();
            });
        StudioBridge.Start();
    }

    /// <summary>
    /// Re-reads <see cref="RoomData"/>'s content (<see cref="RoomData.ReloadContent"/>)
    /// and reloads the current room from it without restarting the game.
    /// Returns false when there is no active room or the room data does not support reloading.
    /// </summary>
    public bool ReloadSceneData()
    {
        if (ActiveRoom is null)
        {
            return false;
        }

        if (!RoomData.ReloadContent())
        {
            Log.Warn("This game's RoomData does not support content reload (override RoomData.ReloadContent).");
            return false;
        }

        Log.Info($"Scene data reloaded; replaying room '{ActiveRoom.RoomName}'.");
        // Reloading reruns LoadRoom with the same name, so the current room restarts from the
        // freshly read data and its live state is lost.
        LoadRoom(ActiveRoom.RoomName);
        return true;
    }

    public void SetWindow()
    {
        IsFullScreen = true;
        SetWindow_local(new RenderWindow(VideoMode.DesktopMode, Settings.EffectiveTitle, Styles.Fullscreen, WindowContextSettings()));
    }

    public void SetWindow(uint width, uint height)
    {
        SetWindow(width, height, resizable: false);
    }

    public void SetWindow(uint width, uint height, bool resizable)
    {
        IsFullScreen = false;
        SetWindow_local(new RenderWindow(new VideoMode(width, height), Settings.EffectiveTitle, SelectWindowStyle(resizable), WindowContextSettings()));
    }

    private ContextSettings WindowContextSettings()
    {
        return new ContextSettings { AntialiasingLevel = Settings.EffectiveAntialiasingLevel };
    }

    internal static Styles SelectWindowStyle(bool resizable)
    {
        return resizable ? Styles.Resize | Styles.Close : Styles.Close;
    }

    /// <summary>
    /// Any earlier window is disposed before the new one takes over Window and Target; handlers are
    /// attached to the new window only.
    /// </summary>
    private void SetWindow_local(RenderWindow renderWindow)
    {
        Window?.Dispose();
        Window = renderWindow;
        Target = renderWindow;
        Window.SetVisible(true);
        Window.SetVerticalSyncEnabled(Settings.EffectiveVSync);
        // Key repeat is off so a held key produces a single KeyPressed and IsKeyPressed fires once
        // per press.
        Window.SetKeyRepeatEnabled(false);
        Window.Closed += OnWindowClosed;
        Window.KeyPressed += (_, e) => HandleKeyPressed(e.Code);
        Window.KeyReleased += (_, e) => HandleKeyReleased(e.Code);
        Window.MouseButtonPressed += (_, e) => HandleMouseButtonPressed(e.Button);
        Window.MouseButtonReleased += (_, e) => HandleMouseButtonReleased(e.Button);
        Window.MouseWheelScrolled += (_, e) => HandleMouseWheelScrolled(e.Delta);
        Window.Resized += (_, e) => HandleResize(e.Width, e.Height);
        Window.GainedFocus += (_, _) => HandleFocusChanged(true);
        Window.LostFocus += (_, _) => HandleFocusChanged(false);
        var defaultView = Window.GetView();
        // The camera gets its own View copy so moving the camera never changes the window's
        // default view.
        Camera = new Camera(new View(defaultView.Center, defaultView.Size));
        RebuildUiView();
        blackScreen.Size = UiSize;
    }

    private void HandleResize(uint width, uint height)
    {
        // A windowed resize below the configured minimum is clamped up; the
        // clamped size arrives as a new Resized event, which is handled normally.
        var clampedWidth = Math.Max(width, Settings.EffectiveMinimumWidth);
        var clampedHeight = Math.Max(height, Settings.EffectiveMinimumHeight);
        // Fullscreen windows are never resized back up; their size is taken as it is.
        if (!IsFullScreen && (clampedWidth != width || clampedHeight != height))
        {
            Window!.Size = new Vector2u(clampedWidth, clampedHeight);
        }
        else
        {
            RebuildUiView();
            blackScreen.Size = UiSize;
            // The size passed on is the one reported by the event, which on this branch is already
            // at or above the minimum.
            Resized?.Invoke(width, height);
        }
    }

    // The fixed-canvas math lives in UiViewMath.
    private void RebuildUiView()
    {
        uiLayout = UiViewMath.Compute(
            Window!.Size, Settings.EffectiveUiLogicalWidth, Settings.EffectiveUiLogicalHeight, Settings.EffectiveUiScaleMode);
        // The old view is disposed before replacement because each View holds a native SFML
        // object.
        uiView?.Dispose();
        uiView = new View(uiLayout.Center, uiLayout.Size) { Viewport = uiLayout.Viewport };
    }

    internal void HandleKeyPressed(Keyboard.Key key)
    {
        keyboard.Press(key);
    }

    internal void HandleKeyReleased(Keyboard.Key key)
    {
        keyboard.Release(key);
    }

    internal void HandleMouseButtonPressed(Mouse.Button button)
    {
        mouseButtons.Press(button);
    }

    internal void HandleMouseButtonReleased(Mouse.Button button)
    {
        mouseButtons.Release(button);
    }

    internal void HandleMouseWheelScrolled(float delta)
    {
        WheelDelta += delta;
    }

    internal void HandleFocusChanged(bool focused)
    {
        if (!focused)
        {
            // SFML sends no KeyReleased while another window has focus, so drop
            // all input on the unfocus edge instead of leaving keys held.
            keyboard.Reset();
            mouseButtons.Reset();
            WheelDelta = 0f;
        }

        FocusChanged?.Invoke(focused);
    }

    private void Initialization()
    {
        if (Window is null)
        {
            if (Settings.IsHeadless)
            {
                throw new InvalidOperationException("Use HeadlessGameHost to run a headless simulation without SFML graphics resources.");
            }

            if (Settings.EffectiveFullscreen)
            {
                SetWindow();
            }
            else
            {
                SetWindow(Settings.EffectiveWidth, Settings.EffectiveHeight, Settings.EffectiveResizable);
            }
        }

        // With Simulation settings the catch-up cap is given in steps and turned into
        // milliseconds: for example 5 steps at 60 per second gives 5 * 1000 / 60, about 83 ms.
        timestep = Settings.Simulation is { } simulation
            ? new FixedTimestep(StepsPerSecond, (simulation.MaximumCatchUpSteps * 1000d) / StepsPerSecond)
            : new FixedTimestep(StepsPerSecond, 250);
        // A cell size of zero or less leaves the grid null, so the broadphase always scans the
        // plain snapshot.
        collisionGrid = Settings.EffectiveCollisionCellSize is > 0f and var cell
            ? new SpatialGrid<GameObject>(cell)
            : null;
        Clock.Restart();
    }

    private void GameStart()
    {
    }

    private void MainLoop()
    {
        while (Window!.IsOpen && ActiveRoom is not null)
        {
            StudioBridge?.Pump(16);
            if (sceneWatcher?.TryConsumeChange() == true)
            {
                ReloadSceneData();
            }

            // Wall time since the previous frame; the clock restarts here so the next frame
            // measures only its own duration.
            var elapsedMicroSeconds = Clock.ElapsedTime.AsMicroseconds();
            Clock.Restart();
            var elapsedMilliseconds = elapsedMicroSeconds / 1000.0;
            // Render delta is real elapsed time (camera smoothing, fade, hit-stop countdown),
            // while DeltaSeconds below stays the fixed step length whatever the frame took.
            renderDeltaSeconds = (float)(elapsedMilliseconds / 1000.0);
            DeltaSeconds = (float)timestep.StepSeconds;
            DeltaTime = (int)Math.Round(timestep.StepSeconds * 1000);

            // Events are dispatched after the clock read, so input handlers run before this
            // frame's steps; a close event can end the window here.
            Window.DispatchEvents();
            Gamepad.Poll();

            if (!Window.IsOpen)
            {
                break;
            }

            // Hit-stop: the world holds still but the window keeps responding,
            // so the held frame stays on screen.
            if (freezeSecondsLeft > 0f)
            {
                freezeSecondsLeft -= renderDeltaSeconds;
                Render();
                CompleteFrame();
                Window.Display();
                continue;
            }

            // Advance turns elapsed wall time into whole fixed steps; a long stall yields several
            // steps this frame, bounded by the catch-up limit given to FixedTimestep.
            var stepCount = timestep.Advance(elapsedMilliseconds);
            // Pause only limits how many steps run; stepping still happens so IStepWhilePaused
            // instances keep working.
            if (IsPaused && stepCount > 1)
            {
                // While paused, advance at most one simulation tick per frame.
                stepCount = 1;
            }

            // The loop re-checks the window and room each step because a step can close the game
            // or change the room.
            for (var step = 0;
                step < stepCount && Window.IsOpen && ActiveRoom is not null;
                step++)
            {
                Update();
                // Clearing edges after the first step, not before it, means every Pressed/Released
                // seen this frame reaches exactly one Update; later catch-up steps see held state
                // only.
                if (step == 0)
                {
                    // Pressed/Released edges and wheel travel are seen by the
                    // first step of the frame only.
                    keyboard.EndFrame();
                    mouseButtons.EndFrame();
                    Gamepad.EndFrame();
                    WheelDelta = 0f;
                }
            }

            Render();

            CompleteFrame();
            Window.Display();
        }
    }

    /// <summary>
    /// Admits one live Collision callback against the per-step budget
    /// (<c>Collision.MaximumContactsPerStep</c>). Past the budget it returns false
    /// and warns once.
    /// </summary>
    internal bool TryCountContact()
    {
        if (contactBudgetThisStep > 0)
        {
            contactBudgetThisStep--;
            return true;
        }

        if (!contactCapWarned)
        {
            contactCapWarned = true;
            Log.Warn($"MaximumContactsPerStep ({Settings.Collision?.MaximumContactsPerStep}) reached; dropping further Collision callbacks this step.");
        }

        return false;
    }

    private void Update()
    {
        if (roomChanged)
        {
            ActivateChangedRoom();
        }

        RefreshDynamicAutoTiles();
        // The contact budget is reset per step, so the cap in Collision settings counts callbacks
        // within one step, not one frame.
        contactBudgetThisStep = Settings.Collision?.MaximumContactsPerStep ?? int.MaxValue;
        if (!IsPaused)
        {
            // The collider snapshot is taken once, before this step's movement.
            RebuildCollisionSnapshot();
        }

        // Count is read on every pass because Step and Collision may create or remove instances
        // during the walk.
        for (var index = 0; index < ActiveRoom.Instances_SortedByCreation.Count; index++)
        {
            var gameObject = ActiveRoom.Instances_SortedByCreation.Values[index];
            // While paused only instances implementing IStepWhilePaused step,
            // and collision resolution is skipped.
            if (!IsPaused || gameObject is IStepWhilePaused)
            {
                gameObject.Step();
            }

            if (!IsPaused && gameObject.HasCollision)
            {
                var candidates = CandidatesFor(gameObject);
                if (gameObject is IPusher pusher)
                {
                    // Mass-weighted cascade push-out (see PushOutCascade).
                    PushOutCascade.Run<GameObject>(gameObject, pusher.Weight, candidates, pushOutScratch, pushOutDriver);
                }
                else
                {
                    for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
                    {
                        var other = candidates[candidateIndex];
                        // The snapshot includes the instance itself, so self-contact is skipped.
                        if (other == gameObject)
                        {
                            continue;
                        }

                        if (gameObject.CollisionMask.Bounds.Intersects(other.CollisionMask.Bounds))
                        {
                            // Past the contact cap the remaining callbacks are dropped.
                            if (!TryCountContact())
                            {
                                // Once the budget is spent, no later pair can pass either, so the
                                // scan for this instance stops.
                                break;
                            }

                            gameObject.Collision(other);
                        }
                    }
                }
            }

            // A handler may have changed or restarted the room: reload it, take a
            // fresh collider snapshot and restart the walk from the first instance.
            if (roomChanged)
            {
                ActivateChangedRoom();
                RebuildCollisionSnapshot();
                // The press that changed the room is spent: the new room's instances must not see it again.
                keyboard.EndFrame();
                mouseButtons.EndFrame();
                // Setting -1 makes the loop increment bring the walk back to index 0 in the new
                // room.
                index = -1;
            }
        }

        // Marked instances are removed only after the walk, so indices stay valid while instances
        // step; while paused, marked instances stay in the lists.
        if (!IsPaused)
        {
            InstanceBookkeeping.RemoveMarked(
                ActiveRoom.Instances_SortedByCreation,
                ActiveRoom.Instances_SortedByDepth,
                ActiveRoom.InstancesWithCollisionMask_SortedByCreation);
            Particles.Tick(DeltaSeconds);
        }
    }

    private void ActivateChangedRoom()
    {
        ActiveRoom.Load();
        SyncDynamicAutoTileHash();
        roomChanged = false;
    }

    private void RebuildCollisionSnapshot()
    {
        collisionScratch.Clear();
        collisionScratch.AddRange(ActiveRoom.InstancesWithCollisionMask_SortedByCreation);

        // The grid is only worth building for larger snapshots.
        useGridThisStep = collisionGrid is not null && collisionScratch.Count >= GridActivationThreshold;
        if (useGridThisStep)
        {
            collisionGrid!.Clear();
            for (var index = 0; index < collisionScratch.Count; index++)
            {
                var body = collisionScratch[index];
                // Each body goes into the grid inflated by 48 units, and queries are inflated the
                // same way, so bodies that move up to that far within the step after the snapshot
                // are still found.
                collisionGrid.Insert(body, Inflate(body.CollisionMask.Bounds, BroadphaseMargin));
            }
        }
    }

    // The candidates to test against: the whole snapshot, or the grid neighbours
    // of the instance's inflated bounds when the grid is active.
    private IReadOnlyList<GameObject> CandidatesFor(GameObject gameObject)
    {
        if (!useGridThisStep)
        {
            return collisionScratch;
        }

        neighborScratch.Clear();
        // The returned list is shared and refilled on every call, so callers must finish with it
        // before asking for another instance's candidates.
        collisionGrid!.Query(Inflate(gameObject.CollisionMask.Bounds, BroadphaseMargin), neighborScratch);
        return neighborScratch;
    }

    private static FloatRect Inflate(FloatRect r, float margin) =>
        new(r.Left - margin, r.Top - margin, r.Width + (2 * margin), r.Height + (2 * margin));

    private void Render()
    {
        // Depth order is resorted lazily, at most once per frame, before anything is drawn.
        if (RoomData.DepthOrderDirty)
        {
            InstanceBookkeeping.ResortByDepthDescending(ActiveRoom.Instances_SortedByDepth);
            RoomData.DepthOrderDirty = false;
        }

        var sceneTarget = PostProcess is null ? null : SceneTarget();
        if (sceneTarget is not null)
        {
            // Post-process path: world + particles land on the render texture,
            // the effect copies it to the window. The GUI pass and the overlay
            // draw straight onto the window afterwards.
            Target = sceneTarget;
            sceneTarget.Clear(Settings.EffectiveBackgroundColor);
            Camera.PrepareForRender(renderDeltaSeconds);
            sceneTarget.SetView(Camera.View);

            DrawInstances();
            Particles.Draw(sceneTarget);

            sceneTarget.Display();
            // Target goes back to the window before Apply, so later draws during this frame reach
            // the window and not the texture.
            Target = Window;
            Window.Clear(Settings.EffectiveBackgroundColor);
            Window.SetView(Window.DefaultView);
            PostProcess!.Apply(Window, sceneTarget.Texture);
        }
        else
        {
            Target = Window;
            Window.Clear(Settings.EffectiveBackgroundColor);
            Camera.PrepareForRender(renderDeltaSeconds);
            Window.SetView(Camera.View);

            DrawInstances();
            Particles.Draw(Window!);
        }

        // GUI and overlay are drawn in canvas coordinates after the world, so they are neither
        // post-processed nor moved by the camera.
        Window.SetView(uiView ?? Window.DefaultView);
        DrawGUI();
        DrawOverlay();
    }

    // The render texture matching the window, or null when post-processing cannot
    // run (shaders unavailable, texture creation failed, minimized window).
    private RenderTexture? SceneTarget()
    {
        // Once creation has failed, post-processing stays off for the rest of the run, even if the
        // window size changes.
        if (sceneTextureFailed || !Shader.IsAvailable)
        {
            return null;
        }

        var width = Window!.Size.X;
        var height = Window.Size.Y;
        // A minimized window can report a zero size, and a zero-sized render texture cannot be
        // created.
        if (width == 0 || height == 0)
        {
            return null;
        }

        // The texture is recreated only when the window size changes.
        if (sceneTexture is null || sceneTexture.Size.X != width || sceneTexture.Size.Y != height)
        {
            try
            {
                sceneTexture?.Dispose();
                sceneTexture = new RenderTexture(width, height);
                sceneTexture.Smooth = true;
            }
            catch (Exception failure)
            {
                Log.Warn($"Post-processing disabled (render texture unavailable): {failure.Message}");
                sceneTexture = null;
                sceneTextureFailed = true;
                return null;
            }
        }

        return sceneTexture;
    }

    private void DrawGUI()
    {
        for (var index = 0; index < ActiveRoom.Instances_SortedByDepth.Count; index++)
        {
            ActiveRoom.Instances_SortedByDepth[index].DrawGUI();
        }
    }

    private void DrawInstances()
    {
        if (!CullOffscreenInstances)
        {
            LastCulledInstanceCount = 0;
            for (var index = 0; index < ActiveRoom.Instances_SortedByDepth.Count; index++)
            {
                ActiveRoom.Instances_SortedByDepth[index].Draw();
            }
            return;
        }

        var cull = DrawCulling.ExpandView(Camera.WorldView, CullMargin);
        var culled = 0;
        for (var index = 0; index < ActiveRoom.Instances_SortedByDepth.Count; index++)
        {
            var gameObject = ActiveRoom.Instances_SortedByDepth[index];
            // An instance without known bounds is always drawn.
            if (gameObject.TryGetWorldBounds(out var worldBounds) && !DrawCulling.Intersects(worldBounds, cull))
            {
                culled++;
                continue;
            }

            gameObject.Draw();
        }
        LastCulledInstanceCount = culled;
    }

    /// <summary>
    /// Re-applies auto-tiling to the instances of the current room.
    /// </summary>
    public void RefreshAutoTiles()
    {
        if (ActiveRoom is null)
        {
            return;
        }

        AutoTileSystem.Apply(ActiveRoom.Instances_SortedByCreation.Values);
        dynamicAutoTileHash = AutoTileSystem.DynamicTopologyHash(ActiveRoom.Instances_SortedByCreation.Values);
        hasDynamicAutoTileHash = true;
    }

    private void RefreshDynamicAutoTiles()
    {
        // Compare a compact topology hash and resolve only when it changed.
        if (!RoomData.HasDynamicAutoTiles)
        {
            return;
        }

        var hash = AutoTileSystem.DynamicTopologyHash(ActiveRoom.Instances_SortedByCreation.Values);
        // Hash equality is treated as unchanged topology; auto-tiles are resolved again only when
        // the hash differs or none is stored yet.
        if (hasDynamicAutoTileHash && hash == dynamicAutoTileHash)
        {
            return;
        }

        AutoTileSystem.ApplyDynamic(ActiveRoom.Instances_SortedByCreation.Values);
        dynamicAutoTileHash = hash;
        hasDynamicAutoTileHash = true;
    }

    private void SyncDynamicAutoTileHash()
    {
        if (!RoomData.HasDynamicAutoTiles)
        {
            hasDynamicAutoTileHash = false;
            return;
        }

        // After a room load the stored hash matches the loaded layout, so the first step does not
        // resolve tiles again.
        dynamicAutoTileHash = AutoTileSystem.DynamicTopologyHash(ActiveRoom.Instances_SortedByCreation.Values);
        hasDynamicAutoTileHash = true;
    }

    /// <summary>
    /// Renders selected live instances to a PNG using their stable scene instance ids.
    /// The render goes to a temporary texture; the live camera is not touched.
    /// </summary>
    public object CaptureInstances(IReadOnlyCollection<string> instanceIds, string outputPath, int padding = 8, float scale = 1f)
    {
        ArgumentNullException.ThrowIfNull(instanceIds);
        if (instanceIds.Count == 0)
        {
            throw new ArgumentException("At least one instance id is required.", nameof(instanceIds));
        }
        if (padding is < 0 or > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(padding));
        }
        if (!float.IsFinite(scale) || scale <= 0 || scale > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(scale));
        }

        // Ids are matched without regard to case, and duplicate ids in the request count once.
        var ids = new HashSet<string>(instanceIds, StringComparer.OrdinalIgnoreCase);
        var instances = ActiveRoom.Instances_SortedByDepth
            .Where(instance => instance.SceneInstanceId is not null && ids.Contains(instance.SceneInstanceId))
            .ToArray();
        if (instances.Length == 0)
        {
            throw new InvalidOperationException("No live instances matched the requested stable ids.");
        }

        // The capture area is the union of the sprites' global bounds; padding is added on every
        // side.
        var bounds = instances[0].Sprite.GetGlobalBounds();
        foreach (var instance in instances.Skip(1))
        {
            var next = instance.Sprite.GetGlobalBounds();
            var left = Math.Min(bounds.Left, next.Left);
            var top = Math.Min(bounds.Top, next.Top);
            var right = Math.Max(bounds.Left + bounds.Width, next.Left + next.Width);
            var bottom = Math.Max(bounds.Top + bounds.Height, next.Top + next.Height);
            bounds = new FloatRect(left, top, right - left, bottom - top);
        }

        // For example, bounds 100 wide with padding 8 and scale 2 gives ceil((100 + 16) * 2) = 232
        // pixels; the minimum is 1 pixel.
        var width = checked((uint)Math.Max(1, Math.Ceiling((bounds.Width + (padding * 2)) * scale)));
        var height = checked((uint)Math.Max(1, Math.Ceiling((bounds.Height + (padding * 2)) * scale)));
        if (width > 16384 || height > 16384)
        {
            throw new InvalidOperationException("Capture exceeds 16384 pixels in one dimension.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // Instances draw through Target, so it is pointed at the texture for the capture and
        // always restored, even if a Draw throws.
        var previousTarget = Target;
        using var texture = new RenderTexture(width, height);
        texture.Clear(Color.Transparent);
        texture.SetView(new View(new Vector2f(bounds.Left + (bounds.Width / 2), bounds.Top + (bounds.Height / 2)),
            new Vector2f(width / scale, height / scale)));
        Target = texture;
        try
        {
            // Descending depth draws deeper instances first so shallower ones end on top.
            foreach (var instance in instances.OrderByDescending(instance => instance.Depth))
            {
                instance.Draw();
            }
        }
        finally
        {
            Target = previousTarget;
        }

        texture.Display();
        using var image = texture.Texture.CopyToImage();
        image.SaveToFile(outputPath);
        return new
        {
            path = Path.GetFullPath(outputPath),
            width,
            height,
            instance_count = instances.Length,
            bounds = new { x = bounds.Left, y = bounds.Top, width = bounds.Width, height = bounds.Height },
        };
    }

    private void DrawOverlay()
    {
        spriteReview.Draw(Window!);
        // An alpha of zero means the fade has finished, so the black rectangle is no longer drawn.
        if (blackScreen.FillColor.A == 0)
        {
            return;
        }

        Window!.Draw(blackScreen);
        // Exponential fade: every second the alpha drops to 10% of itself.
        var newAlpha = (int)(blackScreen.FillColor.A * Math.Pow(0.1, renderDeltaSeconds));
        blackScreen.FillColor = new Color(0, 0, 0, (byte)Math.Max(0, newAlpha));
    }

    internal StudioSpriteReviewStatus PresentSpriteReview(StudioSpriteReviewPresentRequest request)
        => spriteReview.Present(this, request);

    internal StudioSpriteReviewStatus SelectSpriteReview(StudioSpriteReviewSelectRequest request)
        => spriteReview.Select(request);

    internal StudioSpriteReviewStatus DecideSpriteReview(StudioSpriteReviewDecisionRequest request)
        => spriteReview.Decide(request);

    internal StudioSpriteReviewStatus SpriteReviewStatus => spriteReview.Status;

    internal StudioSpriteReviewStatus ClearSpriteReview() => spriteReview.Clear();

    private void GameEnd()
    {
    }

    public void Dispose()
    {
        // The watcher and bridge are stopped first so they cannot trigger a reload while the
        // resources below are being released.
        sceneWatcher?.Dispose();
        sceneWatcher = null;
        StudioBridge?.Dispose();
        spriteReview.Dispose();
        Audio.ShutDown();
        Particles.Dispose();
        sceneTexture?.Dispose();
        uiView?.Dispose();
        Window?.Dispose();
        Clock.Dispose();
        blackScreen.Dispose();
        Assets.UnloadAll();
        Shaders.UnloadAll();
        LightingLayer.ReleaseTargets();
    }

    /// <summary>
    /// Hit-stop: hold the current frame for this many seconds of wall
    /// time — the world freezes, the window stays responsive. Ignored while an
    /// active freeze is longer, so overlapping calls keep the larger value.
    /// </summary>
    public void HitStop(float seconds)
    {
        // A shorter or negative request never shortens a running freeze.
        if (seconds > freezeSecondsLeft)
        {
            freezeSecondsLeft = seconds;
        }
    }

    public T? Find<T>() where T : GameObject
    {
        var instances = ActiveRoom.Instances_SortedByCreation;
        for (var index = 0; index < instances.Count; index++)
        {
            // Instances marked for deletion stay in the list until the end of the step, so they
            // are skipped here.
            if (instances.Values[index] is T result && !result.IsMarkedToBeDeleted)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>Returns a live instance by its numeric instance id, or null.</summary>
    public GameObject? FindInstance(long instanceId)
    {
        // Ids of zero or below never match, and before a room exists the result is null.
        if (instanceId <= 0 || ActiveRoom is null)
        {
            return null;
        }

        var instances = ActiveRoom.Instances_SortedByCreation;
        for (var index = 0; index < instances.Count; index++)
        {
            var candidate = instances.Values[index];
            if (candidate.InstanceId == instanceId && !candidate.IsMarkedToBeDeleted)
            {
                return candidate;
            }
        }

        return null;
    }

    public IEnumerable<T> FindAll<T>() where T : GameObject
    {
        var instances = ActiveRoom.Instances_SortedByCreation;
        for (var index = 0; index < instances.Count; index++)
        {
            if (instances.Values[index] is T result && !result.IsMarkedToBeDeleted)
            {
                yield return result;
            }
        }
    }

    /// <summary>
    /// Collects the live instances of type T into a caller-owned buffer, in
    /// creation order and without those marked for deletion — the same set as
    /// <see cref="FindAll{T}()"/>, without allocating an enumerator.
    /// </summary>
    public void FindAll<T>(List<T> results) where T : GameObject
    {
        ArgumentNullException.ThrowIfNull(results);
        results.Clear();
        var instances = ActiveRoom.Instances_SortedByCreation;
        for (var index = 0; index < instances.Count; index++)
        {
            if (instances.Values[index] is T result && !result.IsMarkedToBeDeleted)
            {
                results.Add(result);
            }
        }
    }

    /// <summary>
    /// How many live instances are of type T (0 when none exist), without
    /// allocating.
    /// </summary>
    public int CountOf<T>() where T : GameObject
    {
        var count = 0;
        var instances = ActiveRoom.Instances_SortedByCreation;
        for (var index = 0; index < instances.Count; index++)
        {
            if (instances.Values[index] is T result && !result.IsMarkedToBeDeleted)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Casts a segment against the instances with a collision mask and returns the
    /// nearest hit. <paramref name="filter"/> optionally rejects instances.
    /// </summary>
    public bool TryLinecast(Vector2f start, Vector2f end, out LinecastHit hit, Predicate<GameObject>? filter = null)
        => LinecastQuery.TryNearest(ActiveRoom.InstancesWithCollisionMask_SortedByCreation, start, end, out hit, filter);

    public void Close()
    {
        // Closed listeners run before the window closes, while the window is still usable.
        Closed?.Invoke();
        Window?.Close();
    }

    /// <summary>
    /// Closes the game after the given number of seconds of wall time, counted
    /// from the next completed frame. Call again to re-arm. Optionally saves a
    /// PNG of the last frame first.
    /// </summary>
    public void ExitAfter(float seconds, string? screenshotPath = null)
    {
        if (!float.IsFinite(seconds) || seconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }

        exitAfterSeconds = seconds;
        exitScreenshotPath = string.IsNullOrWhiteSpace(screenshotPath) ? null : screenshotPath;
        // Clearing the deadline makes CompleteFrame compute it again from the time of the next
        // finished frame.
        exitDeadlineSeconds = null; // re-arm: the deadline starts at the next frame.
    }

    /// <summary>
    /// Saves the next finished frame as a PNG. Returns false when there is no
    /// open window to capture.
    /// </summary>
    public bool SaveScreenshot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (Window is null || !Window.IsOpen)
        {
            return false;
        }

        pendingScreenshotPath = Path.GetFullPath(path);
        return true;
    }

    // Frame epilogue, called after Render, before Display: the ExitAfter clock
    // and pending screenshots.
    private void CompleteFrame()
    {
        var exitRequested = false;
        if (exitAfterSeconds is { } seconds)
        {
            // The deadline is fixed on the first frame after arming, so ExitAfter(0) closes at the
            // end of that frame.
            var deadline = exitDeadlineSeconds ?? (exitDeadlineSeconds = ElapsedSeconds + seconds);
            if (ElapsedSeconds >= deadline)
            {
                exitRequested = true;
                if (exitScreenshotPath is { } path)
                {
                    // The exit screenshot is queued first so the pending-shot block below saves it
                    // before the close.
                    SaveScreenshot(path);
                }
            }
        }

        if (pendingScreenshotPath is { } shot)
        {
            pendingScreenshotPath = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(shot)!);
                // The frame is copied from the window before Display, so the image matches what is
                // about to be shown.
                using var frame = new Texture(Window!.Size.X, Window.Size.Y);
                frame.Update(Window);
                using var image = frame.CopyToImage();
                image.SaveToFile(shot);
            }
            catch (Exception failure)
            {
                Log.Warn($"Screenshot failed for '{shot}': {failure.Message}");
            }
        }

        if (exitRequested)
        {
            // The timer is cleared before Close so it cannot fire a second time.
            exitAfterSeconds = null; // one-shot
            Close();
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>Whether the key is currently held down.</summary>
    public bool CheckKey(Keyboard.Key key)
    {
        return keyboard.IsDown(key);
    }

    /// <summary>Same as <see cref="CheckKey"/>.</summary>
    public bool IsKeyDown(Keyboard.Key key) => CheckKey(key);

    public bool IsKeyPressed(Keyboard.Key key) => keyboard.IsPressed(key);

    public bool IsKeyReleased(Keyboard.Key key) => keyboard.IsReleased(key);

    /// <summary>Mouse counterpart of <see cref="CheckKey"/>.</summary>
    public bool IsMouseButtonDown(Mouse.Button button) => mouseButtons.IsDown(button);

    public bool IsMouseButtonPressed(Mouse.Button button) => mouseButtons.IsPressed(button);

    public bool IsMouseButtonReleased(Mouse.Button button) => mouseButtons.IsReleased(button);

    /// <summary>
    /// Wall-clock runtime: seconds since this game was constructed, unaffected by
    /// hit-stop and pause.
    /// </summary>
    public float ElapsedSeconds => (float)lifeClock.Elapsed.TotalSeconds;

    /// <summary>Length of one simulation step in milliseconds — fixed by <see cref="StepsPerSecond"/>.</summary>
    public int DeltaTime { get; private set; }

    /// <summary>Length of one simulation step in seconds.</summary>
    public float DeltaSeconds { get; private set; }

    /// <summary>The step rate this game simulates at.</summary>
    public int StepsPerSecond => Settings.EffectiveStepsPerSecond;

    public GameSettings Settings { get; }

    /// <summary>The game's camera.</summary>
    public Camera Camera { get; private set; } = null!;

    /// <summary>
    /// Wheel travel accumulated since the last frame's first step. Cleared after
    /// that step and when the window loses focus.
    /// </summary>
    public float WheelDelta { get; private set; }

    /// <summary>Mouse position in window-pixel coordinates.</summary>
    public Vector2i MousePosition => Mouse.GetPosition(Window);

    /// <summary>
    /// Mouse position in world coordinates under the game camera's view.
    /// </summary>
    public Vector2f MouseWorldPosition => Window.MapPixelToCoords(Mouse.GetPosition(Window), Camera.View);

    /// <summary>
    /// The canvas size for GUI layout, in GUI pixels: the size of the GUI view,
    /// or the window size before that view exists.
    /// </summary>
    public Vector2f UiSize => uiView?.Size ?? (Vector2f)(Window?.Size ?? default);

    /// <summary>The GUI scale of the current layout (1 before the GUI view exists).</summary>
    public float UiScale => uiView is null ? 1f : uiLayout.Scale;

    /// <summary>
    /// Mouse position in GUI-canvas coordinates, the mouse counterpart of
    /// <see cref="UiSize"/>.
    /// </summary>
    public Vector2f MouseUiPosition => uiView is not null
        ? Window!.MapPixelToCoords(Mouse.GetPosition(Window!), uiView)
        : (Vector2f)Mouse.GetPosition(Window!);

    public RenderWindow Window { get; private set; } = null!;

    /// <summary>
    /// The target being drawn for the current frame — normally the window, but
    /// an active <see cref="PostProcess"/> redirects the world pass to an
    /// off-screen render texture.
    /// </summary>
    public RenderTarget Target { get; private set; } = null!;

    /// <summary>
    /// Skip live instances whose bounds lie outside the current camera's view.
    /// Defaults off.
    /// </summary>
    public bool CullOffscreenInstances { get; set; }

    /// <summary>Extra world-space margin around the camera view before culling instances.</summary>
    public float CullMargin { get; set; }

    /// <summary>Instances skipped by the most recent draw pass (0 when culling is off).</summary>
    public int LastCulledInstanceCount { get; private set; }

    /// <summary>
    /// Post-processing applied to the world pass while set; the world is then
    /// drawn into a window-sized render texture first.
    /// </summary>
    public IPostProcess? PostProcess { get; set; }

    /// <summary>The Studio bridge host for this game process (null when inactive).</summary>
    public StudioBridgeHost? StudioBridge { get; set; }

    public RoomData RoomData { get; }

    public bool IsFullScreen { get; private set; }

    /// <summary>
    /// Freezes the world: only instances implementing IStepWhilePaused keep
    /// stepping, collisions and particles stop, and the game keeps drawing.
    /// </summary>
    public bool IsPaused { get; set; }

    public Clock Clock { get; }

    public static Game? ActiveGame { get; internal set; }

    public Room ActiveRoom { get; private set; } = null!;

    private sealed class GameObjectPushOutDriver : IPushOutDriver<GameObject>
    {
        private readonly Game game;

        public GameObjectPushOutDriver(Game game)
        {
            this.game = game;
        }

        public FloatRect GetBounds(GameObject body) =>
            body.CollisionMask.Bounds;

        /// <summary>
        /// Only IPusher instances report a weight; all other bodies report null.
        /// </summary>
        public uint? GetWeight(GameObject body) =>
            body is IPusher pusher ? pusher.Weight : null;

        public bool IsDead(GameObject body) =>
            body.IsMarkedToBeDeleted;

        public void Displace(GameObject body, Vector2f delta) =>
            body.Position += delta;

        public void OnCollision(GameObject self, GameObject other)
        {
            // Callbacks from the push-out cascade count against the same per-step contact budget
            // as plain overlaps.
            if (game.TryCountContact())
            {
                self.Collision(other);
            }
        }
    }
}
