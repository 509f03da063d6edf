/*
 * Animates a fair-weather sky in which a randomly chosen aircraft rises from below the view,
 * hovers swaying near the upper third, then climbs out and is replaced, while clouds drift down
 * and wrap around. A 16 ms DispatcherTimer drives it all: each tick advances a simulated clock by
 * 0.016 s, then moves the aircraft, moves the clouds, and runs the storm logic, in that order.
 * Rain is moved only while a storm is active. A storm can start only while the aircraft is
 * centred, and it decides which cloud type new or wrapped clouds get. While a storm runs, a jitter
 * offset is added to the aircraft's position and lightning flashes at random intervals. Loaded
 * builds the scene and starts the timer, Unloaded stops it, and SizeChanged rescales the aircraft
 * and the clouds' horizontal positions.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;

using System.Linq;
using Windows.Foundation;

namespace AFOQTTBASPrep.Views.Controls
{
    public sealed partial class TestCompletionAnimationView : UserControl
    {
        // Animation constants
        private const int CloudCount = 32;
        /// <summary>
        /// The sway amplitude is a fraction of the control width. At 800 px wide, the aircraft
        /// drifts up to 0.13 × 800 = 104 px either side of centre.
        /// </summary>
        private const double AircraftSwayAmplitude = 0.13;
        private const double AircraftSwaySpeed = 0.8;
        private const double AircraftVerticalSpeed = 0.06;
        /// <summary>
        /// This is the smallest upward step in pixels per tick while entering, so the ease-in never
        /// stalls as the remaining distance shrinks.
        /// </summary>
        private const double AircraftMinRise = 2.5;
        private const double AircraftRotationMax = 2.0;
        /// <summary>
        /// The exit climb is a fixed number of pixels per tick, not an eased step.
        /// </summary>
        private const double AircraftExitSpeed = 12.0;
        private const int ResetIntervalSeconds = 4;

        // Storm constants
        private const double ThunderstormProbability = 0.15;
        /// <summary>
        /// The storm length is measured in wall-clock seconds from DateTime.Now, not on the
        /// simulated clock.
        /// </summary>
        private const double ThunderstormDuration = 15.0;
        private const double LightningFlashDuration = 0.15;
        /// <summary>
        /// This is the total cloud count during a storm. StartStorm adds the extra clouds over
        /// CloudCount, and EndStorm trims them back.
        /// </summary>
        private const int StormCloudCount = 45;
        private const int RainDensity = 150;
        private const double RainSpeedMultiplier = 2.0;
        private const double TurbulenceIntensity = 1.5;

        // Storyclouds constants
        private const double StoryCloudProbability = 0.04;
        private const double CirrusCloudProbability = 0.05;
        private const double CirrusCloudSpeedMultiplier = 0.7;

        private readonly DispatcherTimer animationTimer;
        /// <summary>
        /// This is simulated seconds, advanced by a fixed 0.016 per tick rather than by measured
        /// time. It resets only in SetupInitialState, so the exit timing keeps counting across
        /// aircraft.
        /// </summary>
        private double currentTime;
        /// <summary>
        /// This is the vertical position of the aircraft's centre in pixels, because UpdateAircraft
        /// subtracts half the image height when applying it.
        /// </summary>
        private double aircraftY;
        private double aircraftX;
        private AircraftState aircraftState;
        private StormState stormState;
        /// <summary>
        /// This holds the storm start time and is null whenever no storm is active.
        /// </summary>
        private DateTime? stormStartTime;

        private readonly List<string> aircraftImages = new()
        {
            "a10_afoqt_finish_animation", "b1b_afoqt_finish_animation", "b2_afoqt_finish_animation",
            "c5_afoqt_finish_animation", "c17_afoqt_finish_animation", "f15e_afoqt_syllabus_finish_animation",
            "f16_afoqt_finish_animation", "f35a_afoqt_finish_animation", "global_hawk_afoqt_finish_animation",
            "mq9_afoqt_finish_animation"
        };

        /// <summary>
        /// Aircraft in this set are drawn at 28% of the control width, and all others at 20%.
        /// </summary>
        private readonly HashSet<string> largeAircraft = new()
        {
            "global_hawk_afoqt_finish_animation", "mq9_afoqt_finish_animation",
            "b2_afoqt_finish_animation", "c17_afoqt_finish_animation", "c5_afoqt_finish_animation"
        };

        private readonly List<Cloud> clouds = new();
        private readonly List<Raindrop> raindrops = new();
        private readonly Random random = new();
        private string selectedAircraft = string.Empty;
        /// <summary>
        /// Lightning fires once the time since lastLightningTime exceeds nextLightningDelay. The
        /// first delay is 2–5 s, and later delays are 1–5 s.
        /// </summary>
        private DateTime lastLightningTime = DateTime.Now;
        private TimeSpan nextLightningDelay = TimeSpan.FromSeconds(new Random().NextDouble() * 3.0 + 2.0);
        /// <summary>
        /// This is a random jitter added to the aircraft translation each stormy tick. EndStorm
        /// sets it back to zero.
        /// </summary>
        private Point turbulenceOffset = new(0, 0);
        /// <summary>
        /// This is the layout size used by every position calculation. It holds a placeholder until
        /// Loaded and SizeChanged replace it with the real size.
        /// </summary>
        private Size currentSize = new(800, 600);

        public enum AircraftState { Entering, Centered, Exiting }
        public enum StormState { Inactive, Active }

        /// <summary>
        /// A cloud's model position and size are the source of truth, and UIElement is the view
        /// kept in sync with them. Respawning rewrites these fields in place, so the same object,
        /// Id and view are reused.
        /// </summary>
        public class Cloud
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public CloudType Type { get; set; } = CloudType.Cumulus;
            public double X { get; set; }
            public double Y { get; set; }
            public double Size { get; set; }
            public double Speed { get; set; }
            public int Layer { get; set; }
            public CloudView? UIElement { get; set; }
        }

        /// <summary>
        /// These values are cast to CloudView.CloudVisualType by number, so their order must match
        /// that enum.
        /// </summary>
        public enum CloudType { Cumulus, Story, Cirrus, Thunder }

        public class Raindrop
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public double X { get; set; }
            public double Y { get; set; }
            public double Speed { get; set; }
            public double Length { get; set; }
            public Line? UIElement { get; set; }
        }

        /// <summary>
        /// The timer is created with a 16 ms interval (about 60 ticks per second), but it starts
        /// only in UserControl_Loaded.
        /// </summary>
        public TestCompletionAnimationView()
        {
            this.InitializeComponent();

            animationTimer = new DispatcherTimer();
            animationTimer.Interval = TimeSpan.FromMilliseconds(16);
            animationTimer.Tick += AnimationTimer_Tick;
        }

        /// <summary>
        /// Size is captured before SetupInitialState, so the initial clouds and the aircraft start
        /// position use the real dimensions. SizeChanged is subscribed here and unsubscribed in
        /// Unloaded to keep the pair balanced.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            currentSize = new Size(this.ActualWidth, this.ActualHeight);
            SetupInitialState();
            if (animationTimer != null && !animationTimer.IsEnabled)
            {
                animationTimer.Start();
            }

            this.SizeChanged += TestCompletionAnimationView_SizeChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (animationTimer != null && animationTimer.IsEnabled)
            {
                animationTimer.Stop();
            }

            this.SizeChanged -= TestCompletionAnimationView_SizeChanged;
        }

        /// <summary>
        /// The aircraft width is recomputed from its size fraction. Cloud X values are scaled by
        /// the width ratio when the width changes by more than 1 px; for example, 800 → 1200 gives
        /// 1.5, so a cloud at 400 moves to 600. Y is not scaled, and the oldWidth &gt; 0 check
        /// avoids dividing by zero.
        /// </summary>
        private void TestCompletionAnimationView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var oldWidth = currentSize.Width;
                currentSize = e.NewSize;

                if (MainAircraft.Visibility == Visibility.Visible)
                {
                    var aircraftWidth = largeAircraft.Contains(selectedAircraft) ? 0.28 : 0.2;
                    MainAircraft.Width = currentSize.Width * aircraftWidth;
                }

                if (oldWidth > 0 && Math.Abs(oldWidth - currentSize.Width) > 1)
                {
                    double scaleX = currentSize.Width / oldWidth;
                    foreach (var cloud in clouds)
                    {
                        cloud.X *= scaleX;
                        if (cloud.UIElement != null)
                        {
                            Canvas.SetLeft(cloud.UIElement, cloud.X);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Error silently handled
            }
        }

        /// <summary>
        /// Aircraft movement runs before the storm logic, so a tick that centres the aircraft can
        /// already roll for a storm.
        /// </summary>
        private void AnimationTimer_Tick(object? sender, object e)
        {
            currentTime += 0.016;
            UpdateAircraft();
            UpdateClouds();
            UpdateStormLogic();

            if (stormState == StormState.Active)
            {
                UpdateWeatherEffects();
            }
        }

        /// <summary>
        /// Both the cloud list and its canvas children are cleared, so reloading does not duplicate
        /// clouds. The first clouds get random heights across the whole view rather than respawn
        /// heights above it.
        /// </summary>
        private void SetupInitialState()
        {
            clouds.Clear();
            CloudsLayer.Children.Clear();

            for (int i = 0; i < CloudCount; i++)
            {
                var cloud = GenerateCloud(i, false);
                clouds.Add(cloud);
                AddCloudToUI(cloud);
            }

            selectedAircraft = aircraftImages[random.Next(aircraftImages.Count)];
            // The aircraft starts 20% of the height below the bottom edge; at 600 px tall that is
            // y = 720.
            aircraftY = currentSize.Height + (currentSize.Height * 0.2);
            aircraftX = 0;
            currentTime = 0;
            aircraftState = AircraftState.Entering;

            LoadAircraftImage();
        }

        /// <summary>
        /// The image is loaded from the app package by the selected aircraft name. If that fails,
        /// the image is collapsed, which makes UpdateAircraft skip all movement.
        /// </summary>
        private void LoadAircraftImage()
        {
            try
            {
                var imageUri = new Uri($"ms-appx:///Assets/FinishAnimationAircraft/{selectedAircraft}.png");
                MainAircraft.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(imageUri);

                var aircraftWidth = largeAircraft.Contains(selectedAircraft) ? 0.28 : 0.2;
                MainAircraft.Width = currentSize.Width * aircraftWidth;
                MainAircraft.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                MainAircraft.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Entering eases toward 38% of the height, Centered waits for the next exit moment, and
        /// Exiting climbs until off-screen and then resets. Sway and tilt share one sine wave, so
        /// the aircraft leans in step with its drift, with a period of 2π / 0.8 ≈ 7.85 simulated
        /// seconds and up to ±2 degrees of tilt.
        /// </summary>
        private void UpdateAircraft()
        {
            if (MainAircraft.Visibility == Visibility.Collapsed) return;

            double targetY = currentSize.Height * 0.38;

            switch (aircraftState)
            {
                case AircraftState.Entering:
                    if (aircraftY > targetY)
                    {
                        // The step is 6% of the remaining distance, but at least 2.5 px. At 600 px
                        // tall, it goes from 720 toward 228: the first step is 492 × 0.06 ≈ 29.5
                        // px, and below about 41.7 px remaining the step stays 2.5. The final step
                        // may pass the target, and the next tick snaps the aircraft to it.
                        aircraftY -= Math.Max((aircraftY - targetY) * AircraftVerticalSpeed, AircraftMinRise);
                    }
                    else
                    {
                        aircraftY = targetY;
                        aircraftState = AircraftState.Centered;
                    }
                    break;

                case AircraftState.Centered:
                    // Together these conditions hold only when currentTime falls in [4n, 4n +
                    // 1/60) for n ≥ 1. Because each tick adds 0.016, which is less than 1/60, one
                    // tick lands in that window, so the aircraft leaves at the next multiple of 4
                    // simulated seconds after centring.
                    if ((int)currentTime % ResetIntervalSeconds == 0 &&
                        (int)(currentTime * 60) % 120 == 0 &&
                        currentTime > 1)
                    {
                        aircraftState = AircraftState.Exiting;
                    }
                    break;

                case AircraftState.Exiting:
                    aircraftY -= AircraftExitSpeed;
                    // Once the aircraft centre is 150 px above the top, a new aircraft is chosen
                    // and starts entering from below.
                    if (aircraftY < -150)
                    {
                        ResetAircraft();
                    }
                    break;
            }

            aircraftX = Math.Sin(currentTime * AircraftSwaySpeed) * currentSize.Width * AircraftSwayAmplitude;
            double rotation = Math.Sin(currentTime * AircraftSwaySpeed) * AircraftRotationMax;

            if (MainAircraft.RenderTransform is CompositeTransform transform)
            {
                // Canvas.Left centres the image horizontally, and the transform then adds sway and
                // turbulence. Positions are applied only if RenderTransform is a
                // CompositeTransform.
                Canvas.SetLeft(MainAircraft, (currentSize.Width - MainAircraft.ActualWidth) / 2);
                transform.TranslateX = aircraftX + turbulenceOffset.X;
                transform.TranslateY = aircraftY - (MainAircraft.ActualHeight / 2) + turbulenceOffset.Y;
                transform.Rotation = rotation;
            }
        }

        private void ResetAircraft()
        {
            aircraftY = currentSize.Height + (currentSize.Height * 0.2);
            // The random pick can choose the same aircraft again.
            selectedAircraft = aircraftImages[random.Next(aircraftImages.Count)];
            aircraftState = AircraftState.Entering;
            LoadAircraftImage();
        }

        private void UpdateStormLogic()
        {
            if (aircraftState == AircraftState.Centered && stormState == StormState.Inactive)
            {
                // This is the chance per tick while centred. A full 4 s centred spell is about 250
                // ticks, giving 1 − (1 − 0.000625)^250 ≈ 14.5% odds of a storm.
                double probability = 0.000625;
                if (random.NextDouble() < probability)
                {
                    StartStorm();
                }
            }

            if (stormState == StormState.Active && stormStartTime.HasValue)
            {
                // EndStorm runs inside this block, so the turbulence offset is still assigned on
                // the tick the storm ends.
                if ((DateTime.Now - stormStartTime.Value).TotalSeconds > ThunderstormDuration)
                {
                    EndStorm();
                }

                turbulenceOffset = new Point(
                    (random.NextDouble() - 0.5) * 2 * TurbulenceIntensity,
                    (random.NextDouble() - 0.5) * 2 * TurbulenceIntensity
                );
            }

            // lastLightningTime is not reset when a storm starts, so the first flash can fire on
            // the storm's first tick.
            if (stormState == StormState.Active &&
                (DateTime.Now - lastLightningTime) > nextLightningDelay)
            {
                LightningFlash.Visibility = Visibility.Visible;
                LightningFlash.Opacity = 0.9;

                // Each flash uses a new storyboard that fades the overlay from 0.9 to 0 over 0.15
                // s, then collapses it on completion.
                var storyboard = new Storyboard();
                var flashAnimation = new DoubleAnimation
                {
                    From = 0.9,
                    To = 0.0,
                    Duration = TimeSpan.FromSeconds(LightningFlashDuration)
                };

                Storyboard.SetTarget(flashAnimation, LightningFlash);
                Storyboard.SetTargetProperty(flashAnimation, "Opacity");
                storyboard.Children.Add(flashAnimation);

                storyboard.Completed += (s, e) =>
                {
                    LightningFlash.Visibility = Visibility.Collapsed;
                };

                storyboard.Begin();
                lastLightningTime = DateTime.Now;
                nextLightningDelay = TimeSpan.FromSeconds(random.NextDouble() * 4.0 + 1.0);
            }
        }

        /// <summary>
        /// The cloud type depends on the current storm state, so StartStorm must set stormState
        /// before generating storm clouds. A respawn places the cloud just above the top edge,
        /// while an initial cloud gets a random height within the view. Random.Next excludes its
        /// upper bound, so storm clouds are 200–449 px.
        /// </summary>
        private Cloud GenerateCloud(int index, bool isRespawn)
        {
            if (stormState == StormState.Active)
            {
                return new Cloud
                {
                    Type = CloudType.Thunder,
                    X = random.NextDouble() * currentSize.Width,
                    Y = isRespawn ? -200 : random.NextDouble() * currentSize.Height,
                    Size = random.Next(200, 450),
                    Speed = random.NextDouble() * 2.5 + 2.0,
                    Layer = random.Next(0, 3)
                };
            }
            else
            {
                double rand = random.NextDouble();
                CloudType type;
                double cloudSize;
                double speed;

                if (rand < StoryCloudProbability)
                {
                    type = CloudType.Story;
                    cloudSize = random.Next(250, 400);
                    speed = random.NextDouble() * 1.0 + 1.5;
                }
                else if (rand < StoryCloudProbability + CirrusCloudProbability)
                {
                    type = CloudType.Cirrus;
                    cloudSize = random.Next(200, 350);
                    // Cirrus speed is 0.8–1.5, using the sway-speed constant as its base, before
                    // the 0.7 multiplier applied in UpdateClouds.
                    speed = random.NextDouble() * CirrusCloudSpeedMultiplier + AircraftSwaySpeed;
                }
                else
                {
                    type = CloudType.Cumulus;
                    cloudSize = random.Next(60, 140);
                    speed = random.NextDouble() * 1.2 + 1.0;
                }

                return new Cloud
                {
                    Type = type,
                    X = random.NextDouble() * currentSize.Width,
                    Y = isRespawn ? -cloudSize : random.NextDouble() * currentSize.Height,
                    Size = cloudSize,
                    Speed = speed,
                    Layer = random.Next(0, 3)
                };
            }
        }

        /// <summary>
        /// The model enum is cast numerically to the view's enum. The view is stored on the model,
        /// so later updates can move it without searching the canvas.
        /// </summary>
        private void AddCloudToUI(Cloud cloud)
        {
            var cloudView = new CloudView
            {
                CloudType = (CloudView.CloudVisualType)cloud.Type,
                CloudSize = cloud.Size,
                CloudLayer = cloud.Layer
            };

            cloud.UIElement = cloudView;
            Canvas.SetLeft(cloudView, cloud.X);
            Canvas.SetTop(cloudView, cloud.Y);
            CloudsLayer.Children.Add(cloudView);
        }

        /// <summary>
        /// Clouds fall Speed × multiplier pixels per tick: Cirrus ×0.7 (0.56–1.05 px) and Thunder
        /// ×1.8 (3.6–8.1 px). A cloud wraps once its top passes the bottom by its own size.
        /// Wrapping pulls fresh values from GenerateCloud, so clouds switch between storm and
        /// fair-weather types only as they wrap.
        /// </summary>
        private void UpdateClouds()
        {
            for (int i = 0; i < clouds.Count; i++)
            {
                var cloud = clouds[i];

                double speedMultiplier = 1.0;
                if (cloud.Type == CloudType.Cirrus)
                {
                    speedMultiplier = CirrusCloudSpeedMultiplier;
                }
                else if (cloud.Type == CloudType.Thunder)
                {
                    speedMultiplier = 1.8;
                }

                cloud.Y += cloud.Speed * speedMultiplier;

                if (cloud.Y > currentSize.Height + cloud.Size)
                {
                    var respawnedCloud = GenerateCloud(i, true);
                    cloud.X = respawnedCloud.X;
                    cloud.Y = respawnedCloud.Y;
                    cloud.Size = respawnedCloud.Size;
                    cloud.Speed = respawnedCloud.Speed;
                    cloud.Layer = respawnedCloud.Layer;
                    cloud.Type = respawnedCloud.Type;

                    var cloudView = cloud.UIElement;
                    if (cloudView != null)
                    {
                        cloudView.CloudType = (CloudView.CloudVisualType)cloud.Type;
                        cloudView.CloudSize = cloud.Size;
                        cloudView.CloudLayer = cloud.Layer;
                        Canvas.SetLeft(cloudView, cloud.X);
                        Canvas.SetTop(cloudView, cloud.Y);
                    }
                }
                else
                {
                    if (cloud.UIElement != null)
                    {
                        Canvas.SetTop(cloud.UIElement, cloud.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Raindrops fall 50–70 px per tick. Once past the bottom, a raindrop restarts 0–200 px
        /// above the top at a new random X.
        /// </summary>
        private void UpdateWeatherEffects()
        {
            foreach (var raindrop in raindrops)
            {
                raindrop.Y += raindrop.Speed;
                if (raindrop.Y > currentSize.Height)
                {
                    raindrop.Y = random.NextDouble() * -200;
                    raindrop.X = random.NextDouble() * currentSize.Width;
                }

                if (raindrop.UIElement != null)
                {
                    Canvas.SetTop(raindrop.UIElement, raindrop.Y);
                    Canvas.SetLeft(raindrop.UIElement, raindrop.X);
                }
            }
        }

        /// <summary>
        /// stormState is set first, so the extra clouds added here are Thunder clouds. At the
        /// normal 32 clouds, 13 are appended up to 45, all at the end of the list, where EndStorm
        /// trims them.
        /// </summary>
        private void StartStorm()
        {
            stormState = StormState.Active;
            stormStartTime = DateTime.Now;
            WeatherEffectsLayer.Visibility = Visibility.Visible;

            UpdateBackground(true);

            int currentCloudCount = clouds.Count;
            if (currentCloudCount < StormCloudCount)
            {
                for (int i = currentCloudCount; i < StormCloudCount; i++)
                {
                    var cloud = GenerateCloud(i, false);
                    clouds.Add(cloud);
                    AddCloudToUI(cloud);
                }
            }

            raindrops.Clear();
            RainLayer.Children.Clear();

            for (int i = 0; i < RainDensity; i++)
            {
                var raindrop = new Raindrop
                {
                    X = random.NextDouble() * currentSize.Width,
                    Y = random.NextDouble() * -currentSize.Height,
                    Speed = (random.NextDouble() * 10 + 25) * RainSpeedMultiplier,
                    Length = random.NextDouble() * 10 + 20
                };

                var line = new Line
                {
                    X1 = 0,
                    Y1 = 0,
                    X2 = 0,
                    Y2 = raindrop.Length,
                    Stroke = new SolidColorBrush(Microsoft.UI.Colors.White) { Opacity = 0.4 },
                    StrokeThickness = TurbulenceIntensity
                };

                raindrop.UIElement = line;
                raindrops.Add(raindrop);
                RainLayer.Children.Add(line);
            }
        }

        /// <summary>
        /// Removing from the end of the list drops the clouds StartStorm appended. The original
        /// clouds keep any Thunder type until they next wrap.
        /// </summary>
        private void EndStorm()
        {
            stormState = StormState.Inactive;
            stormStartTime = null;
            WeatherEffectsLayer.Visibility = Visibility.Collapsed;
            turbulenceOffset = new Point(0, 0);

            UpdateBackground(false);

            if (clouds.Count > CloudCount)
            {
                int cloudsToRemove = clouds.Count - CloudCount;
                for (int i = 0; i < cloudsToRemove; i++)
                {
                    var cloud = clouds.Last();
                    CloudsLayer.Children.Remove(cloud.UIElement);
                    clouds.Remove(cloud);
                }
            }

            raindrops.Clear();
            RainLayer.Children.Clear();
        }

        /// <summary>
        /// Only the first two gradient stops are recoloured, grey for a storm and blue for clear
        /// sky. Nothing happens if the fill is not a LinearGradientBrush.
        /// </summary>
        private void UpdateBackground(bool isStorming)
        {
            var fill = BackgroundGradient.Fill as LinearGradientBrush;
            if (fill != null)
            {
                if (isStorming)
                {
                    fill.GradientStops[0].Color = Windows.UI.Color.FromArgb(255, 76, 76, 76);
                    fill.GradientStops[1].Color = Windows.UI.Color.FromArgb(255, 128, 128, 128);
                }
                else
                {
                    fill.GradientStops[0].Color = Windows.UI.Color.FromArgb(255, 76, 117, 163);
                    fill.GradientStops[1].Color = Windows.UI.Color.FromArgb(255, 128, 191, 255);
                }
            }
        }
    }
}
