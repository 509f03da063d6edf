/*
 * A WinUI Grid hosts a MonoGame scene. It renders each frame offscreen and copies the pixels into
 * a WriteableBitmap that an Image displays. Loading gets the shared graphics device and builds the
 * sprite batch, render target, bitmap and UAVGameScene, then starts a DispatcherTimer whose ticks
 * run update, draw and pixel copy in that order. Size changes recompute the render size, and
 * pointer positions are mapped back from the scaled image into render-target pixels. Scene
 * callbacks are relayed to the host's public actions through the dispatcher queue. Unloading stops
 * the timer and disposes the scene, target and sprite batch while keeping the shared device.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Windows.Storage.Streams;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.GameScene;
using GameColor = Microsoft.Xna.Framework.Color;
using GamePoint = Microsoft.Xna.Framework.Point;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest;

public class MonoGameHost : Grid
{
    private GraphicsDevice? graphicsDevice;
    private SpriteBatch? spriteBatch;
    private RenderTarget2D? renderTarget;
    private DispatcherTimer? gameTimer;
    /// <summary>
    /// Rebuilt on every tick from totalGameTime and elapsedGameTime, which are measured with
    /// DateTime.Now against lastUpdateTime rather than taken from the timer interval.
    /// </summary>
    private GameTime gameTime;
    private TimeSpan totalGameTime;
    private TimeSpan elapsedGameTime;
    /// <summary>
    /// Set only in the constructor and on each tick, so the first tick's elapsed time includes the
    /// time spent loading, and the first tick after a restart includes the time the loop was
    /// stopped.
    /// </summary>
    private DateTime lastUpdateTime;
    
    // Image control for XAML display
    private Image? renderImage;
    /// <summary>
    /// Must have the same pixel size as renderTarget, because the copy writes width*height*4 bytes
    /// into its buffer; RecreateRenderTarget replaces it whenever the sizes differ.
    /// </summary>
    private WriteableBitmap? renderBitmap;

    // Game components
    private UAVGameScene? gameScene;
    /// <summary>
    /// Returned by CurrentTargetInstruction until the scene supplies its own label in
    /// InitializeGameScene or through OnUpdateTargetLabel.
    /// </summary>
    private string lastTargetInstruction = "TGTA/B";

    /// <summary>
    /// isInitialized gates the loop and render-target rebuilds; isDisposed is set by Cleanup and
    /// cleared in OnLoaded, and it stops late test-complete deliveries.
    /// </summary>
    private bool isInitialized = false;
    private bool isRunning = false;
    private bool isDisposed = false;
    /// <summary>
    /// Replaced by OnSizeChanged; pointer input is mapped into this same pixel space.
    /// </summary>
    private int renderWidth = 1600;
    private int renderHeight = 1000;
    public Action? OnBackPressed { get; set; }
    public Action<List<TargetData>>? OnTestComplete { get; set; }
    public Action<string>? OnUpdateTargetInstruction { get; set; }
    public string CurrentTargetInstruction => lastTargetInstruction;
    /// <summary>
    /// Takes keyboard focus back after asking for the dialog, so the dialog's keys reach this host.
    /// </summary>
    public void ShowQuitDialog()
    {
        gameScene?.ShowQuitDialog();
        Focus(FocusState.Programmatic);
    }
    /// <summary>
    /// Forwards only Back, Enter, Escape, Space and Delete, returning true so the key handlers mark
    /// the event handled; other keys, or a missing scene, return false and the key routes on.
    /// </summary>
    public bool TryHandleVirtualKey(Windows.System.VirtualKey key)
    {
        if (gameScene == null)
        {
            return false;
        }

        switch (key)
        {
            case Windows.System.VirtualKey.Back:
            case Windows.System.VirtualKey.Enter:
            case Windows.System.VirtualKey.Escape:
            case Windows.System.VirtualKey.Space:
            case Windows.System.VirtualKey.Delete:
                gameScene.HandleVirtualKeyDown(key);
                return true;
        }

        return false;
    }

    public MonoGameHost()
    {
        // Makes the Grid focusable so the programmatic Focus calls can give it keyboard input.
        IsTabStop = true;

        // Create Image control for rendering
        renderImage = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The Image is the only child; its uniform stretch letterboxes the bitmap inside the host,
        // which TryMapPointerToGamePoint mirrors.
        Children.Add(renderImage);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;

        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        KeyDown += OnKeyDown;
        // Both key events go through TryHandleVirtualKey, which marks forwarded keys as handled.
        PreviewKeyDown += OnPreviewKeyDown;

        // Setup game loop timer (60 FPS)
        gameTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16.67)
        };
        // DispatcherTimer ticks on the UI thread, the thread where every GL call on the shared
        // device has to run.
        gameTimer.Tick += GameTimer_Tick;

        // Initialize game time
        gameTime = new GameTime();
        lastUpdateTime = DateTime.Now;
    }

    /// <summary>
    /// Clears isDisposed so a reloaded host accepts deliveries again; callbacks cleared by Cleanup
    /// stay null unless the owner assigns them again. If initialization failed, StartGameLoop sees
    /// isInitialized false and does nothing.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        isDisposed = false;
        await InitializeGraphicsAsync();
        StartGameLoop();
        Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Cleanup also stops the loop, so the loop is stopped whether or not Cleanup reaches its later
    /// steps.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopGameLoop();
        Cleanup();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Zero sizes are ignored and the previous render size is kept.
        if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
        {
            // Maintain 16:10 aspect ratio for render target
            double targetAspect = 1.6;
            // Wider than 16:10 fits to the height: a 2400x1000 host gives 1600x1000. Otherwise the
            // width rules: a 1920x1500 host gives 1920x1200.
            if (e.NewSize.Width / e.NewSize.Height > targetAspect)
            {
                renderWidth = (int)(e.NewSize.Height * targetAspect);
                renderHeight = (int)e.NewSize.Height;
            }
            else
            {
                renderWidth = (int)e.NewSize.Width;
                renderHeight = (int)(e.NewSize.Width / targetAspect);
            }

            // Each axis is clamped on its own, so the 16:10 ratio can be lost at the limits. The
            // scene draws its fixed 1600x1000 frame unscaled, so the target is never smaller than
            // that frame and the image scales it down to the host: a 1024x640 host gives
            // 1600x1000, and a 4000x1000 host gives 1600x1000.
            renderWidth = Math.Max(1600, Math.Min(3200, renderWidth));
            renderHeight = Math.Max(1000, Math.Min(2000, renderHeight));

            // Before initialization the size is only stored, and InitializeGraphicsAsync uses it
            // when it creates the target.
            if (isInitialized)
            {
                RecreateRenderTarget(renderWidth, renderHeight);
            }
        }
    }

    /// <summary>
    /// The device is the shared hidden Game's and is never presented. Frames reach the screen only
    /// by being copied into renderBitmap.
    /// </summary>
    private async Task InitializeGraphicsAsync()
    {
        try
        {
            // The first read creates the hidden Game and its device; later reads return the same
            // device.
            graphicsDevice = SharedGraphicsGame.Device;
            spriteBatch = new SpriteBatch(graphicsDevice);
            RecreateRenderTarget(renderWidth, renderHeight);
            
            // Create a WriteableBitmap to display on Image control
            renderBitmap = new WriteableBitmap(renderWidth, renderHeight);
            renderImage!.Source = renderBitmap;
            
            InitializeGameScene();
            
            // Reached even if the scene failed to build, because InitializeGameScene swallows its
            // own errors; Update and Draw then return early for a null scene.
            isInitialized = true;
        }
        catch (Exception)
        {
            // Initialization failed
            isInitialized = false;
        }
    }

    /// <summary>
    /// Builds the scene on the shared device, wires its three callbacks to the host's public
    /// actions and publishes the starting label. Every exception is swallowed, and gameScene stays
    /// null if its constructor throws.
    /// </summary>
    private void InitializeGameScene()
    {
        if (graphicsDevice == null || spriteBatch == null)
        {
            return;
        }

        try
        {
            gameScene = new UAVGameScene(graphicsDevice, spriteBatch);

            if (gameScene != null)
            {
                // OnBackPressed is read at call time, so a later reassignment takes effect.
                gameScene.OnNavigateBack = () =>
                {
                    OnBackPressed?.Invoke();
                };

                gameScene.OnUpdateTargetLabel = (label) =>
                {
                    try
                    {
                        // Stored first so CurrentTargetInstruction is current at once; the event
                        // is then queued to the UI thread, or raised directly when there is no
                        // dispatcher queue.
                        lastTargetInstruction = label;
                        var dispatcherQueue = DispatcherQueue;
                        if (dispatcherQueue != null)
                        {
                            dispatcherQueue.TryEnqueue(() =>
                            {
                                try
                                {
                                    OnUpdateTargetInstruction?.Invoke(label);
                                }
                                catch (Exception)
                                {
                                }
                            });
                        }
                        else
                        {
                            OnUpdateTargetInstruction?.Invoke(label);
                        }
                    }
                    catch (Exception)
                    {
                    }
                };

                gameScene.OnTestComplete = (testData) =>
                {
                    try
                    {
                        // Dropped after Cleanup. The callback is captured now, and the receiver
                        // gets its own list, unaffected by later adds or removes on the scene's
                        // list; a null list becomes an empty one.
                        if (isDisposed) return;
                        var callback = OnTestComplete;
                        if (callback == null) return;
                        var safeCopy = testData != null ? new List<TargetData>(testData) : new List<TargetData>();
                        
                        var dispatcherQueue = DispatcherQueue;
                        if (dispatcherQueue != null)
                        {
                            // Delivered from a thread-pool task after a 10 ms delay and then
                            // posted back to the UI thread, so the receiver runs later, outside
                            // the scene call that raised the event.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await Task.Delay(10);
                                    dispatcherQueue.TryEnqueue(() =>
                                    {
                                        try
                                        {
                                            // Checked again because the host may have unloaded
                                            // during the delay.
                                            if (!isDisposed && callback != null)
                                                callback.Invoke(safeCopy);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    });
                                }
                                catch (Exception)
                                {
                                }
                            });
                        }
                        else
                        {
                            callback(safeCopy);
                        }
                    }
                    catch (Exception)
                    {
                    }
                };

                try
                {
                    // Publishes the scene's starting label in the same way as the label callback.
                    lastTargetInstruction = gameScene.CurrentTargetLabel;
                    var dispatcherQueue = DispatcherQueue;
                    if (dispatcherQueue != null)
                    {
                        dispatcherQueue.TryEnqueue(() =>
                        {
                            try
                            {
                                // Reads the field when the queued work runs, so a newer label
                                // stored in the meantime is sent instead.
                                OnUpdateTargetInstruction?.Invoke(lastTargetInstruction);
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    else
                    {
                        OnUpdateTargetInstruction?.Invoke(lastTargetInstruction);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Disposes the old target before building the new one, and sizes below 1 become 1.
    /// PreserveContents keeps the target's pixels when it is set again. The bitmap is replaced and
    /// reassigned to the Image only when its size differs.
    /// </summary>
    private void RecreateRenderTarget(int width, int height)
    {
        if (graphicsDevice == null)
        {
            return;
        }

        try
        {
            renderTarget?.Dispose();
            width = Math.Max(1, width);
            height = Math.Max(1, height);

            renderTarget = new RenderTarget2D(
                graphicsDevice,
                width,
                height,
                false,
                SurfaceFormat.Color,
                DepthFormat.Depth24Stencil8,
                0,
                RenderTargetUsage.PreserveContents);
            
            // Recreate WriteableBitmap to match new render target size
            try
            {
                if (renderBitmap == null || renderBitmap.PixelWidth != width || renderBitmap.PixelHeight != height)
                {
                    renderBitmap = new WriteableBitmap(width, height);
                    renderImage!.Source = renderBitmap;
                }
            }
            catch (Exception)
            {
                // Bitmap recreation failed
            }
        }
        catch (Exception)
        {
            // Render target recreation failed
        }
    }

    private void StartGameLoop()
    {
        // Needs a successful initialization; isRunning stops a second start.
        if (!isInitialized || isRunning) return;

        isRunning = true;
        gameTimer!.Start();
    }

    private void StopGameLoop()
    {
        isRunning = false;
        gameTimer?.Stop();
    }

    /// <summary>
    /// DispatcherTimer does not wait for this async handler, so a tick returns to the timer once it
    /// reaches its await.
    /// </summary>
    private async void GameTimer_Tick(object? sender, object e)
    {
        if (!isInitialized || !isRunning) return;

        try
        {
            var now = DateTime.Now;
            // Wall-clock step: a tick that comes 33 ms after the last one gives the scene a 33 ms
            // step, not the 16.67 ms interval.
            elapsedGameTime = now - lastUpdateTime;
            totalGameTime += elapsedGameTime;
            lastUpdateTime = now;

            gameTime = new GameTime(totalGameTime, elapsedGameTime);

            // Update runs before Draw so the frame shows this tick's state, and the copy must
            // follow Draw because it reads the target just drawn.
            Update(gameTime);
            Draw(gameTime);
            await CopyRenderTargetToBitmap();
        }
        catch (Exception)
        {
            // Game loop exception - continue running
        }
    }

    private void Update(GameTime gameTime)
    {
        if (gameScene == null) return;

        try
        {
            gameScene.Update(gameTime);
        }
        catch (Exception)
        {
            // Update exception - continue running
        }
    }

    private void Draw(GameTime gameTime)
    {
        if (graphicsDevice == null || gameScene == null || renderTarget == null)
        {
            return;
        }

        try
        {
            // Draws into the offscreen target, then switches back to the back buffer so the target
            // is unbound for the pixel copy that follows.
            graphicsDevice.SetRenderTarget(renderTarget);
            graphicsDevice.Clear(new GameColor(36, 127, 0)); // Green background

            gameScene.Draw(gameTime);

            graphicsDevice.SetRenderTarget(null);
        }
        catch (Exception)
        {
            // Draw exception - continue running
        }
    }
    
    /// <summary>
    /// Reads the whole target back from the GPU on every frame and writes it into the bitmap's
    /// pixel buffer; the write fits only when the bitmap matches the target's size.
    /// </summary>
    private async Task CopyRenderTargetToBitmap()
    {
        if (renderTarget == null || renderBitmap == null)
        {
            return;
        }

        try
        {
            // Get render target color data
            var colorData = new GameColor[renderTarget.Width * renderTarget.Height];
            renderTarget.GetData(colorData);

            // Convert Microsoft.Xna.Framework.Color to byte array (BGRA format)
            var pixelData = new byte[colorData.Length * 4];
            // Reorders each RGBA pixel into the BGRA byte order that WriteableBitmap stores: the
            // clear colour (36,127,0,255) becomes the bytes 0,127,36,255.
            for (int i = 0; i < colorData.Length; i++)
            {
                var color = colorData[i];
                pixelData[i * 4 + 0] = color.B;  // Blue
                pixelData[i * 4 + 1] = color.G;  // Green
                pixelData[i * 4 + 2] = color.R;  // Red
                pixelData[i * 4 + 3] = color.A;  // Alpha
            }

            // Write data to WriteableBitmap
            using (var stream = renderBitmap.PixelBuffer.AsStream())
            {
                // A fresh stream each frame starts at offset 0, so the new frame overwrites the
                // previous one in place.
                await stream.WriteAsync(pixelData, 0, pixelData.Length);
            }

            // Invalidate to force refresh
            renderBitmap.Invalidate();
        }
        catch (Exception)
        {
            // Copy render target to bitmap failed
        }
    }

    /// <summary>
    /// Focus is taken even for presses outside the image. Only presses inside the game area reach
    /// the scene and capture the pointer, which keeps move events coming when the pointer leaves
    /// the host.
    /// </summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (gameScene == null)
        {
            return;
        }

        // Take focus so keyboard input reaches the host.
        Focus(FocusState.Programmatic);

        var point = e.GetCurrentPoint(this);
        if (!TryMapPointerToGamePoint(point.Position.X, point.Position.Y, out var gamePoint))
        {
            // Pointer coordinates are outside the stretched render target.
            return;
        }
        gameScene.HandlePointerPressed(gamePoint);
        CapturePointer(e.Pointer);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (gameScene == null)
        {
            return;
        }
        var point = e.GetCurrentPoint(this);
        if (!TryMapPointerToGamePoint(point.Position.X, point.Position.Y, out var gamePoint))
        {
            // Ignore pointer moves outside the rendered area.
            return;
        }
        // Moves are forwarded whether or not a button is down.
        gameScene.HandlePointerMoved(gamePoint);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (TryHandleVirtualKey(e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Releases are not forwarded to the scene; this only ends the capture a press started.
    /// </summary>
    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        ReleasePointerCapture(e.Pointer);
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (TryHandleVirtualKey(e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Mirrors the Image's uniform stretch. For a 1024x640 host and a 1600x1000 target, scale=0.64
    /// with no offset, so a pointer at (512,320) maps to (800,500). For a 2000x1000 host, scale=1
    /// and offsetX=200, so (1000,500) maps to (800,500).
    /// </summary>
    private bool TryMapPointerToGamePoint(double x, double y, out GamePoint gamePoint)
    {
        gamePoint = new GamePoint(0, 0);

        if (ActualWidth <= 0 || ActualHeight <= 0 || renderWidth <= 0 || renderHeight <= 0)
        {
            return false;
        }

        double scale = Math.Min(ActualWidth / renderWidth, ActualHeight / renderHeight);
        if (scale <= 0)
        {
            return false;
        }

        double scaledWidth = renderWidth * scale;
        double scaledHeight = renderHeight * scale;
        double offsetX = (ActualWidth - scaledWidth) * 0.5;
        double offsetY = (ActualHeight - scaledHeight) * 0.5;

        // Ignore pointer events outside the letterboxed render area.
        if (x < offsetX || y < offsetY || x > offsetX + scaledWidth || y > offsetY + scaledHeight)
        {
            return false;
        }

        int gameX = (int)((x - offsetX) / scale);
        int gameY = (int)((y - offsetY) / scale);

        // A point exactly on the right or bottom edge passes the bounds check and would give
        // renderWidth or renderHeight, so clamping keeps it inside the target.
        gameX = Math.Clamp(gameX, 0, renderWidth - 1);
        gameY = Math.Clamp(gameY, 0, renderHeight - 1);

        gamePoint = new GamePoint(gameX, gameY);
        return true;
    }

    /// <summary>
    /// DesktopGL creates a GraphicsDevice only for a Game's SDL window, so every host shares one
    /// hidden Game. Its device is created once, on the UI thread where every GL call then runs; its
    /// window stays hidden because Run is never called. It lives as long as the process.
    /// </summary>
    private sealed class SharedGraphicsGame : Game
    {
        private static SharedGraphicsGame? instance;

        private SharedGraphicsGame()
        {
            // Asks for HiDef and a 24-bit depth with 8-bit stencil, the same depth format
            // RecreateRenderTarget requests. CreateDevice is called directly so the device exists
            // without running the Game.
            var graphics = new GraphicsDeviceManager(this)
            {
                GraphicsProfile = GraphicsProfile.HiDef,
                PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8
            };
            ((IGraphicsDeviceManager)graphics).CreateDevice();
        }

        public static GraphicsDevice Device => (instance ??= new SharedGraphicsGame()).GraphicsDevice;
    }

    /// <summary>
    /// Sets isDisposed first so pending test-complete deliveries are dropped, then clears the
    /// public callbacks and disposes the scene, target and sprite batch. The bitmap stays as the
    /// Image source. With isInitialized false, ticks and size changes leave the released objects
    /// alone until the next load.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            isDisposed = true;
            StopGameLoop();

            OnBackPressed = null;
            OnTestComplete = null;
            OnUpdateTargetInstruction = null;

            // The scene is disposed before the sprite batch it was built with.
            gameScene?.Dispose();
            gameScene = null;

            renderTarget?.Dispose();
            renderTarget = null;

            spriteBatch?.Dispose();
            spriteBatch = null;
            
            // The device belongs to the shared hidden Game and lives on for the next host.
            graphicsDevice = null;

            isInitialized = false;
        }
        catch (Exception)
        {
            // Cleanup exception
        }
    }
}
