/*
 * Holds the UAV test's options as one shared, lazily created object that raises PropertyChanged
 * for data binding and stores its values between runs. The constructor fixes a JSON file path and
 * calls LoadSettings. LoadSettings reads packaged-app LocalSettings and turns to the JSON file
 * only when reaching that store throws; SaveSettings mirrors this and falls back to the file on
 * any exception. Property setters ignore no-op assignments, raise PropertyChanged and then save;
 * the numeric ones clamp first. ApplyFullModeValues sets SuppressSave before overwriting five
 * options so the stored practice values stay, and ReloadPracticeSettings brings those values back
 * from storage.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models
{
    /// <summary>
    /// One instance serves the whole app through Instance, and the constructor is private, so every
    /// reader and writer shares the same fields and the same PropertyChanged subscribers.
    /// </summary>
    public class UAVSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance creates the
        /// object.
        /// </summary>
        private static UAVSettings? _instance;
        
        /// <summary>
        /// The ??= builds the object, and so runs the load from storage, on the first read only;
        /// every later read returns that same object.
        /// </summary>
        public static UAVSettings Instance => _instance ??= new UAVSettings();
        
        /// <summary>
        /// The five fields from here to _totalTestQuestions are the ones ApplyFullModeValues
        /// overrides. ReloadPracticeSettings resets them to these same initial values before
        /// reloading, so a change to an initializer here must be copied there.
        /// </summary>
        private bool _difficultyIsHard = false;
        private bool _isRapidFireMode = true; // Default to rapid fire mode
        private bool _isDesiredAudioCalloutOn = true; // Default to audible callouts
        private bool _isShowCorrectAnswerIfIncorrect = true; // Default to showing correct answer
        /// <summary>
        /// The TotalTestQuestions setter keeps this within 1 to 48, but both loads copy the stored
        /// number as it is, without that clamp.
        /// </summary>
        private int _totalTestQuestions = 20; // Default to 20 questions
        
        // Debug mode: when true, the saved debug mode setting is not loaded
        private readonly bool _debugModeDefaultOverride = true;
        
        // Tracker pointer scale (1.0 = original size, 0.18 = default)
        private double _trackerPointerScale = 0.18;
        
        // Show correct answer pointer scale (1.0 = original size, 0.12 = default)
        private double _showCorrectPointerScale = 0.12;
        
        // Central building scale (1.4 = default)
        private double _centralBuildingScale = 1.4;
        
        // Adjacent building scale (1.2 = default)
        private double _adjacentBuildingScale = 1.2;
        
        // Outer building scale (1.0 = default)
        private double _outerBuildingScale = 1.0;
        
        // Height scale for tall faces to accommodate aircraft at true 45° pitch (1.5 = default)
        private double _building5SideHeightScale = 1.5;
        
        // Base building size for diagonal calculations (85 pixels = default)
        private int _baseBuildingSize = 85;
        
        // Camera view utilization (120% of screen = default, 100% = exact screen)
        private double _cameraViewUtilization = 1.2;
        
        // Cardinal direction enhancement settings
        private bool _enableCardinalDirectionEnhancement = true; // Default to enabled (enhanced mode)
        /// <summary>
        /// The setter keeps this multiplier within 1.0 to 2.0 and the two distance multipliers
        /// below within 0.5 to 2.0; the file load applies the same ranges to positive stored
        /// values.
        /// </summary>
        private double _cardinalCentralBuildingScaleMultiplier = 2.0; // 2x size for cardinal directions
        private double _cardinalLateralBuildingDistanceMultiplier = 1.27; // Lateral building distance for cardinal directions
        private double _cardinalVerticalBuildingDistanceMultiplier = 1.1; // Vertical building distance for cardinal directions

        // Per-building horizontal width multipliers for buildings 1, 3, 7 and 9
        private double _building1WidthScale = 1.0;
        private double _building3WidthScale = 1.0;
        private double _building7WidthScale = 1.0;
        private double _building9WidthScale = 1.0;

        // Explosion effect settings
        private double _explosionRadius = 0.4; // Explosion expansion radius
        /// <summary>
        /// The setter keeps ExplosionRadius and SmokeRadius within 0.3 to 2.0, so this 0.3 sits
        /// exactly on the lower bound.
        /// </summary>
        private double _smokeRadius = 0.3; // Smoke cloud radius
        /// <summary>
        /// Kept within 0.2 to 3.0 by the setter and by the file load.
        /// </summary>
        private double _particleIntensity = 0.5; // Minimal, realistic particle count
        /// <summary>
        /// The setter and both loads keep this within 0.03 to 0.25 seconds; for example a stored
        /// 0.5 loads as 0.25 and 0.01 as 0.03.
        /// </summary>
        private double _buildingDestructionFrameDurationSeconds = 0.06; // Base seconds between destruction sprite frames
        
        // Answer reaction and transition delays
        private double _correctAnswerTransitionDelayRapidFireSeconds = 0.8; // Quick transition in rapid-fire
        /// <summary>
        /// Correct and incorrect delays are bounded 0.1 to 5.0 seconds in rapid fire and 0.5 to
        /// 10.0 in normal mode, by the setters and by both loads alike; a stored normal-mode delay
        /// of 12 loads as 10.0.
        /// </summary>
        private double _correctAnswerTransitionDelayNormalSeconds = 2.0; // Time to show explosion and excitement before next sample in normal mode
        private double _incorrectAnswerTransitionDelayRapidFireSeconds = 1.5; // Time to show fire in rapid-fire
        private double _incorrectAnswerTransitionDelayNormalSeconds = 2.5; // Time to show fire in normal mode
        /// <summary>
        /// Bounded 1.0 to 15.0 seconds wherever it is set or loaded, so a stored 0.2 loads as 1.0.
        /// </summary>
        private double _showCorrectAnswerAdditionalDelaySeconds = 3.5; // Extra delay if showing correct answer after incorrect
        /// <summary>
        /// Bounded 0.5 to 5.0 seconds in the setter and in both loads.
        /// </summary>
        private double _reactionDisplayDurationSeconds = 2.0; // How long to show the fire/explosion reaction animation
        
        // Diamond configuration (for aircraft straight up / 90 degrees)
        private double _diamondRadius = 0.35; // Distance from center to outer buildings (0.2-0.5)
        private double _diamondCentralScale = 2.4; // Central building scale for diamond (1.0-2.5)
        private double _diamondBuildingBaseScale = 1.6; // Scale factor for calculating building size (0.5-1.5)
        private double _diamond30BuildingScale = 0.75; // Additional scale for 30 (0.5-1.5)
        private double _diamond60BuildingScale = 0.85; // Additional scale for 60 (0.5-1.5)
        private double _diamond30RotationOffset = 0.0; // Rotation offset in degrees (-45 to 45)
        private double _diamond60RotationOffset = 0.0; // Rotation offset in degrees (-45 to 45)
        
        // Tree settings
        private bool _enableTrees = true; // Default tree UI state
        /// <summary>
        /// The file load clamps density and variety to 0 to 1 and base scale to 0.05 to 0.5 without
        /// the positive-value check used for other numbers, so a stored density of 0 is applied as
        /// 0.
        /// </summary>
        private double _treeDensity = 1.0; // 0-1 (default 1.0)
        private double _treeBaseScale = 0.1; // Default 0.1
        private double _treeScaleVariety = 0.2; // Default 0.2 (0-1)
        
        /// <summary>
        /// Set once in the constructor to uav_settings.json inside an ASTBPrep folder under the
        /// user's application data folder; both file methods read and write only this path.
        /// </summary>
        private readonly string _settingsFilePath;
        
        /// <summary>
        /// Field initializers, including the debug fields declared further down the class, run
        /// before this body, so LoadSettings overwrites the initial values rather than being
        /// overwritten by them.
        /// </summary>
        private UAVSettings()
        {
            // File-based fallback path so settings don't reset while Windows.Storage is unavailable
            _settingsFilePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ASTBPrep", "uav_settings.json");
            // The path has to be assigned before this call, because the file fallback inside
            // LoadSettings reads it.
            LoadSettings();
        }
        
        /// <summary>
        /// Reads from LocalSettings when that store can be reached and from the JSON file only when
        /// reaching it throws; the two stores are never merged. A key that is absent leaves its
        /// field at the current value, which is why ReloadPracticeSettings resets fields before
        /// calling this.
        /// </summary>
        private void LoadSettings()
        {
            // This outer catch stops loading at the first key whose stored value cannot be cast or
            // converted; fields read before that key keep their loaded values and all later ones
            // keep their current values.
            try
            {
                Windows.Storage.ApplicationDataContainer? localSettings = null;
                // Only the access to LocalSettings is guarded here, so the file is consulted
                // solely when that access throws, never merely because a key is missing.
                try
                {
                    // When reading ApplicationData.Current throws, control moves to the catch
                    // below and the file fallback.
                    localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                }
                catch
                {
                    // If ApplicationData isn't available yet, try loading from a local file
                    LoadSettingsFromFile();
                    // Returning skips the key reads below, which would otherwise dereference the
                    // null localSettings.
                    return;
                }

                // Bool keys are unboxed with a direct cast, so a stored value of any other type
                // throws into the outer catch and ends the load at this key.
                if (localSettings.Values.TryGetValue("UAV_DifficultyIsHard", out var difficulty))
                {
                    _difficultyIsHard = (bool)difficulty;
                }
                
                if (localSettings.Values.TryGetValue("UAV_IsRapidFireMode", out var rapidFire))
                {
                    _isRapidFireMode = (bool)rapidFire;
                }
                
                if (localSettings.Values.TryGetValue("UAV_IsDesiredAudioCalloutOn", out var audio))
                {
                    _isDesiredAudioCalloutOn = (bool)audio;
                }
                
                if (localSettings.Values.TryGetValue("UAV_IsShowCorrectAnswerIfIncorrect", out var showCorrect))
                {
                    _isShowCorrectAnswerIfIncorrect = (bool)showCorrect;
                }
                
                if (localSettings.Values.TryGetValue("UAV_TotalTestQuestions", out var totalQuestions))
                {
                    // The unboxing cast needs an int to be stored; the 1 to 48 clamp of the setter
                    // is not applied here.
                    _totalTestQuestions = (int)totalQuestions;
                }
                
                // Load tracker pointer scale
                if (localSettings.Values.TryGetValue("UAV_TrackerPointerScale", out var trackerPointerScale))
                {
                    // Pattern matching accepts a double, float or int and widens the latter two to
                    // double, so a stored int 1 becomes 1.0; any other stored type is skipped
                    // without an error and the field keeps its value.
                    if (trackerPointerScale is double trackerDouble)
                    {
                        _trackerPointerScale = trackerDouble;
                    }
                    else if (trackerPointerScale is float trackerFloat)
                    {
                        // A float widens with its binary rounding intact, so a stored 0.18f reads
                        // back as about 0.180000007 rather than exactly 0.18.
                        _trackerPointerScale = trackerFloat;
                    }
                    else if (trackerPointerScale is int trackerInt)
                    {
                        _trackerPointerScale = trackerInt;
                    }
                }
                
                // Load show correct pointer scale
                if (localSettings.Values.TryGetValue("UAV_ShowCorrectPointerScale", out var showCorrectPointerScale))
                {
                    // Same three-type acceptance as the tracker pointer scale above.
                    if (showCorrectPointerScale is double showDouble)
                    {
                        _showCorrectPointerScale = showDouble;
                    }
                    else if (showCorrectPointerScale is float showFloat)
                    {
                        _showCorrectPointerScale = showFloat;
                    }
                    else if (showCorrectPointerScale is int showInt)
                    {
                        _showCorrectPointerScale = showInt;
                    }
                }
                
                if (localSettings.Values.TryGetValue("UAV_CentralBuildingScale", out var centralScale))
                {
                    _centralBuildingScale = Convert.ToDouble(centralScale);
                }
                
                if (localSettings.Values.TryGetValue("UAV_AdjacentBuildingScale", out var adjacentScale))
                {
                    _adjacentBuildingScale = Convert.ToDouble(adjacentScale);
                }
                
                if (localSettings.Values.TryGetValue("UAV_OuterBuildingScale", out var outerScale))
                {
                    _outerBuildingScale = Convert.ToDouble(outerScale);
                }

                if (localSettings.Values.TryGetValue("UAV_Building5SideHeightScale", out var building5HeightScale))
                {
                    _building5SideHeightScale = Convert.ToDouble(building5HeightScale);
                }

                if (localSettings.Values.TryGetValue("UAV_BaseBuildingSize", out var baseSize))
                {
                    // Convert.ToInt32 rounds a stored double to the nearest int, so 84.6 loads as
                    // 85; no 50 to 150 clamp is applied on this path.
                    _baseBuildingSize = Convert.ToInt32(baseSize);
                }
                
                if (localSettings.Values.TryGetValue("UAV_CameraViewUtilization", out var cameraViewUtilization))
                {
                    _cameraViewUtilization = Convert.ToDouble(cameraViewUtilization);
                }
                
                // Load cardinal direction settings
                if (localSettings.Values.TryGetValue("UAV_EnableCardinalDirectionEnhancement", out var cardinalEnhancement))
                {
                    // Again an unboxing cast, so this key must hold a bool or the load stops here.
                    _enableCardinalDirectionEnhancement = (bool)cardinalEnhancement;
                }
                
                if (localSettings.Values.TryGetValue("UAV_CardinalCentralBuildingScaleMultiplier", out var cardinalCentralMultiplier))
                {
                    _cardinalCentralBuildingScaleMultiplier = Convert.ToDouble(cardinalCentralMultiplier);
                }
                
                if (localSettings.Values.TryGetValue("UAV_CardinalLateralBuildingDistanceMultiplier", out var lateralDistMultiplier))
                {
                    _cardinalLateralBuildingDistanceMultiplier = Convert.ToDouble(lateralDistMultiplier);
                }
                
                if (localSettings.Values.TryGetValue("UAV_CardinalVerticalBuildingDistanceMultiplier", out var verticalDistMultiplier))
                {
                    _cardinalVerticalBuildingDistanceMultiplier = Convert.ToDouble(verticalDistMultiplier);
                }

                // Load per-building horizontal width scales
                if (localSettings.Values.TryGetValue("UAV_Building1WidthScale", out var b1WidthScale))
                {
                    // Width scales from this store are taken as stored; only the setters and the
                    // file load keep them within 0.6 to 1.8.
                    _building1WidthScale = Convert.ToDouble(b1WidthScale);
                }
                if (localSettings.Values.TryGetValue("UAV_Building3WidthScale", out var b3WidthScale))
                {
                    _building3WidthScale = Convert.ToDouble(b3WidthScale);
                }
                if (localSettings.Values.TryGetValue("UAV_Building7WidthScale", out var b7WidthScale))
                {
                    _building7WidthScale = Convert.ToDouble(b7WidthScale);
                }
                if (localSettings.Values.TryGetValue("UAV_Building9WidthScale", out var b9WidthScale))
                {
                    _building9WidthScale = Convert.ToDouble(b9WidthScale);
                }

                // Load explosion effect settings
                if (localSettings.Values.TryGetValue("UAV_ExplosionRadius", out var explosionRadius))
                {
                    // Explosion, smoke and particle values from this store are not clamped, unlike
                    // the frame duration just below, which is.
                    _explosionRadius = Convert.ToDouble(explosionRadius);
                }
                if (localSettings.Values.TryGetValue("UAV_SmokeRadius", out var smokeRadius))
                {
                    _smokeRadius = Convert.ToDouble(smokeRadius);
                }
                if (localSettings.Values.TryGetValue("UAV_ParticleIntensity", out var particleIntensity))
                {
                    _particleIntensity = Convert.ToDouble(particleIntensity);
                }
                if (localSettings.Values.TryGetValue("UAV_BuildingDestructionFrameDurationSeconds", out var destructionFrameSecondsObj))
                {
                    // Clamped even on this path, so a stored 0.3 loads as 0.25 and a stored 0.01
                    // as 0.03.
                    _buildingDestructionFrameDurationSeconds = Math.Max(0.03, Math.Min(0.25, Convert.ToDouble(destructionFrameSecondsObj)));
                }
                
                // Load answer reaction and transition delay settings
                if (localSettings.Values.TryGetValue("UAV_CorrectAnswerTransitionDelayRapidFireSeconds", out var correctAnswerDelayRapidFireObj))
                {
                    // This delay and the four below are clamped on this path with the same bounds
                    // as their setters: 0.1 to 5.0 seconds for rapid fire and 0.5 to 10.0 for
                    // normal mode.
                    var delay = Convert.ToDouble(correctAnswerDelayRapidFireObj);
                    _correctAnswerTransitionDelayRapidFireSeconds = Math.Max(0.1, Math.Min(5.0, delay));
                }
                if (localSettings.Values.TryGetValue("UAV_CorrectAnswerTransitionDelayNormalSeconds", out var correctAnswerDelayNormalObj))
                {
                    var delay = Convert.ToDouble(correctAnswerDelayNormalObj);
                    _correctAnswerTransitionDelayNormalSeconds = Math.Max(0.5, Math.Min(10.0, delay));
                }
                if (localSettings.Values.TryGetValue("UAV_IncorrectAnswerTransitionDelayRapidFireSeconds", out var incorrectAnswerDelayRapidFireObj))
                {
                    var delay = Convert.ToDouble(incorrectAnswerDelayRapidFireObj);
                    _incorrectAnswerTransitionDelayRapidFireSeconds = Math.Max(0.1, Math.Min(5.0, delay));
                }
                if (localSettings.Values.TryGetValue("UAV_IncorrectAnswerTransitionDelayNormalSeconds", out var incorrectAnswerDelayNormalObj))
                {
                    var delay = Convert.ToDouble(incorrectAnswerDelayNormalObj);
                    _incorrectAnswerTransitionDelayNormalSeconds = Math.Max(0.5, Math.Min(10.0, delay));
                }
                if (localSettings.Values.TryGetValue("UAV_ShowCorrectAnswerAdditionalDelaySeconds", out var showCorrectDelayObj))
                {
                    var delay = Convert.ToDouble(showCorrectDelayObj);
                    // A stored 20 becomes 15.0 and a stored 0.5 becomes 1.0.
                    _showCorrectAnswerAdditionalDelaySeconds = Math.Max(1.0, Math.Min(15.0, delay));
                }
                if (localSettings.Values.TryGetValue("UAV_ReactionDisplayDurationSeconds", out var reactionDisplayObj))
                {
                    var duration = Convert.ToDouble(reactionDisplayObj);
                    _reactionDisplayDurationSeconds = Math.Max(0.5, Math.Min(5.0, duration));
                }
                
                // Load tree settings
                if (localSettings.Values.TryGetValue("UAV_EnableTrees", out var enableTrees))
                {
                    // Tree values from this store are taken as stored; only the file load and the
                    // setters clamp them.
                    _enableTrees = (bool)enableTrees;
                }
                if (localSettings.Values.TryGetValue("UAV_TreeDensity", out var treeDensity))
                {
                    _treeDensity = Convert.ToDouble(treeDensity);
                }
                if (localSettings.Values.TryGetValue("UAV_TreeBaseScale", out var treeBaseScale))
                {
                    _treeBaseScale = Convert.ToDouble(treeBaseScale);
                }
                if (localSettings.Values.TryGetValue("UAV_TreeScaleVariety", out var treeScaleVariety))
                {
                    _treeScaleVariety = Convert.ToDouble(treeScaleVariety);
                }

                // Load debug mode (only if override not enabled)
                if (!_debugModeDefaultOverride && localSettings.Values.TryGetValue("UAV_EnableDebugMode", out var debugEnabled))
                {
                    // Because _debugModeDefaultOverride is initialised true, the condition above
                    // is false, so debug mode keeps its false initial value at every load even
                    // though SaveSettings writes the flag.
                    _enableDebugMode = (bool)debugEnabled;
                }

                if (localSettings.Values.TryGetValue("UAV_DebugAircraftDirection", out var debugDirection))
                {
                    // The direction is stored as its int value and cast back to the enum; the cast
                    // accepts any int, including one that matches no defined member.
                    _debugAircraftDirection = (Models.AircraftDirection)Convert.ToInt32(debugDirection);
                }

                if (localSettings.Values.TryGetValue("UAV_DebugRequestedTarget", out var debugTarget))
                {
                    // Same int round trip as the debug direction above.
                    _debugRequestedTarget = (Models.RequestedTarget)Convert.ToInt32(debugTarget);
                }
            }
            catch
            {
                // If loading fails, keep default values
            }
        }
        
        /// <summary>
        /// Writes every persisted field at once, so each changed property costs a full write of all
        /// keys. Writes go to LocalSettings when reachable and to the file only when that access,
        /// or any write to it, throws.
        /// </summary>
        private void SaveSettings()
        {
            // Full mode's fixed values live in memory only, so the stored practice values stay.
            if (SuppressSave) return;

            // SuppressSave is checked before any storage access, so while it is true nothing
            // reaches either store and values changed in memory are lost on restart.
            try
            {
                Windows.Storage.ApplicationDataContainer? localSettings = null;
                try
                {
                    localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                }
                catch
                {
                    // If ApplicationData isn't available yet, try saving to local file
                    SaveSettingsToFile();
                    // The return is needed because localSettings is still null after the failed
                    // access.
                    return;
                }

                // Each key name must match the one read in LoadSettings exactly; after a rename
                // the load would not find the new key and would keep the field's current value.
                localSettings.Values["UAV_DifficultyIsHard"] = _difficultyIsHard;
                localSettings.Values["UAV_IsRapidFireMode"] = _isRapidFireMode;
                localSettings.Values["UAV_IsDesiredAudioCalloutOn"] = _isDesiredAudioCalloutOn;
                localSettings.Values["UAV_IsShowCorrectAnswerIfIncorrect"] = _isShowCorrectAnswerIfIncorrect;
                localSettings.Values["UAV_TotalTestQuestions"] = _totalTestQuestions;
                localSettings.Values["UAV_TrackerPointerScale"] = _trackerPointerScale;
                localSettings.Values["UAV_ShowCorrectPointerScale"] = _showCorrectPointerScale;
                localSettings.Values["UAV_CentralBuildingScale"] = _centralBuildingScale;
                localSettings.Values["UAV_AdjacentBuildingScale"] = _adjacentBuildingScale;
                localSettings.Values["UAV_OuterBuildingScale"] = _outerBuildingScale;
                localSettings.Values["UAV_Building5SideHeightScale"] = _building5SideHeightScale;
                // Stored as an int, matching the Convert.ToInt32 applied on load.
                localSettings.Values["UAV_BaseBuildingSize"] = _baseBuildingSize;
                localSettings.Values["UAV_CameraViewUtilization"] = _cameraViewUtilization;
                
                // Save cardinal direction settings
                localSettings.Values["UAV_EnableCardinalDirectionEnhancement"] = _enableCardinalDirectionEnhancement;
                localSettings.Values["UAV_CardinalCentralBuildingScaleMultiplier"] = _cardinalCentralBuildingScaleMultiplier;
                localSettings.Values["UAV_CardinalLateralBuildingDistanceMultiplier"] = _cardinalLateralBuildingDistanceMultiplier;
                localSettings.Values["UAV_CardinalVerticalBuildingDistanceMultiplier"] = _cardinalVerticalBuildingDistanceMultiplier;

                // Save per-building horizontal width scales
                localSettings.Values["UAV_Building1WidthScale"] = _building1WidthScale;
                localSettings.Values["UAV_Building3WidthScale"] = _building3WidthScale;
                localSettings.Values["UAV_Building7WidthScale"] = _building7WidthScale;
                localSettings.Values["UAV_Building9WidthScale"] = _building9WidthScale;

                // Save explosion effect settings
                localSettings.Values["UAV_ExplosionRadius"] = _explosionRadius;
                localSettings.Values["UAV_SmokeRadius"] = _smokeRadius;
                localSettings.Values["UAV_ParticleIntensity"] = _particleIntensity;
                localSettings.Values["UAV_BuildingDestructionFrameDurationSeconds"] = _buildingDestructionFrameDurationSeconds;
                
                // Save answer reaction and transition delay settings
                localSettings.Values["UAV_CorrectAnswerTransitionDelayRapidFireSeconds"] = _correctAnswerTransitionDelayRapidFireSeconds;
                localSettings.Values["UAV_CorrectAnswerTransitionDelayNormalSeconds"] = _correctAnswerTransitionDelayNormalSeconds;
                localSettings.Values["UAV_IncorrectAnswerTransitionDelayRapidFireSeconds"] = _incorrectAnswerTransitionDelayRapidFireSeconds;
                localSettings.Values["UAV_IncorrectAnswerTransitionDelayNormalSeconds"] = _incorrectAnswerTransitionDelayNormalSeconds;
                localSettings.Values["UAV_ShowCorrectAnswerAdditionalDelaySeconds"] = _showCorrectAnswerAdditionalDelaySeconds;
                localSettings.Values["UAV_ReactionDisplayDurationSeconds"] = _reactionDisplayDurationSeconds;
                
                // Save tree settings
                localSettings.Values["UAV_EnableTrees"] = _enableTrees;
                localSettings.Values["UAV_TreeDensity"] = _treeDensity;
                localSettings.Values["UAV_TreeBaseScale"] = _treeBaseScale;
                localSettings.Values["UAV_TreeScaleVariety"] = _treeScaleVariety;
                
                // Save debug mode and aircraft direction
                localSettings.Values["UAV_EnableDebugMode"] = _enableDebugMode;
                // The enums are written as ints, which LoadSettings turns back into enum values
                // through Convert.ToInt32 and a cast.
                localSettings.Values["UAV_DebugAircraftDirection"] = (int)_debugAircraftDirection;
                localSettings.Values["UAV_DebugRequestedTarget"] = (int)_debugRequestedTarget;
            }
            catch
            {
                // If Windows.Storage isn't available (e.g., still initializing), fall back to file
                SaveSettingsToFile();
            }
        }

        /// <summary>
        /// Shape of the JSON file. Nullable members let LoadSettingsFromFile tell an absent key
        /// from a real value; non-nullable members read as 0 or false when absent, and the numeric
        /// ones among them are then skipped by the positive-value checks, while the four booleans
        /// and TotalTestQuestions are copied as read.
        /// </summary>
        private class UAVSettingsDto
        {
            public bool DifficultyIsHard { get; set; }
            public bool IsRapidFireMode { get; set; }
            public bool IsDesiredAudioCalloutOn { get; set; }
            public bool IsShowCorrectAnswerIfIncorrect { get; set; }
            public int TotalTestQuestions { get; set; }
            public double TrackerPointerScale { get; set; }
            public double ShowCorrectPointerScale { get; set; }
            public double CentralBuildingScale { get; set; }
            public double AdjacentBuildingScale { get; set; }
            public double OuterBuildingScale { get; set; }
            public double Building5SideHeightScale { get; set; }
            public int BaseBuildingSize { get; set; }
            public double CameraViewUtilization { get; set; }
            /// <summary>
            /// From here down every member is nullable, so a file that lacks one of these keys
            /// leaves the matching field untouched.
            /// </summary>
            public bool? EnableCardinalDirectionEnhancement { get; set; }
            public double? CardinalCentralBuildingScaleMultiplier { get; set; }
            public double? CardinalLateralBuildingDistanceMultiplier { get; set; }
            public double? CardinalVerticalBuildingDistanceMultiplier { get; set; }
            public double? Building1WidthScale { get; set; }
            public double? Building3WidthScale { get; set; }
            public double? Building7WidthScale { get; set; }
            public double? Building9WidthScale { get; set; }
            public double? ExplosionRadius { get; set; }
            public double? SmokeRadius { get; set; }
            public double? ParticleIntensity { get; set; }
            public double? BuildingDestructionFrameDurationSeconds { get; set; }
            public double? CorrectAnswerTransitionDelayRapidFireSeconds { get; set; }
            public double? CorrectAnswerTransitionDelayNormalSeconds { get; set; }
            public double? IncorrectAnswerTransitionDelayRapidFireSeconds { get; set; }
            public double? IncorrectAnswerTransitionDelayNormalSeconds { get; set; }
            public double? ShowCorrectAnswerAdditionalDelaySeconds { get; set; }
            public double? ReactionDisplayDurationSeconds { get; set; }
            public bool? EnableTrees { get; set; }
            public double? TreeDensity { get; set; }
            public double? TreeBaseScale { get; set; }
            public double? TreeScaleVariety { get; set; }
            public bool? EnableDebugMode { get; set; }
            /// <summary>
            /// System.Text.Json writes enums as their numeric values by default, and the serializer
            /// options used in this class set no converter, so the file holds numbers here.
            /// </summary>
            public AircraftDirection? DebugAircraftDirection { get; set; }
            public RequestedTarget? DebugRequestedTarget { get; set; }
        }

        /// <summary>
        /// Deserializes the whole DTO and applies each member through a range check whose bounds
        /// match the property setters. Numeric members that are 0 or negative are ignored rather
        /// than clamped, except the tree values, which accept 0.
        /// </summary>
        private void LoadSettingsFromFile()
        {
            try
            {
                // A missing file is not an error; every field simply keeps its current value.
                if (File.Exists(_settingsFilePath))
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    // A malformed file makes Deserialize throw, which the catch below swallows;
                    // member names must match the DTO's exactly, since no case-insensitive option
                    // is passed.
                    var dto = System.Text.Json.JsonSerializer.Deserialize<UAVSettingsDto>(json);
                    // The JSON literal null deserializes to a null object, which this check skips
                    // so no field is touched.
                    if (dto is not null)
                    {
                        // These five are copied with no range or presence check, so the file's
                        // values replace the current ones exactly as written.
                        _difficultyIsHard = dto.DifficultyIsHard;
                        _isRapidFireMode = dto.IsRapidFireMode;
                        _isDesiredAudioCalloutOn = dto.IsDesiredAudioCalloutOn;
                        _isShowCorrectAnswerIfIncorrect = dto.IsShowCorrectAnswerIfIncorrect;
                        _totalTestQuestions = dto.TotalTestQuestions;
                        
                        // Only positive values are applied, and then clamped: 3.0 becomes 2.0,
                        // while 0 or a negative leaves the current value in place.
                        if (dto.TrackerPointerScale > 0)
                            _trackerPointerScale = Math.Max(0.05, Math.Min(2.0, dto.TrackerPointerScale));
                        if (dto.ShowCorrectPointerScale > 0)
                            _showCorrectPointerScale = Math.Max(0.05, Math.Min(2.0, dto.ShowCorrectPointerScale));
                        if (dto.CentralBuildingScale > 0)
                            _centralBuildingScale = Math.Max(1.0, Math.Min(2.0, dto.CentralBuildingScale));
                        if (dto.AdjacentBuildingScale > 0)
                            _adjacentBuildingScale = Math.Max(0.8, Math.Min(1.8, dto.AdjacentBuildingScale));
                        if (dto.OuterBuildingScale > 0)
                            _outerBuildingScale = Math.Max(0.6, Math.Min(1.5, dto.OuterBuildingScale));
                        if (dto.Building5SideHeightScale > 0)
                            _building5SideHeightScale = Math.Max(1.0, Math.Min(2.5, dto.Building5SideHeightScale));
                        // The int is clamped to 50 to 150, so a stored 40 loads as 50 and 200 as
                        // 150.
                        if (dto.BaseBuildingSize > 0)
                            _baseBuildingSize = Math.Max(50, Math.Min(150, dto.BaseBuildingSize));
                        // The 0.6 to 1.0 range matches the CameraViewUtilization setter, so a
                        // stored 0.5 loads as 0.6.
                        if (dto.CameraViewUtilization > 0)
                            _cameraViewUtilization = Math.Max(0.6, Math.Min(1.0, dto.CameraViewUtilization));

                        // Load cardinal direction settings
                        if (dto.EnableCardinalDirectionEnhancement.HasValue)
                            _enableCardinalDirectionEnhancement = dto.EnableCardinalDirectionEnhancement.Value;
                        // Both HasValue and a positive value are required before clamping, so an
                        // explicit 0 in the file is ignored just like an absent key.
                        if (dto.CardinalCentralBuildingScaleMultiplier.HasValue && dto.CardinalCentralBuildingScaleMultiplier.Value > 0)
                            _cardinalCentralBuildingScaleMultiplier = Math.Max(1.0, Math.Min(2.0, dto.CardinalCentralBuildingScaleMultiplier.Value));
                        if (dto.CardinalLateralBuildingDistanceMultiplier.HasValue && dto.CardinalLateralBuildingDistanceMultiplier.Value > 0)
                            _cardinalLateralBuildingDistanceMultiplier = Math.Max(0.5, Math.Min(2.0, dto.CardinalLateralBuildingDistanceMultiplier.Value));
                        if (dto.CardinalVerticalBuildingDistanceMultiplier.HasValue && dto.CardinalVerticalBuildingDistanceMultiplier.Value > 0)
                            _cardinalVerticalBuildingDistanceMultiplier = Math.Max(0.5, Math.Min(2.0, dto.CardinalVerticalBuildingDistanceMultiplier.Value));

                        // Load per-building horizontal width scales
                        if (dto.Building1WidthScale.HasValue && dto.Building1WidthScale.Value > 0)
                            _building1WidthScale = Math.Max(0.6, Math.Min(1.8, dto.Building1WidthScale.Value));
                        if (dto.Building3WidthScale.HasValue && dto.Building3WidthScale.Value > 0)
                            _building3WidthScale = Math.Max(0.6, Math.Min(1.8, dto.Building3WidthScale.Value));
                        if (dto.Building7WidthScale.HasValue && dto.Building7WidthScale.Value > 0)
                            _building7WidthScale = Math.Max(0.6, Math.Min(1.8, dto.Building7WidthScale.Value));
                        if (dto.Building9WidthScale.HasValue && dto.Building9WidthScale.Value > 0)
                            _building9WidthScale = Math.Max(0.6, Math.Min(1.8, dto.Building9WidthScale.Value));

                        // Load explosion effect settings
                        if (dto.ExplosionRadius.HasValue && dto.ExplosionRadius.Value > 0)
                            _explosionRadius = Math.Max(0.3, Math.Min(2.0, dto.ExplosionRadius.Value));
                        if (dto.SmokeRadius.HasValue && dto.SmokeRadius.Value > 0)
                            _smokeRadius = Math.Max(0.3, Math.Min(2.0, dto.SmokeRadius.Value));
                        if (dto.ParticleIntensity.HasValue && dto.ParticleIntensity.Value > 0)
                            _particleIntensity = Math.Max(0.2, Math.Min(3.0, dto.ParticleIntensity.Value));
                        if (dto.BuildingDestructionFrameDurationSeconds.HasValue && dto.BuildingDestructionFrameDurationSeconds.Value > 0)
                            _buildingDestructionFrameDurationSeconds = Math.Max(0.03, Math.Min(0.25, dto.BuildingDestructionFrameDurationSeconds.Value));
                        
                        // Load answer reaction and transition delay settings
                        if (dto.CorrectAnswerTransitionDelayRapidFireSeconds.HasValue && dto.CorrectAnswerTransitionDelayRapidFireSeconds.Value > 0)
                            _correctAnswerTransitionDelayRapidFireSeconds = Math.Max(0.1, Math.Min(5.0, dto.CorrectAnswerTransitionDelayRapidFireSeconds.Value));
                        if (dto.CorrectAnswerTransitionDelayNormalSeconds.HasValue && dto.CorrectAnswerTransitionDelayNormalSeconds.Value > 0)
                            _correctAnswerTransitionDelayNormalSeconds = Math.Max(0.5, Math.Min(10.0, dto.CorrectAnswerTransitionDelayNormalSeconds.Value));
                        if (dto.IncorrectAnswerTransitionDelayRapidFireSeconds.HasValue && dto.IncorrectAnswerTransitionDelayRapidFireSeconds.Value > 0)
                            _incorrectAnswerTransitionDelayRapidFireSeconds = Math.Max(0.1, Math.Min(5.0, dto.IncorrectAnswerTransitionDelayRapidFireSeconds.Value));
                        if (dto.IncorrectAnswerTransitionDelayNormalSeconds.HasValue && dto.IncorrectAnswerTransitionDelayNormalSeconds.Value > 0)
                            _incorrectAnswerTransitionDelayNormalSeconds = Math.Max(0.5, Math.Min(10.0, dto.IncorrectAnswerTransitionDelayNormalSeconds.Value));
                        if (dto.ShowCorrectAnswerAdditionalDelaySeconds.HasValue && dto.ShowCorrectAnswerAdditionalDelaySeconds.Value > 0)
                            _showCorrectAnswerAdditionalDelaySeconds = Math.Max(1.0, Math.Min(15.0, dto.ShowCorrectAnswerAdditionalDelaySeconds.Value));
                        if (dto.ReactionDisplayDurationSeconds.HasValue && dto.ReactionDisplayDurationSeconds.Value > 0)
                            _reactionDisplayDurationSeconds = Math.Max(0.5, Math.Min(5.0, dto.ReactionDisplayDurationSeconds.Value));
                        
                        // Load tree settings
                        if (dto.EnableTrees.HasValue)
                            _enableTrees = dto.EnableTrees.Value;
                        // Tree values skip the positive check, so a density or variety of 0 is
                        // applied as 0.
                        if (dto.TreeDensity.HasValue)
                            _treeDensity = Math.Max(0.0, Math.Min(1.0, dto.TreeDensity.Value));
                        if (dto.TreeBaseScale.HasValue)
                            _treeBaseScale = Math.Max(0.05, Math.Min(0.5, dto.TreeBaseScale.Value));
                        if (dto.TreeScaleVariety.HasValue)
                            _treeScaleVariety = Math.Max(0.0, Math.Min(1.0, dto.TreeScaleVariety.Value));

                        // Load debug settings (only if override not enabled)
                        if (!_debugModeDefaultOverride && dto.EnableDebugMode.HasValue)
                            _enableDebugMode = dto.EnableDebugMode.Value;
                        // The debug direction and target are applied whenever present, independent
                        // of the override that keeps the debug flag itself from loading.
                        if (dto.DebugAircraftDirection.HasValue)
                            _debugAircraftDirection = dto.DebugAircraftDirection.Value;
                        if (dto.DebugRequestedTarget.HasValue)
                            _debugRequestedTarget = dto.DebugRequestedTarget.Value;
                    }
                }
            }
            catch (Exception)
            {
                // If file loading fails, keep default values
            }
        }
        
        /// <summary>
        /// Writes a full snapshot, creating the settings folder first; any exception, from creating
        /// the folder or writing the file, is swallowed and the values then live in memory only.
        /// </summary>
        private void SaveSettingsToFile()
        {
            try
            {
                var directory = Path.GetDirectoryName(_settingsFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // Every DTO member is filled from a non-nullable field, so each key appears in the
                // file even though the options drop nulls.
                var dto = new UAVSettingsDto
                {
                    DifficultyIsHard = _difficultyIsHard,
                    IsRapidFireMode = _isRapidFireMode,
                    IsDesiredAudioCalloutOn = _isDesiredAudioCalloutOn,
                    IsShowCorrectAnswerIfIncorrect = _isShowCorrectAnswerIfIncorrect,
                    TotalTestQuestions = _totalTestQuestions,
                    TrackerPointerScale = _trackerPointerScale,
                    ShowCorrectPointerScale = _showCorrectPointerScale,
                    CentralBuildingScale = _centralBuildingScale,
                    AdjacentBuildingScale = _adjacentBuildingScale,
                    OuterBuildingScale = _outerBuildingScale,
                    Building5SideHeightScale = _building5SideHeightScale,
                    BaseBuildingSize = _baseBuildingSize,
                    CameraViewUtilization = _cameraViewUtilization,
                    EnableCardinalDirectionEnhancement = _enableCardinalDirectionEnhancement,
                    CardinalCentralBuildingScaleMultiplier = _cardinalCentralBuildingScaleMultiplier,
                    CardinalLateralBuildingDistanceMultiplier = _cardinalLateralBuildingDistanceMultiplier,
                    CardinalVerticalBuildingDistanceMultiplier = _cardinalVerticalBuildingDistanceMultiplier,
                    Building1WidthScale = _building1WidthScale,
                    Building3WidthScale = _building3WidthScale,
                    Building7WidthScale = _building7WidthScale,
                    Building9WidthScale = _building9WidthScale,
                    ExplosionRadius = _explosionRadius,
                    SmokeRadius = _smokeRadius,
                    ParticleIntensity = _particleIntensity,
                    BuildingDestructionFrameDurationSeconds = _buildingDestructionFrameDurationSeconds,
                    CorrectAnswerTransitionDelayRapidFireSeconds = _correctAnswerTransitionDelayRapidFireSeconds,
                    CorrectAnswerTransitionDelayNormalSeconds = _correctAnswerTransitionDelayNormalSeconds,
                    IncorrectAnswerTransitionDelayRapidFireSeconds = _incorrectAnswerTransitionDelayRapidFireSeconds,
                    IncorrectAnswerTransitionDelayNormalSeconds = _incorrectAnswerTransitionDelayNormalSeconds,
                    ShowCorrectAnswerAdditionalDelaySeconds = _showCorrectAnswerAdditionalDelaySeconds,
                    ReactionDisplayDurationSeconds = _reactionDisplayDurationSeconds,
                    EnableTrees = _enableTrees,
                    TreeDensity = _treeDensity,
                    TreeBaseScale = _treeBaseScale,
                    TreeScaleVariety = _treeScaleVariety,
                    EnableDebugMode = _enableDebugMode,
                    DebugAircraftDirection = _debugAircraftDirection,
                    DebugRequestedTarget = _debugRequestedTarget
                };

                // WhenWritingNull omits only null members, and none are null here; WriteIndented
                // affects only the layout of the text.
                var json = System.Text.Json.JsonSerializer.Serialize(dto, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                // WriteAllText replaces the whole file on each save, so the file always holds one
                // complete snapshot.
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception)
            {
                // If file saving also fails, settings won't persist
            }
        }
        
        /// <summary>
        /// The bool setters do nothing when the value is unchanged, so assigning the same value
        /// raises no event and performs no write.
        /// </summary>
        public bool DifficultyIsHard
        {
            get => _difficultyIsHard;
            set
            {
                if (_difficultyIsHard != value)
                {
                    _difficultyIsHard = value;
                    // The event fires before the save, so a handler sees the new value even if
                    // both stores then fail silently.
                    OnPropertyChanged(nameof(DifficultyIsHard));
                    SaveSettings();
                }
            }
        }
        
        public bool IsRapidFireMode
        {
            get => _isRapidFireMode;
            set
            {
                if (_isRapidFireMode != value)
                {
                    _isRapidFireMode = value;
                    OnPropertyChanged(nameof(IsRapidFireMode));
                    SaveSettings();
                }
            }
        }
        
        public bool IsDesiredAudioCalloutOn
        {
            get => _isDesiredAudioCalloutOn;
            set
            {
                if (_isDesiredAudioCalloutOn != value)
                {
                    _isDesiredAudioCalloutOn = value;
                    OnPropertyChanged(nameof(IsDesiredAudioCalloutOn));
                    SaveSettings();
                }
            }
        }
        
        public bool IsShowCorrectAnswerIfIncorrect
        {
            get => _isShowCorrectAnswerIfIncorrect;
            set
            {
                if (_isShowCorrectAnswerIfIncorrect != value)
                {
                    _isShowCorrectAnswerIfIncorrect = value;
                    OnPropertyChanged(nameof(IsShowCorrectAnswerIfIncorrect));
                    SaveSettings();
                }
            }
        }
        
        public int TotalTestQuestions
        {
            get => _totalTestQuestions;
            set
            {
                // Clamp between 1 and 48
                var clampedValue = Math.Max(1, Math.Min(48, value));
                // The comparison uses the clamped value, so setting 60 while already at 48 does
                // nothing, and setting 0 stores 1.
                if (_totalTestQuestions != clampedValue)
                {
                    _totalTestQuestions = clampedValue;
                    OnPropertyChanged(nameof(TotalTestQuestions));
                    SaveSettings();
                }
            }
        }
        
        /// <summary>
        /// Double setters clamp first, then treat differences of 0.0001 or less as no change: at
        /// 0.18, setting 0.18005 is ignored while 0.1802 is stored, announced and saved.
        /// </summary>
        public double TrackerPointerScale
        {
            get => _trackerPointerScale;
            set
            {
                var newScale = Math.Max(0.05, Math.Min(2.0, value));
                if (Math.Abs(_trackerPointerScale - newScale) > 0.0001)
                {
                    _trackerPointerScale = newScale;
                    OnPropertyChanged(nameof(TrackerPointerScale));
                    SaveSettings();
                }
            }
        }
        
        /// <summary>
        /// Same 0.05 to 2.0 range and tolerance as TrackerPointerScale, so a value of 3.0 stores
        /// 2.0.
        /// </summary>
        public double ShowCorrectPointerScale
        {
            get => _showCorrectPointerScale;
            set
            {
                var newScale = Math.Max(0.05, Math.Min(2.0, value));
                if (Math.Abs(_showCorrectPointerScale - newScale) > 0.0001)
                {
                    _showCorrectPointerScale = newScale;
                    OnPropertyChanged(nameof(ShowCorrectPointerScale));
                    SaveSettings();
                }
            }
        }
        
        /// <summary>
        /// Setting 2.5 stores 2.0, and setting 0.5 stores 1.0.
        /// </summary>
        public double CentralBuildingScale
        {
            get => _centralBuildingScale;
            set
            {
                var newValue = Math.Max(1.0, Math.Min(2.0, value));
                if (Math.Abs(_centralBuildingScale - newValue) > 0.0001)
                {
                    _centralBuildingScale = newValue;
                    OnPropertyChanged(nameof(CentralBuildingScale));
                    SaveSettings();
                }
            }
        }
        
        public double AdjacentBuildingScale
        {
            get => _adjacentBuildingScale;
            set
            {
                var newValue = Math.Max(0.8, Math.Min(1.8, value));
                if (Math.Abs(_adjacentBuildingScale - newValue) > 0.0001)
                {
                    _adjacentBuildingScale = newValue;
                    OnPropertyChanged(nameof(AdjacentBuildingScale));
                    SaveSettings();
                }
            }
        }
        
        public double OuterBuildingScale
        {
            get => _outerBuildingScale;
            set
            {
                var newValue = Math.Max(0.6, Math.Min(1.5, value));
                if (Math.Abs(_outerBuildingScale - newValue) > 0.0001)
                {
                    _outerBuildingScale = newValue;
                    OnPropertyChanged(nameof(OuterBuildingScale));
                    SaveSettings();
                }
            }
        }

        public double Building5SideHeightScale
        {
            get => _building5SideHeightScale;
            set
            {
                var newValue = Math.Max(1.0, Math.Min(2.5, value));
                if (Math.Abs(_building5SideHeightScale - newValue) > 0.0001)
                {
                    _building5SideHeightScale = newValue;
                    OnPropertyChanged(nameof(Building5SideHeightScale));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Integer equality suffices since the value is whole; setting 200 stores 150 and 10 stores
        /// 50.
        /// </summary>
        public int BaseBuildingSize
        {
            get => _baseBuildingSize;
            set
            {
                var newValue = Math.Max(50, Math.Min(150, value));
                if (_baseBuildingSize != newValue)
                {
                    _baseBuildingSize = newValue;
                    OnPropertyChanged(nameof(BaseBuildingSize));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Setting 1.5 stores 1.0 and setting 0.4 stores 0.6; the same bounds are applied by the
        /// file load.
        /// </summary>
        public double CameraViewUtilization
        {
            get => _cameraViewUtilization;
            set
            {
                var newValue = Math.Max(0.6, Math.Min(1.0, value));
                if (Math.Abs(_cameraViewUtilization - newValue) > 0.0001)
                {
                    _cameraViewUtilization = newValue;
                    OnPropertyChanged(nameof(CameraViewUtilization));
                    SaveSettings();
                }
            }
        }

        public bool EnableCardinalDirectionEnhancement
        {
            get => _enableCardinalDirectionEnhancement;
            set
            {
                if (_enableCardinalDirectionEnhancement != value)
                {
                    _enableCardinalDirectionEnhancement = value;
                    OnPropertyChanged(nameof(EnableCardinalDirectionEnhancement));
                    SaveSettings();
                }
            }
        }

        public double CardinalCentralBuildingScaleMultiplier
        {
            get => _cardinalCentralBuildingScaleMultiplier;
            set
            {
                var newValue = Math.Max(1.0, Math.Min(2.0, value));
                if (Math.Abs(_cardinalCentralBuildingScaleMultiplier - newValue) > 0.0001)
                {
                    _cardinalCentralBuildingScaleMultiplier = newValue;
                    OnPropertyChanged(nameof(CardinalCentralBuildingScaleMultiplier));
                    SaveSettings();
                }
            }
        }

        public double CardinalLateralBuildingDistanceMultiplier
        {
            get => _cardinalLateralBuildingDistanceMultiplier;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(2.0, value));
                if (Math.Abs(_cardinalLateralBuildingDistanceMultiplier - newValue) > 0.0001)
                {
                    _cardinalLateralBuildingDistanceMultiplier = newValue;
                    OnPropertyChanged(nameof(CardinalLateralBuildingDistanceMultiplier));
                    SaveSettings();
                }
            }
        }

        public double CardinalVerticalBuildingDistanceMultiplier
        {
            get => _cardinalVerticalBuildingDistanceMultiplier;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(2.0, value));
                if (Math.Abs(_cardinalVerticalBuildingDistanceMultiplier - newValue) > 0.0001)
                {
                    _cardinalVerticalBuildingDistanceMultiplier = newValue;
                    OnPropertyChanged(nameof(CardinalVerticalBuildingDistanceMultiplier));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// The four width setters share the 0.6 to 1.8 range used by the file load, so 2.0 stores
        /// 1.8.
        /// </summary>
        public double Building1WidthScale
        {
            get => _building1WidthScale;
            set
            {
                var newValue = Math.Max(0.6, Math.Min(1.8, value));
                if (Math.Abs(_building1WidthScale - newValue) > 0.0001)
                {
                    _building1WidthScale = newValue;
                    OnPropertyChanged(nameof(Building1WidthScale));
                    SaveSettings();
                }
            }
        }

        public double Building3WidthScale
        {
            get => _building3WidthScale;
            set
            {
                var newValue = Math.Max(0.6, Math.Min(1.8, value));
                if (Math.Abs(_building3WidthScale - newValue) > 0.0001)
                {
                    _building3WidthScale = newValue;
                    OnPropertyChanged(nameof(Building3WidthScale));
                    SaveSettings();
                }
            }
        }

        public double Building7WidthScale
        {
            get => _building7WidthScale;
            set
            {
                var newValue = Math.Max(0.6, Math.Min(1.8, value));
                if (Math.Abs(_building7WidthScale - newValue) > 0.0001)
                {
                    _building7WidthScale = newValue;
                    OnPropertyChanged(nameof(Building7WidthScale));
                    SaveSettings();
                }
            }
        }

        public double Building9WidthScale
        {
            get => _building9WidthScale;
            set
            {
                var newValue = Math.Max(0.6, Math.Min(1.8, value));
                if (Math.Abs(_building9WidthScale - newValue) > 0.0001)
                {
                    _building9WidthScale = newValue;
                    OnPropertyChanged(nameof(Building9WidthScale));
                    SaveSettings();
                }
            }
        }

        public double ExplosionRadius
        {
            get => _explosionRadius;
            set
            {
                var newValue = Math.Max(0.3, Math.Min(2.0, value));
                if (Math.Abs(_explosionRadius - newValue) > 0.0001)
                {
                    _explosionRadius = newValue;
                    OnPropertyChanged(nameof(ExplosionRadius));
                    SaveSettings();
                }
            }
        }

        public double SmokeRadius
        {
            get => _smokeRadius;
            set
            {
                var newValue = Math.Max(0.3, Math.Min(2.0, value));
                if (Math.Abs(_smokeRadius - newValue) > 0.0001)
                {
                    _smokeRadius = newValue;
                    OnPropertyChanged(nameof(SmokeRadius));
                    SaveSettings();
                }
            }
        }

        public double ParticleIntensity
        {
            get => _particleIntensity;
            set
            {
                var newValue = Math.Max(0.2, Math.Min(3.0, value));
                if (Math.Abs(_particleIntensity - newValue) > 0.0001)
                {
                    _particleIntensity = newValue;
                    OnPropertyChanged(nameof(ParticleIntensity));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Setting 0.02 stores 0.03, the same floor both loads apply.
        /// </summary>
        public double BuildingDestructionFrameDurationSeconds
        {
            get => _buildingDestructionFrameDurationSeconds;
            set
            {
                var newValue = Math.Max(0.03, Math.Min(0.25, value));
                if (Math.Abs(_buildingDestructionFrameDurationSeconds - newValue) > 0.0001)
                {
                    _buildingDestructionFrameDurationSeconds = newValue;
                    OnPropertyChanged(nameof(BuildingDestructionFrameDurationSeconds));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// The rapid-fire delays share the 0.1 to 5.0 range, tighter than the 0.5 to 10.0 used for
        /// normal mode below.
        /// </summary>
        public double CorrectAnswerTransitionDelayRapidFireSeconds
        {
            get => _correctAnswerTransitionDelayRapidFireSeconds;
            set
            {
                var newValue = Math.Max(0.1, Math.Min(5.0, value));
                if (Math.Abs(_correctAnswerTransitionDelayRapidFireSeconds - newValue) > 0.0001)
                {
                    _correctAnswerTransitionDelayRapidFireSeconds = newValue;
                    OnPropertyChanged(nameof(CorrectAnswerTransitionDelayRapidFireSeconds));
                    SaveSettings();
                }
            }
        }

        public double CorrectAnswerTransitionDelayNormalSeconds
        {
            get => _correctAnswerTransitionDelayNormalSeconds;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(10.0, value));
                if (Math.Abs(_correctAnswerTransitionDelayNormalSeconds - newValue) > 0.0001)
                {
                    _correctAnswerTransitionDelayNormalSeconds = newValue;
                    OnPropertyChanged(nameof(CorrectAnswerTransitionDelayNormalSeconds));
                    SaveSettings();
                }
            }
        }

        public double IncorrectAnswerTransitionDelayRapidFireSeconds
        {
            get => _incorrectAnswerTransitionDelayRapidFireSeconds;
            set
            {
                var newValue = Math.Max(0.1, Math.Min(5.0, value));
                if (Math.Abs(_incorrectAnswerTransitionDelayRapidFireSeconds - newValue) > 0.0001)
                {
                    _incorrectAnswerTransitionDelayRapidFireSeconds = newValue;
                    OnPropertyChanged(nameof(IncorrectAnswerTransitionDelayRapidFireSeconds));
                    SaveSettings();
                }
            }
        }

        public double IncorrectAnswerTransitionDelayNormalSeconds
        {
            get => _incorrectAnswerTransitionDelayNormalSeconds;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(10.0, value));
                if (Math.Abs(_incorrectAnswerTransitionDelayNormalSeconds - newValue) > 0.0001)
                {
                    _incorrectAnswerTransitionDelayNormalSeconds = newValue;
                    OnPropertyChanged(nameof(IncorrectAnswerTransitionDelayNormalSeconds));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Setting 20 stores 15.0, the widest delay range in the class.
        /// </summary>
        public double ShowCorrectAnswerAdditionalDelaySeconds
        {
            get => _showCorrectAnswerAdditionalDelaySeconds;
            set
            {
                var newValue = Math.Max(1.0, Math.Min(15.0, value));
                if (Math.Abs(_showCorrectAnswerAdditionalDelaySeconds - newValue) > 0.0001)
                {
                    _showCorrectAnswerAdditionalDelaySeconds = newValue;
                    OnPropertyChanged(nameof(ShowCorrectAnswerAdditionalDelaySeconds));
                    SaveSettings();
                }
            }
        }

        public double ReactionDisplayDurationSeconds
        {
            get => _reactionDisplayDurationSeconds;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(5.0, value));
                if (Math.Abs(_reactionDisplayDurationSeconds - newValue) > 0.0001)
                {
                    _reactionDisplayDurationSeconds = newValue;
                    OnPropertyChanged(nameof(ReactionDisplayDurationSeconds));
                    SaveSettings();
                }
            }
        }

        public bool EnableTrees
        {
            get => _enableTrees;
            set
            {
                if (_enableTrees != value)
                {
                    _enableTrees = value;
                    OnPropertyChanged(nameof(EnableTrees));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// A value of 0 is allowed here, matching the file load, which applies tree values without
        /// a positive check.
        /// </summary>
        public double TreeDensity
        {
            get => _treeDensity;
            set
            {
                var newValue = Math.Max(0.0, Math.Min(1.0, value));
                if (Math.Abs(_treeDensity - newValue) > 0.0001)
                {
                    _treeDensity = newValue;
                    OnPropertyChanged(nameof(TreeDensity));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Setting 0.01 stores 0.05 and setting 1.0 stores 0.5.
        /// </summary>
        public double TreeBaseScale
        {
            get => _treeBaseScale;
            set
            {
                var newValue = Math.Max(0.05, Math.Min(0.5, value));
                if (Math.Abs(_treeBaseScale - newValue) > 0.0001)
                {
                    _treeBaseScale = newValue;
                    OnPropertyChanged(nameof(TreeBaseScale));
                    SaveSettings();
                }
            }
        }

        public double TreeScaleVariety
        {
            get => _treeScaleVariety;
            set
            {
                var newValue = Math.Max(0.0, Math.Min(1.0, value));
                if (Math.Abs(_treeScaleVariety - newValue) > 0.0001)
                {
                    _treeScaleVariety = newValue;
                    OnPropertyChanged(nameof(TreeScaleVariety));
                    SaveSettings();
                }
            }
        }
        
        /// <summary>
        /// Setting 0.6 stores 0.5, and setting 0.1 stores 0.2.
        /// </summary>
        public double DiamondRadius
        {
            get => _diamondRadius;
            set
            {
                var newValue = Math.Max(0.2, Math.Min(0.5, value));
                if (Math.Abs(_diamondRadius - newValue) > 0.0001)
                {
                    _diamondRadius = newValue;
                    OnPropertyChanged(nameof(DiamondRadius));
                    SaveSettings();
                }
            }
        }
        
        public double DiamondCentralScale
        {
            get => _diamondCentralScale;
            set
            {
                var newValue = Math.Max(1.0, Math.Min(2.5, value));
                if (Math.Abs(_diamondCentralScale - newValue) > 0.0001)
                {
                    _diamondCentralScale = newValue;
                    OnPropertyChanged(nameof(DiamondCentralScale));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Both rotation offsets clamp to -45 to 45 degrees, so setting -60 stores -45.
        /// </summary>
        public double Diamond30RotationOffset
        {
            get => _diamond30RotationOffset;
            set
            {
                var newValue = Math.Max(-45.0, Math.Min(45.0, value));
                if (Math.Abs(_diamond30RotationOffset - newValue) > 0.0001)
                {
                    _diamond30RotationOffset = newValue;
                    OnPropertyChanged(nameof(Diamond30RotationOffset));
                    SaveSettings();
                }
            }
        }
        
        public double Diamond60RotationOffset
        {
            get => _diamond60RotationOffset;
            set
            {
                var newValue = Math.Max(-45.0, Math.Min(45.0, value));
                if (Math.Abs(_diamond60RotationOffset - newValue) > 0.0001)
                {
                    _diamond60RotationOffset = newValue;
                    OnPropertyChanged(nameof(Diamond60RotationOffset));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// The base, 30 and 60 building scales all share the 0.5 to 1.5 range, so 2.0 stores 1.5.
        /// </summary>
        public double DiamondBuildingBaseScale
        {
            get => _diamondBuildingBaseScale;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(1.5, value));
                if (Math.Abs(_diamondBuildingBaseScale - newValue) > 0.0001)
                {
                    _diamondBuildingBaseScale = newValue;
                    OnPropertyChanged(nameof(DiamondBuildingBaseScale));
                    SaveSettings();
                }
            }
        }

        public double Diamond30BuildingScale
        {
            get => _diamond30BuildingScale;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(1.5, value));
                if (Math.Abs(_diamond30BuildingScale - newValue) > 0.0001)
                {
                    _diamond30BuildingScale = newValue;
                    OnPropertyChanged(nameof(Diamond30BuildingScale));
                    SaveSettings();
                }
            }
        }

        public double Diamond60BuildingScale
        {
            get => _diamond60BuildingScale;
            set
            {
                var newValue = Math.Max(0.5, Math.Min(1.5, value));
                if (Math.Abs(_diamond60BuildingScale - newValue) > 0.0001)
                {
                    _diamond60BuildingScale = newValue;
                    OnPropertyChanged(nameof(Diamond60BuildingScale));
                    SaveSettings();
                }
            }
        }

        // Alias for TotalTestQuestions
        public int TotalUAVTestQuestions
        {
            // Going through TotalTestQuestions applies its clamp, event and save; the event is
            // raised under the name TotalTestQuestions only, never under this alias.
            get => TotalTestQuestions;
            set => TotalTestQuestions = value;
        }
        
        /// <summary>
        /// True while the full-mode values are applied. Setters then change values in memory
        /// without saving them.
        /// </summary>
        public bool SuppressSave { get; set; }

        /// <summary>
        /// Puts back the saved practice values, starting from the defaults so a key that was never
        /// saved does not keep a full-mode value.
        /// </summary>
        public void ReloadPracticeSettings()
        {
            // These values mirror the field initializers and must stay equal to them. Only these
            // five are reset; every other option comes back from storage or keeps its current
            // value.
            _difficultyIsHard = false;
            _isRapidFireMode = true;
            _isDesiredAudioCalloutOn = true;
            _isShowCorrectAnswerIfIncorrect = true;
            _totalTestQuestions = 20;
            // LoadSettings takes the same LocalSettings-or-file route as at startup and writes
            // fields directly, so no setter runs and nothing is saved here, whatever SuppressSave
            // holds.
            LoadSettings();
            // The events are raised by hand because fields were written directly; only these five
            // names are announced, and SuppressSave is left as it is.
            OnPropertyChanged(nameof(DifficultyIsHard));
            OnPropertyChanged(nameof(IsRapidFireMode));
            OnPropertyChanged(nameof(IsDesiredAudioCalloutOn));
            OnPropertyChanged(nameof(IsShowCorrectAnswerIfIncorrect));
            OnPropertyChanged(nameof(TotalTestQuestions));
        }

        /// <summary>
        /// Applies the locked full-mode values (48 targets, hard, rapid fire, callouts, no
        /// show-correct) without saving them over the practice values.
        /// </summary>
        public void ApplyFullModeValues()
        {
            // Setting the flag first matters: the setters below call SaveSettings, which returns
            // at once while it is true. In this class only this method sets it, and it is not
            // cleared here, so saving resumes only once a caller sets it false.
            SuppressSave = true;
            // Each setter raises PropertyChanged only when its value actually changes, and 48
            // passes the 1 to 48 clamp unchanged.
            DifficultyIsHard = true;
            IsRapidFireMode = true;
            IsDesiredAudioCalloutOn = true;
            IsShowCorrectAnswerIfIncorrect = false;
            TotalTestQuestions = 48;
        }

        // Debug mode settings
        private bool _enableDebugMode = false;
        /// <summary>
        /// These initializers run before the constructor body despite their position, so
        /// LoadSettings sees them; _debugRequestedTarget starts at its enum's zero value.
        /// </summary>
        private AircraftDirection _debugAircraftDirection = AircraftDirection.WWN;
        private RequestedTarget _debugRequestedTarget;
        
        /// <summary>
        /// The flag is saved, but while _debugModeDefaultOverride is true neither load reads it
        /// back, so it is false after each start.
        /// </summary>
        public bool EnableDebugMode
        {
            get => _enableDebugMode;
            set
            {
                if (_enableDebugMode != value)
                {
                    _enableDebugMode = value;
                    OnPropertyChanged(nameof(EnableDebugMode));
                    SaveSettings();
                }
            }
        }
        
        /// <summary>
        /// Stored as an int in LocalSettings and as a number in the JSON file.
        /// </summary>
        public AircraftDirection DebugAircraftDirection
        {
            get => _debugAircraftDirection;
            set
            {
                if (_debugAircraftDirection != value)
                {
                    _debugAircraftDirection = value;
                    OnPropertyChanged(nameof(DebugAircraftDirection));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Compared with != on the enum, so assigning the same member raises nothing and saves
        /// nothing.
        /// </summary>
        public RequestedTarget DebugRequestedTarget
        {
            get => _debugRequestedTarget;
            set
            {
                if (_debugRequestedTarget != value)
                {
                    _debugRequestedTarget = value;
                    OnPropertyChanged(nameof(DebugRequestedTarget));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Raised by each property setter that changes a value and by ReloadPracticeSettings; the
        /// load run by the constructor raises nothing.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed; every call here passes
        /// nameof explicitly, which ReloadPracticeSettings needs, since its own name would
        /// otherwise be used.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
