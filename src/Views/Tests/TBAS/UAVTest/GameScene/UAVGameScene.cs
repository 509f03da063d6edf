using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.GameScene;

/// <summary>
/// Main game scene for the UAV simulator
/// </summary>
public class UAVGameScene : IDisposable
{
    private GraphicsDevice graphicsDevice;
    private SpriteBatch spriteBatch;
    private GameTime? gameTime;

    // Scene dimensions - FIXED: Always use reference 1600x1000
    private const int SceneWidth = 1600;
    private const int SceneHeight = 1000;
    private Rectangle sceneBounds;

    // Game textures
    private Texture2D? backgroundTexture;
    private Texture2D? trackerViewBackground;
    private Texture2D? northIndicatorTexture;
    private Texture2D? pointerTexture;
    private Dictionary<int, Texture2D>? pointerTextures;
    private Texture2D? hellfireTexture;
    private Dictionary<int, Texture2D>? buildingTextures;
    private Dictionary<string, Texture2D>? diamondBuildingTextures; // New: for diamond pattern asset files
    private Dictionary<string, Texture2D> treeTextures;
    private Dictionary<string, Texture2D> uiTextures;
    private Texture2D? buildingDestroyedTexture;
    private Texture2D? targetLockTexture;
    
    // Animation objects
    private HellfireMissile hellfireMissile;

    // Fonts
    private SpriteFont? mainFont;
    private SpriteFont? labelFont;

    // Managers
    private SoundManager soundManager;
    private AnimationSystem animationSystem;
    private ParticleSystem particleSystem;

    // Game state
    private bool isGameActive;
    private bool isPaused;
    private bool isQuitDialogShown;
    private int targetCounter;
    private int totalQuestions;
    private GameTime? startTime;
    private TimeSpan reactionStartTime;
    private TimeSpan pauseStartedAt;
    private bool isReactionTimerPending;
    private bool isCalloutPending;
    private static readonly TimeSpan BackKeyDebounceInterval = TimeSpan.FromMilliseconds(120);
    private DateTime lastBackKeyHandledAtUtc = DateTime.MinValue;
    private DateTime suppressBackRequestsUntilUtc = DateTime.MinValue;
    
    // Target and building data
    private AircraftDirection aircraftDirection;
    private RequestedTarget requestedTarget;
    private Offset currentOffset;
    private float pointerRotation;
    private Vector2 pointerPosition;
    private List<TargetBuilding> targetBuildings;
    private List<Vector2> buildingPositions;
    private TargetBuilding? centerBuilding;
    private int correctTargetIndex;
    private List<TreeSprite> trees;
    private Random random;
    // Target label rendering
    private string targetLabelText = "";
    private Rectangle targetLabelBounds;
    private Rectangle trackerViewBounds;
    private Rectangle cameraViewBounds;
    private const int CameraViewTopMargin = 0;
    
    // UI elements
    private Rectangle quitDialogBounds;
    private Rectangle quitDialogAcceptButtonBounds;
    private Rectangle quitDialogCancelButtonBounds;
    private Texture2D? quitDialogTitleTexture;
    private Texture2D? quitDialogMessageTexture;
    private Texture2D? quitDialogAcceptTextTexture;
    private Texture2D? quitDialogCancelTextTexture;
    private Texture2D? targetLabelTextTexture;
    private Rectangle targetLabelInnerRect;
    private const int TargetLabelPaddingX = 10;
    private const int TargetLabelPaddingY = 4;
    private const int TargetLabelBorderThickness = 5;
    private const int TargetLabelTopMargin = 0;
    
    // Reaction tracking
    private bool showingReaction;
    private bool wasCorrect;
    private string reactionText = "";
    private TimeSpan reactionDisplayTime;
    
    // Feedback box persistence (stays visible even after test ends)
    private FeedbackBox correctFeedbackBox;
    private FeedbackBox incorrectFeedbackBox;
    private FeedbackBox showCorrectAnswerBox;
    private const float FeedbackFadeInDuration = 0.5f; // seconds
    private const float FeedbackDisplayDuration = 1.0f; // seconds
    private const float FeedbackFadeOutDuration = 0.5f; // seconds
    
    // Data collection
    private List<TargetData> targetDataCollection;
    private Guid testSessionId;
    
    // Input tracking
    private MouseState previousMouseState;
    private KeyboardState previousKeyboardState;
    private bool pendingImpactSound;
    private TimeSpan impactScheduledAt;

    // Animation state
    private bool isAnimatingMissile;
    private bool isAnimatingDestruction;
    private TimeSpan animationStartTime;
    private int animatingBuildingIndex;
    private Vector2 missileStartPosition;
    private Vector2 missileTargetPosition;
    
    // Display mode for buildings
    private bool displayBuildingsInCameraView;
    
    // Tracker pointer positioning
    private const int TrackerPointerMarginX = 140;
    private const int TrackerPointerMarginYTop = 170;
    private const int TrackerPointerMarginYBottom = 140;
    
    // Reserved UI area - back button (30,10 to 130,70) + buffer
    private const int BackButtonSafeZoneHeight = 160;
    
    /// <summary>
    /// Gets the current target label text for display
    /// </summary>
    public string CurrentTargetLabel => targetLabelText;

    // Click handled internally via HandleTargetClick

    /// <summary>
    /// Gets the reaction display duration from UAVSettings
    /// </summary>
    private double ReactionDisplayDuration => UAVSettings.Instance.ReactionDisplayDurationSeconds;
    
    /// <summary>
    /// Callback to navigate back to main menu
    /// </summary>
    public Action? OnNavigateBack { get; set; }
    
    /// <summary>
    /// Callback when test is complete
    /// </summary>
    public Action<List<TargetData>>? OnTestComplete { get; set; }
    
    /// <summary>
    /// Callback to update target label in UI
    /// </summary>
    public Action<string>? OnUpdateTargetLabel { get; set; }

    /// <summary>
    /// Initializes a new instance of the UAVGameScene class
    /// </summary>
    /// <param name="device">XNA GraphicsDevice</param>
    /// <param name="batch">SpriteBatch for rendering</param>
    public UAVGameScene(GraphicsDevice device, SpriteBatch batch)
    {
        graphicsDevice = device;
        spriteBatch = batch;
        random = new Random();
        targetDataCollection = new List<TargetData>();
        targetBuildings = new List<TargetBuilding>();
        buildingPositions = new List<Vector2>();
        trees = new List<TreeSprite>();
        // Inside a Full TBAS run the session id is the leg's reserved attempt id, as in the MTS and RCS legs.
        testSessionId = AFOQTTBASPrep.Services.FullTbasRunContext.AttemptOr(AFOQTTBASPrep.Services.FullTbasLeg.Uav, Guid.NewGuid());
        
        // Initialize feedback boxes
        correctFeedbackBox = new FeedbackBox();
        incorrectFeedbackBox = new FeedbackBox();
        showCorrectAnswerBox = new FeedbackBox();
        
        // Initialize scene bounds - FIXED to 1600x1000
        sceneBounds = new Rectangle(0, 0, SceneWidth, SceneHeight);
        
        // Load settings
        var settings = UAVSettings.Instance;
        totalQuestions = settings.TotalTestQuestions;
        
        // Initialize resources
        LoadContent();
        
        // Initialize scene
        InitializeScene();
    }
    
    /// <summary>
    /// Loads game content and initializes managers
    /// </summary>
    private void LoadContent()
    {
        // Initialize asset loader
        AssetLoader.Initialize(graphicsDevice);
        
        // Load game textures
        LoadGameTextures();
        
        // Initialize managers
        soundManager = SoundManager.Instance;
        particleSystem = new ParticleSystem(graphicsDevice, spriteBatch);
        animationSystem = new AnimationSystem(graphicsDevice, particleSystem);
        
        // Load remaining textures
        buildingDestroyedTexture = AssetLoader.LoadTexture("PBM/UAV/building_destroyed");
        targetLockTexture = AssetLoader.LoadTexture("PBM/UAV/target_lock");
        
        // Initialize hellfire missile
        hellfireMissile = new HellfireMissile(graphicsDevice);
    }
    
    /// <summary>
    /// Loads all game textures
    /// </summary>
    private void LoadGameTextures()
    {
        // Create default textures
        backgroundTexture = AssetLoader.CreateSolidColorTexture(new Color(26, 26, 26), 1, 1);
        
        // Load tracker view background
        trackerViewBackground = AssetLoader.LoadTexture("TBAS/UAV/Environment/TrackerViewBackground.png");
        
        northIndicatorTexture = AssetLoader.LoadTexture("TBAS/UAV/Environment/NorthIndicator.png");
        
        // Load pointer textures
        pointerTexture = AssetLoader.LoadTexture("TBAS/UAV/Pointers/Image.png");
        pointerTextures = AssetLoader.LoadPointerTextures();
        
        // Load Hellfire missile texture
        hellfireTexture = AssetLoader.LoadTexture("TBAS/UAV/Weapons/Hellfire Missile.png");
        
        // Load building textures
        buildingTextures = AssetLoader.LoadBuildingTextures();
        
        // Load diamond-specific building textures
        diamondBuildingTextures = new Dictionary<string, Texture2D>();
        string[] diamondBuildingFiles = new string[]
        {
            "building_top_right_30", "building_top_right_60",
            "building_bottom_right_30", "building_bottom_right_60",
            "building_bottom_left_30", "building_bottom_left_60",
            "building_top_left_30", "building_top_left_60",
            "building5_30"  // Center building for diamond pattern
        };
        
        // Missing diamond files are left out of the dictionary. The layout code then falls back to
        // the numbered building textures and rotates them itself.
        foreach (string fileName in diamondBuildingFiles)
        {
            Texture2D texture = AssetLoader.LoadTexture($"TBAS/UAV/Buildings/{fileName}.png");
            if (texture != null)
            {
                diamondBuildingTextures[fileName] = texture;
            }
        }
        
        // If fewer than 9 building textures loaded, grey 128x128 placeholders fill every missing
        // key from 1 to 25. This keeps index lookups in the grid from throwing.
        if (buildingTextures.Count < 9)
        {
            // Load placeholder colored rectangles
            for (int i = 1; i <= 25; i++)
            {
                if (!buildingTextures.ContainsKey(i))
                {
                    buildingTextures[i] = AssetLoader.CreateSolidColorTexture(new Color(100, 100, 100), 128, 128);
                }
            }
        }
        
        // Load tree textures
        treeTextures = new Dictionary<string, Texture2D>();
        Texture2D? tree1 = AssetLoader.LoadTexture("TBAS/UAV/Environment/TreeModel_1.png");
        Texture2D? tree2 = AssetLoader.LoadTexture("TBAS/UAV/Environment/TreeModel2_1.png");
        
        if (tree1 != null)
        {
            treeTextures["Tree1"] = tree1;
        }
        else
        {
            treeTextures["Tree1"] = AssetLoader.CreateSolidColorTexture(new Color(34, 139, 34), 64, 96);
        }
        
        if (tree2 != null)
        {
            treeTextures["Tree2"] = tree2;
        }
        else
        {
            treeTextures["Tree2"] = AssetLoader.CreateSolidColorTexture(new Color(0, 100, 0), 64, 96);
        }
        
        // Load UI textures
        uiTextures = new Dictionary<string, Texture2D>
        {
            ["Button"] = AssetLoader.CreateSolidColorTexture(new Color(50, 50, 50, 200), 200, 60)
        };
        
        // Create pixel texture for UI elements
        uiTextures["Pixel"] = AssetLoader.CreateSolidColorTexture(Color.White, 1, 1);
        
        // Ensure all textures are not null
        if (backgroundTexture == null)
            backgroundTexture = AssetLoader.CreateSolidColorTexture(Color.DarkGreen, 1, 1);
            
        if (trackerViewBackground == null)
            trackerViewBackground = AssetLoader.CreateSolidColorTexture(new Color(40, 40, 40), 1, 1);
        
        if (northIndicatorTexture == null)
            northIndicatorTexture = AssetLoader.CreateSolidColorTexture(Color.Red, 50, 90);
            
        if (pointerTexture == null)
            pointerTexture = AssetLoader.CreateSolidColorTexture(Color.Yellow, 20, 30);
            
        if (hellfireTexture == null)
            hellfireTexture = AssetLoader.CreateSolidColorTexture(Color.Orange, 10, 40);
    }
    
    /// <summary>
    /// Initializes the scene with default values
    /// </summary>
    private void InitializeScene()
    {
        isGameActive = true;
        isPaused = false;
        isQuitDialogShown = false;
        targetCounter = 0;
        // Layout bounds - FIXED for 1600x1000
        InitializeQuitDialog();

        // Tracker view now uses full height
        int trackerWidth = 560;
        trackerViewBounds = new Rectangle(0, 0, trackerWidth, SceneHeight);
        
        // Camera view fills the right without top gap
        int cameraX = trackerWidth;
        // The camera view takes the remaining width: 1600 - 560 = 1040 px.
        int cameraWidth = SceneWidth - cameraX;
        cameraViewBounds = new Rectangle(cameraX, 0, cameraWidth, SceneHeight);
        GenerateNewQuestion();
    }
    
    /// <summary>
    /// Initializes quit dialog with fixed dimensions
    /// </summary>
    private void InitializeQuitDialog()
    {
        // The dialog is centered on the fixed 1600x1000 scene: 460 + 680 / 2 = 800 and 330 + 340 /
        // 2 = 500. The two 220 px buttons sit 80 px in from each side edge and 100 px up from the
        // bottom.
        quitDialogBounds = new Rectangle(460, 330, 680, 340);
        quitDialogAcceptButtonBounds = new Rectangle(quitDialogBounds.X + 80, quitDialogBounds.Bottom - 100, 220, 56);
        quitDialogCancelButtonBounds = new Rectangle(quitDialogBounds.Right - 300, quitDialogBounds.Bottom - 100, 220, 56);

        // Existing text textures are released first, so calling this again does not keep the old
        // GPU textures alive.
        quitDialogTitleTexture?.Dispose();
        quitDialogMessageTexture?.Dispose();
        quitDialogAcceptTextTexture?.Dispose();
        quitDialogCancelTextTexture?.Dispose();

        quitDialogTitleTexture = CreateTextTexture("EXIT UAV SIMULATOR?", "Trebuchet MS", 48f, SKFontStyle.Bold, new SKColor(0x4B, 0xF1, 0x00, 0xFF));
        quitDialogMessageTexture = CreateTextTexture("Your current run will end.", "Arial", 30f, SKFontStyle.Bold, new SKColor(0xFF, 0xFF, 0xFF, 0xFF));
        quitDialogAcceptTextTexture = CreateTextTexture("ACCEPT", "Arial", 30f, SKFontStyle.Bold, new SKColor(0xFF, 0xFF, 0xFF, 0xFF));
        quitDialogCancelTextTexture = CreateTextTexture("CANCEL", "Arial", 30f, SKFontStyle.Bold, new SKColor(0xFF, 0xFF, 0xFF, 0xFF));
    }
    
    /// <summary>
    /// Generates a new target question
    /// </summary>
    private void GenerateNewQuestion()
    {
        var settings = UAVSettings.Instance;
        
        // Clear previous animations
        animationSystem?.Clear();
        particleSystem?.Clear();
        isAnimatingMissile = false;
        isAnimatingDestruction = false;
        
        // Generate random direction and target based on settings
        aircraftDirection = UAVGameHelper.GetRandomDirection(settings.DifficultyIsHard);
        requestedTarget = UAVGameHelper.GetRandomTarget();
        
        // Determine offset
        currentOffset = DetermineOffset(aircraftDirection);
        
        // Calculate pointer rotation
        pointerRotation = CalculatePointerRotation(aircraftDirection);
        
        // Randomize pointer position
        RandomizePointerPosition();
        
        // Select appropriate pointer texture - if feedback mode is on, show correct direction
        if (UAVSettings.Instance.IsShowCorrectAnswerIfIncorrect)
        {
            // Apply correct direction to pointer
            if (pointerTextures != null && pointerTextures.TryGetValue(360, out Texture2D? pointerTexture360))
            {
                pointerTexture = pointerTexture360;
            }
            else if (pointerTextures != null && pointerTextures.TryGetValue(-1, out Texture2D? fallbackPointer))
            {
                pointerTexture = fallbackPointer;
            }
        }
        else
        {
            // Default red pointer - use the default texture
            Texture2D? defaultPointer = AssetLoader.LoadTexture("TBAS/UAV/Pointers/Image.png");
            if (defaultPointer != null)
            {
                pointerTexture = defaultPointer;
            }
        }
        
        // Setup buildings and offset
        SetupBuildings();
        
        // Generate trees
        GenerateTrees();
        
        // Update target label
        UpdateTargetLabel();
        
        // Queue start-of-question audio tasks for reaction tracking
        isReactionTimerPending = true;
        isCalloutPending = true;
    }
    
    /// <summary>
    /// Determines the offset based on aircraft direction
    /// </summary>
    private Offset DetermineOffset(AircraftDirection direction)
    {
        int dirValue = (int)direction;
        // Enum values are taken as 22.5-degree steps (see GetRelativeAngleToTargetDegrees). A
        // value divisible by 4 is a multiple of 90 degrees. An even value that is not a multiple
        // of 4 is an odd multiple of 45. These two tests must run first, because the odd-value
        // branches below assume they have already been ruled out.
        if (dirValue % 4 == 0) // Cardinal directions (N, E, S, W)
            return Offset.Cardinal;
        if (dirValue % 2 == 0 && dirValue % 4 != 0) // 45 degree offsets
            return Offset.FourtyFive;
        // Odd values split by their remainder mod 4. Remainder 1 gives Thirty and remainder 3
        // falls through to Sixty. For example, value 1 gives Thirty and value 3 gives Sixty.
        // Reordering the enum would silently change which layout a heading gets.
        if (dirValue % 4 == 1) // 30 degree offsets
            return Offset.Thirty;
        return Offset.Sixty; // 60 degree offsets
    }
    
    /// <summary>
    /// Calculates pointer rotation in radians
    /// </summary>
    private float CalculatePointerRotation(AircraftDirection direction)
    {
        float degrees = direction switch
        {
            AircraftDirection.N => 0,
            AircraftDirection.NNE => 30,
            AircraftDirection.NE => 45,
            AircraftDirection.NEE => 60,
            AircraftDirection.E => 90,
            AircraftDirection.EES => 120,
            AircraftDirection.SE => 135,
            AircraftDirection.SSE => 150,
            AircraftDirection.S => 180,
            AircraftDirection.SSW => 210,
            AircraftDirection.SW => 225,
            AircraftDirection.WWS => 240,
            AircraftDirection.W => 270,
            AircraftDirection.WWN => 300,
            AircraftDirection.NW => 315,
            AircraftDirection.NNW => 330,
            _ => 0
        };
        
        return MathHelper.ToRadians(degrees);
    }
    
    /// <summary>
    /// Randomizes pointer position within tracker view bounds without overlap
    /// </summary>
    private void RandomizePointerPosition()
    {
        // Generate random position ensuring pointer stays fully inside tracker view,
        // respecting top/left/right margins and reserved UI area near the top
        var settings = UAVSettings.Instance;
        // Base scale used for computing half-sizes; overlay pointer uses ShowCorrectPointerScale
        float scaleForBounds = settings.IsShowCorrectAnswerIfIncorrect
            ? (float)settings.ShowCorrectPointerScale
            : (float)settings.TrackerPointerScale;
        float halfWidth = (pointerTexture?.Width ?? 0) * scaleForBounds / 2f;
        float halfHeight = (pointerTexture?.Height ?? 0) * scaleForBounds / 2f;

        // Minimum margins (kept) but with dynamic top safe-zone
        int minX = (int)MathF.Ceiling(trackerViewBounds.Left + Math.Max(TrackerPointerMarginX, halfWidth + 10));
        int maxX = (int)MathF.Floor(trackerViewBounds.Right - Math.Max(TrackerPointerMarginX, halfWidth + 10));

        int marginTopUI = TrackerPointerMarginYTop;
        // The top margin is the larger of 170 and the 160 px back-button zone, so 170. Y then
        // falls in 170..860 unless the scaled pointer is taller.
        int safeTop = Math.Max(marginTopUI, BackButtonSafeZoneHeight);
        int minY = (int)MathF.Ceiling(trackerViewBounds.Top + Math.Max(safeTop, halfHeight + 10));
        int maxY = (int)MathF.Floor(trackerViewBounds.Bottom - Math.Max(TrackerPointerMarginYBottom, halfHeight + 10));

        // Ensure a valid range, falling back to the tracker center
        if (maxX <= minX) { minX = trackerViewBounds.Left + trackerViewBounds.Width / 2; maxX = minX + 1; }
        if (maxY <= minY) { minY = trackerViewBounds.Top + trackerViewBounds.Height / 2; maxY = minY + 1; }

        float newX = random.Next(minX, maxX);
        float newY = random.Next(minY, maxY);
        pointerPosition = new Vector2(newX, newY);
    }
    
    private void SetupBuildings()
    {
        // Clear existing buildings
        targetBuildings.Clear();
        buildingPositions.Clear();
        centerBuilding = null;
        
        // Check if we should use diamond pattern (30 or 60 degree offsets)
        if (currentOffset == Offset.Thirty || currentOffset == Offset.Sixty)
        {
            SetupDiamondBuildings();
        }
        else
        {
            SetupGridBuildings();
        }
        
        // Calculate correct target
        correctTargetIndex = CalculateCorrectTargetIndex();
    }
    
    /// <summary>
    /// Sets up diamond-pattern buildings using fixed asset files with directional rotation
    /// </summary>
    private void SetupDiamondBuildings()
    {
        // Get settings for diamond configuration
        var settings = UAVSettings.Instance;
        
        // Center of camera view
        Vector2 center = new Vector2(
            cameraViewBounds.X + cameraViewBounds.Width * 0.5f,
            cameraViewBounds.Y + cameraViewBounds.Height * 0.5f
        );
        
        // Set rotation based on offset (match diamond design) with fine-tuned gauge adjustment
        float offsetRotation = currentOffset == Offset.Thirty 
            ? MathHelper.ToRadians(30 + (float)settings.Diamond30RotationOffset) // 30 + offset degrees rotation
            : MathHelper.ToRadians(60 + (float)settings.Diamond60RotationOffset); // 60 + offset degrees rotation
        
        // Compute diamond radius (use camera view area)
        float smallerDimension = Math.Min(cameraViewBounds.Width, cameraViewBounds.Height);
        // The radius is a fraction of the camera's shorter side. With a 1040x1000 view and
        // DiamondRadius 0.3, that is 300 px from center to each diamond building.
        float radius = (float)settings.DiamondRadius * smallerDimension;
        
        // Diamond building scale based on offset
        float diamondBuildingScale = currentOffset == Offset.Thirty 
            ? (float)settings.Diamond30BuildingScale 
            : (float)settings.Diamond60BuildingScale;
        
        // Apply central building scale enhancement and fine-tuned gauge size operation
        Texture2D centerTexture = diamondBuildingTextures.ContainsKey("building5_30") 
            ? diamondBuildingTextures["building5_30"]
            : buildingTextures[5];
        // Use the BaseBuildingSize and DiamondBuildingBaseScale properties for fine-tuned control
        int baseSize = (int)(settings.BaseBuildingSize * settings.DiamondBuildingBaseScale * settings.DiamondCentralScale);
        CreateDiamondCenterBuilding(5, center, centerTexture, baseSize, 0f);
        
        // Diamond offsets in local space (unrotated)
        Vector2[] localOffsets = new Vector2[]
        {
            new Vector2(0, -radius), // top
            new Vector2(radius, 0), // right
            new Vector2(0, radius), // bottom
            new Vector2(-radius, 0) // left
        };
        
        // Texture naming depends on offset
        string[] diamondBuildingFiles = currentOffset == Offset.Thirty
            ? new string[] { "building_top_right_30", "building_bottom_right_30", "building_bottom_left_30", "building_top_left_30" }
            : new string[] { "building_top_right_60", "building_bottom_right_60", "building_bottom_left_60", "building_top_left_60" };
        
        // Create diamond buildings
        for (int i = 0; i < 4; i++)
        {
            // Rotate offsets by rotation angle
            Vector2 rotatedOffset = RotatePoint(localOffsets[i], -offsetRotation);
            
            // Apply center to get world position
            Vector2 buildingPos = rotatedOffset + center;
            
            // Get diamond-specific building texture
            Texture2D buildingTexture = diamondBuildingTextures.ContainsKey(diamondBuildingFiles[i])
                ? diamondBuildingTextures[diamondBuildingFiles[i]]
                : buildingTextures[i + 1];
            
            // Apply scale factors from settings
            int buildingSize = (int)(settings.BaseBuildingSize * settings.DiamondBuildingBaseScale * diamondBuildingScale);
            // Do NOT use textures that are already rotated to prevent double rotation
            float finalRotation = diamondBuildingTextures.ContainsKey(diamondBuildingFiles[i]) ? 0f : offsetRotation;
            
            CreateDiamondBuilding(i + 1, buildingPos, buildingTexture, buildingSize, finalRotation);
        }
        
        // Set display mode to camera view
        displayBuildingsInCameraView = true;
    }
    
    /// <summary>
    /// Creates a diamond building (row) at specified position with rotation but no drop shadow
    /// </summary>
    private void CreateDiamondBuilding(int index, Vector2 position, Texture2D texture, int size, float rotation)
    {
        TargetBuilding building = new TargetBuilding
        {
            Index = index,
            Position = position,
            Texture = texture,
            Rotation = rotation,
            Origin = new Vector2(texture.Width / 2f, texture.Height / 2f),
            Bounds = new Rectangle(
                (int)(position.X - size / 2),
                (int)(position.Y - size / 2),
                size,
                size
            ),
            IsDestroyed = false
        };
        
        targetBuildings.Add(building);
        
        buildingPositions.Add(position);
    }
    
    /// <summary>
    /// Creates a diamond center building (row) at specified position with rotation but no drop shadow
    /// </summary>
    private void CreateDiamondCenterBuilding(int index, Vector2 position, Texture2D texture, int size, float rotation)
    {
        // The center building goes only into centerBuilding and buildingPositions, never into
        // targetBuildings. It therefore cannot be clicked, selected or destroyed, and click
        // handling never returns index 5 here.
        TargetBuilding building = new TargetBuilding
        {
            Index = index,
            Position = position,
            Texture = texture,
            Rotation = rotation,
            Origin = new Vector2(texture.Width / 2f, texture.Height / 2f),
            Bounds = new Rectangle(
                (int)(position.X - size / 2),
                (int)(position.Y - size / 2),
                size,
                size
            ),
            IsDestroyed = false
        };
        
        buildingPositions.Add(position);
        centerBuilding = building;
    }
    
    /// <summary>
    /// Rotates a point around origin
    /// </summary>
    private Vector2 RotatePoint(Vector2 point, float angle)
    {
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        
        return new Vector2(
            point.X * cos - point.Y * sin,
            point.X * sin + point.Y * cos
        );
    }
    
    /// <summary>
    /// Sets up grid-based buildings
    /// </summary>
    private void SetupGridBuildings()
    {
        // Determine grid size
        int gridSize = currentOffset == Offset.Cardinal || currentOffset == Offset.FourtyFive ? 3 : 5;
        
        // Center of camera view (tracker area removed logically; visual tracker dial underlay handles full-panel fill)
        Vector2 center = new Vector2(
            cameraViewBounds.X + cameraViewBounds.Width * 0.5f,
            cameraViewBounds.Y + cameraViewBounds.Height * 0.5f
        );
        
        // Get settings
        var settings = UAVSettings.Instance;
        float centralScale = (float)settings.CentralBuildingScale;
        float adjacentScale = (float)settings.AdjacentBuildingScale;
        float outerScale = (float)settings.OuterBuildingScale;
        int baseSize = settings.BaseBuildingSize;
        float viewUtil = (float)settings.CameraViewUtilization;
        
        // Calculate spacing from camera view area
        float usableWidth = cameraViewBounds.Width * viewUtil;
        float usableHeight = cameraViewBounds.Height * viewUtil;
        
        // Spacing divides the usable area into gridSize + 1 gaps. For example, a 1040 px width at
        // 0.8 utilization gives 832 / 4 = 208 px.
        float xSpacing = usableWidth / (gridSize + 1);
        float ySpacing = usableHeight / (gridSize + 1);
        
        // Calculate effective building heights with proper scaling
        float centralBaseSize = baseSize * centralScale;
        // For the 45-degree center building, the taller of its normal size and its side-height
        // size is used, so the vertical spacing leaves room for it.
        float effectiveCentralHeight = currentOffset == Offset.FourtyFive
            ? Math.Max(centralBaseSize, centralBaseSize * (float)UAVSettings.Instance.Building5SideHeightScale)
            : centralBaseSize;
        
        // Ensure minimum spacing beyond effective building height
        float effectiveXSpacing = Math.Max(xSpacing, centralBaseSize * 1.2f);
        float effectiveYSpacing = Math.Max(ySpacing, effectiveCentralHeight * 1.2f);
        
        // Calculate total grid size
        float totalGridWidth = (gridSize - 1) * effectiveXSpacing;
        float totalGridHeight = (gridSize - 1) * effectiveYSpacing;
        
        // Calculate start positions
        Vector2 gridStart = new Vector2(
            center.X - totalGridWidth * 0.5f,
            center.Y - totalGridHeight * 0.5f
        );
        
        // Ensure camera covers full grid without being too small
        displayBuildingsInCameraView = true;
        
        // Create buildings
        int buildingIndex = 1;
        for (int row = 0; row < gridSize; row++)
        {
            for (int col = 0; col < gridSize; col++)
            {
                // Skip buildings on outside edges we don't want to show for 3x3
                if (gridSize == 3)
                {
                    bool isCardinal = currentOffset == Offset.Cardinal;
                    bool isFourtyFive = currentOffset == Offset.FourtyFive;
                    bool skip = false;

                    if (isCardinal)
                    {
                        // Show only top (2), bottom (8), left (4), right (6) and center (5)
                        skip = !(buildingIndex == 2 || buildingIndex == 4 || buildingIndex == 5 || buildingIndex == 6 || buildingIndex == 8);
                    }
                    else if (isFourtyFive)
                    {
                        // Show only diagonals: 1, 3, 5, 7, 9
                        skip = !(buildingIndex == 1 || buildingIndex == 3 || buildingIndex == 5 || buildingIndex == 7 || buildingIndex == 9);
                    }

                    if (skip)
                    {
                        // A skipped cell still advances buildingIndex. This keeps indices
                        // positional: index = row * 3 + col + 1, so 1 is top-left, 5 is center and
                        // 9 is bottom-right. CalculateCorrectTargetIndex relies on this numbering.
                        buildingIndex++;
                        continue;
                    }
                }
                
                // Calculate building position in grid
                Vector2 buildingPos = new Vector2(
                    gridStart.X + col * effectiveXSpacing,
                    gridStart.Y + row * effectiveYSpacing
                );
                
                // Apply cardinal-specific grid transformations for 3x3 only
                if (currentOffset == Offset.Cardinal && gridSize == 3)
                {
                    // Lateral and vertical neighbors are pushed out by scaling their distance from
                    // center. For example, an offset of 208 with multiplier 1.5 moves the building
                    // to 312 px from center.
                    if (buildingIndex == 4 || buildingIndex == 6)
                    {
                        // Lateral buildings: stretch horizontally
                        float lateralDistanceMultiplier = (float)settings.CardinalLateralBuildingDistanceMultiplier;
                        float offsetX = buildingPos.X - center.X;
                        buildingPos.X = center.X + (offsetX * lateralDistanceMultiplier);
                    }
                    else if (buildingIndex == 2 || buildingIndex == 8)
                    {
                        // Vertical buildings: stretch vertically  
                        float verticalDistanceMultiplier = (float)settings.CardinalVerticalBuildingDistanceMultiplier;
                        float offsetY = buildingPos.Y - center.Y;
                        buildingPos.Y = center.Y + (offsetY * verticalDistanceMultiplier);
                    }
                }
                
                // Determine building scale (based on target position in grid)
                float scale = GetBuildingScale(buildingIndex, gridSize, centralScale, adjacentScale, outerScale);
                
                // Determine building size
                int baseBuildingSize = (int)(baseSize * scale);
                
                // Apply building-specific scaling (width enhancement for 3x3 grid)
                if (gridSize == 3)
                {
                    if (buildingIndex == 1)
                        baseBuildingSize = (int)(baseBuildingSize * (float)settings.Building1WidthScale);
                    else if (buildingIndex == 3)
                        baseBuildingSize = (int)(baseBuildingSize * (float)settings.Building3WidthScale);
                    else if (buildingIndex == 7)
                        baseBuildingSize = (int)(baseBuildingSize * (float)settings.Building7WidthScale);
                    else if (buildingIndex == 9)
                        baseBuildingSize = (int)(baseBuildingSize * (float)settings.Building9WidthScale);
                }
                
                int buildingWidth = baseBuildingSize;
                int buildingHeight = baseBuildingSize;
                
                // For 45-degree building 5, apply side-height adjustment relative to base
                Texture2D buildingTexture;
                if (buildingIndex == 5 && currentOffset == Offset.FourtyFive)
                {
                    // Key 105 is the dedicated 45-degree center texture. Without it, the index is
                    // clamped to Count, which assumes building texture keys run 1..Count without
                    // gaps.
                    buildingTexture = buildingTextures.ContainsKey(105)
                        ? buildingTextures[105] // 45_05.png
                        : buildingTextures[Math.Min(buildingIndex, buildingTextures.Count)];
                    // The 45-degree center height comes from the side-height setting, not from the
                    // texture's aspect ratio.
                    buildingHeight = (int)(baseBuildingSize * UAVSettings.Instance.Building5SideHeightScale);
                }
                else
                {
                    buildingTexture = buildingTextures[Math.Min(buildingIndex, buildingTextures.Count)];
                    // Compute height from texture aspect ratio
                    if (buildingTexture.Width > 0 && buildingTexture.Height > 0)
                    {
                        // Height follows the texture's aspect ratio. For example, width 200 with a
                        // 128x192 texture gives a height of 300.
                        float aspect = (float)buildingTexture.Height / buildingTexture.Width;
                        buildingHeight = (int)(baseBuildingSize * aspect);
                    }
                }
                
                int halfWidth = buildingWidth / 2;
                int halfHeight = buildingHeight / 2;
                
                // Create building (original horizontal layout, no physical rotation)
                TargetBuilding building = new TargetBuilding
                {
                    Index = buildingIndex,
                    Position = buildingPos,
                    Bounds = new Rectangle(
                        (int)(buildingPos.X - halfWidth),
                        (int)(buildingPos.Y - halfHeight),
                        buildingWidth,
                        buildingHeight
                    ),
                    Texture = buildingTexture,
                    Rotation = 0f, // No physical rotation - using original buildings
                    Origin = new Vector2(buildingTexture.Width / 2f, buildingTexture.Height / 2f)
                };
                
                // Store center building
                if (gridSize == 3 && buildingIndex == 5)
                {
                    // In the 3x3 grid, index 5 is kept out of targetBuildings for the same reason:
                    // it is a reference landmark, not a selectable answer. Both branches still add
                    // its position, so buildingPositions keeps one entry per shown building.
                    centerBuilding = building;
                    buildingPositions.Add(buildingPos);
                }
                else
                {
                    targetBuildings.Add(building);
                    buildingPositions.Add(buildingPos);
                }
                
                buildingIndex++;
            }
        }
        
        // Set display mode to camera view
        displayBuildingsInCameraView = true;
    }
    
    /// <summary>
    /// Gets building scale based on grid position
    /// </summary>
    private float GetBuildingScale(int buildingIndex, int gridSize, float centralScale, 
        float adjacentScale, float outerScale)
    {
        var settings = UAVSettings.Instance;
        bool isCentral = false;
        float scale = outerScale;
        
        if (gridSize == 3)
        {
            // 3x3 grid: index 5 is central, 2, 4, 6, 8 are adjacent (edges)
            if (buildingIndex == 5) 
            {
                isCentral = true;
                scale = centralScale;
            }
            else if (buildingIndex == 2 || buildingIndex == 4 || buildingIndex == 6 || buildingIndex == 8) 
                scale = adjacentScale;
            else scale = outerScale; // Corners: 1, 3, 7, 9
        }
        else if (gridSize == 5)
        {
            // 5x5 grid: index 13 is central
            if (buildingIndex == 13) 
            {
                isCentral = true;
                scale = centralScale;
            }
            else if (IsAdjacentToCenter5x5(buildingIndex)) scale = adjacentScale;
            else scale = outerScale;
        }
        
        // Apply cardinal direction enhancement if applicable
        if (isCentral && settings.EnableCardinalDirectionEnhancement && currentOffset == Offset.Cardinal)
        {
            scale *= (float)settings.CardinalCentralBuildingScaleMultiplier;
        }
        
        return scale;
    }
    
    /// <summary>
    /// Checks if building is adjacent to center in 5x5 grid
    /// </summary>
    private bool IsAdjacentToCenter5x5(int buildingIndex)
    {
        // Center is at index 13 (row 2, col 2 with 0-based indexing)
        // Adjacent positions (including diagonals):
        // 8, 12, 14, 18 (N, W, E, S)
        // 7, 9, 17, 19 (diagonals)
        return buildingIndex == 8 || buildingIndex == 12 || buildingIndex == 14 || buildingIndex == 18 ||
               buildingIndex == 7 || buildingIndex == 9 || buildingIndex == 17 || buildingIndex == 19;
    }
    
    /// <summary>
    /// Calculates index of correct target building
    /// </summary>
    private int CalculateCorrectTargetIndex()
    {
        // Map aircraft direction to building index based on offset
        if (currentOffset == Offset.Cardinal)
        {
            // The answer index depends on both heading and called direction, because the camera
            // view is drawn with the aircraft's heading pointing up the screen. For example,
            // heading E puts north 90 degrees to the left, so N maps to 4 (left), and E maps to 2
            // (top).
            return aircraftDirection switch
            {
                AircraftDirection.N => requestedTarget switch
                {
                    RequestedTarget.N => 2, // top
                    RequestedTarget.E => 6, // right
                    RequestedTarget.S => 8, // bottom
                    RequestedTarget.W => 4, // left
                    _ => 2
                },
                AircraftDirection.E => requestedTarget switch
                {
                    RequestedTarget.N => 4,
                    RequestedTarget.E => 2,
                    RequestedTarget.S => 6,
                    RequestedTarget.W => 8,
                    _ => 2
                },
                AircraftDirection.S => requestedTarget switch
                {
                    RequestedTarget.N => 8,
                    RequestedTarget.E => 4,
                    RequestedTarget.S => 2,
                    RequestedTarget.W => 6,
                    _ => 2
                },
                AircraftDirection.W => requestedTarget switch
                {
                    RequestedTarget.N => 6,
                    RequestedTarget.E => 8,
                    RequestedTarget.S => 4,
                    RequestedTarget.W => 2,
                    _ => 2
                },
                _ => 2 // default
            };
        }
        else if (currentOffset == Offset.FourtyFive)
        {
            // Diagonal indices are 1,3,7,9; center is 5.
            return aircraftDirection switch
            {
                AircraftDirection.NE => requestedTarget switch
                {
                    RequestedTarget.N => 1, // NW
                    RequestedTarget.E => 3, // NE
                    RequestedTarget.S => 9, // SE
                    RequestedTarget.W => 7, // SW
                    _ => 1
                },
                AircraftDirection.SE => requestedTarget switch
                {
                    RequestedTarget.N => 7, // SW
                    RequestedTarget.E => 1, // NW
                    RequestedTarget.S => 3, // NE
                    RequestedTarget.W => 9, // SE
                    _ => 1
                },
                AircraftDirection.SW => requestedTarget switch
                {
                    RequestedTarget.N => 9, // SE
                    RequestedTarget.E => 7, // SW
                    RequestedTarget.S => 1, // NW
                    RequestedTarget.W => 3, // NE
                    _ => 1
                },
                AircraftDirection.NW => requestedTarget switch
                {
                    RequestedTarget.N => 3, // NE
                    RequestedTarget.E => 9, // SE
                    RequestedTarget.S => 7, // SW
                    RequestedTarget.W => 1, // NW
                    _ => 1
                },
                _ => 1
            };
        }
        else if (currentOffset == Offset.Thirty)
        {
            // Diamond Thirty: buildings 1 (top), 2 (right), 3 (bottom), 4 (left), center 5
            return aircraftDirection switch
            {
                AircraftDirection.NNE => requestedTarget switch
                {
                    RequestedTarget.N => 1,
                    RequestedTarget.E => 2,
                    RequestedTarget.S => 3,
                    RequestedTarget.W => 4,
                    _ => 1
                },
                AircraftDirection.EES => requestedTarget switch
                {
                    RequestedTarget.N => 4,
                    RequestedTarget.E => 1,
                    RequestedTarget.S => 2,
                    RequestedTarget.W => 3,
                    _ => 1
                },
                AircraftDirection.SSW => requestedTarget switch
                {
                    RequestedTarget.N => 3,
                    RequestedTarget.E => 4,
                    RequestedTarget.S => 1,
                    RequestedTarget.W => 2,
                    _ => 1
                },
                AircraftDirection.WWN => requestedTarget switch
                {
                    RequestedTarget.N => 2,
                    RequestedTarget.E => 3,
                    RequestedTarget.S => 4,
                    RequestedTarget.W => 1,
                    _ => 1
                },
                _ => 1
            };
        }
        else if (currentOffset == Offset.Sixty)
        {
            // Diamond Sixty: buildings 1 (top), 2 (right), 3 (bottom), 4 (left), center 5
            return aircraftDirection switch
            {
                AircraftDirection.NEE => requestedTarget switch
                {
                    RequestedTarget.N => 1,
                    RequestedTarget.E => 2,
                    RequestedTarget.S => 3,
                    RequestedTarget.W => 4,
                    _ => 1
                },
                AircraftDirection.SSE => requestedTarget switch
                {
                    RequestedTarget.N => 4,
                    RequestedTarget.E => 1,
                    RequestedTarget.S => 2,
                    RequestedTarget.W => 3,
                    _ => 1
                },
                AircraftDirection.WWS => requestedTarget switch
                {
                    RequestedTarget.N => 3,
                    RequestedTarget.E => 4,
                    RequestedTarget.S => 1,
                    RequestedTarget.W => 2,
                    _ => 1
                },
                AircraftDirection.NNW => requestedTarget switch
                {
                    RequestedTarget.N => 2,
                    RequestedTarget.E => 3,
                    RequestedTarget.S => 4,
                    RequestedTarget.W => 1,
                    _ => 1
                },
                _ => 1
            };
        }
        
        return 1; // Default
    }
    
    /// <summary>
    /// Gets north target building index
    /// </summary>
    private int GetNorthTarget(AircraftDirection direction, int gridSize)
    {
        return gridSize switch
        {
            3 => direction switch
            {
                AircraftDirection.N => 2,   // Top center
                AircraftDirection.NE => 3,  // Top right
                AircraftDirection.E => 6,   // Right center
                AircraftDirection.SE => 9,  // Bottom right
                AircraftDirection.S => 8,   // Bottom center
                AircraftDirection.SW => 7,  // Bottom left
                AircraftDirection.W => 4,   // Left center
                AircraftDirection.NW => 1,  // Top left
                _ => 5                      // Center
            },
            5 => 13,
            _ => 13
        };
    }
    
    /// <summary>
    /// Gets east target building index
    /// </summary>
    private int GetEastTarget(AircraftDirection direction, int gridSize)
    {
        return gridSize switch
        {
            3 => direction switch
            {
                AircraftDirection.N => 6,   // Right
                AircraftDirection.E => 8,   // Bottom
                _ => 5
            },
            5 => 13,
            _ => 13
        };
    }
    
    /// <summary>
    /// Gets south target building index
    /// </summary>
    private int GetSouthTarget(AircraftDirection direction, int gridSize)
    {
        return gridSize switch
        {
            3 => 8, // Bottom building
            5 => 23,
            _ => 23
        };
    }
    
    /// <summary>
    /// Gets west target building index
    /// </summary>
    private int GetWestTarget(AircraftDirection direction, int gridSize)
    {
        return gridSize switch
        {
            3 => 4, // Left building
            5 => 11,
            _ => 11
        };
    }
    
    /// <summary>
    /// Generates trees for the environment
    /// </summary>
    private void GenerateTrees()
    {
        // Clear existing trees
        trees.Clear();
        
        var settings = UAVSettings.Instance;
        
        // Create trees based on density setting
        if (!settings.EnableTrees) return;
        
        // Create list of building bounds to avoid overlapping
        var buildingBounds = new List<Rectangle>();
        foreach (var building in targetBuildings)
        {
            // Expand building bounds for clearance
            Rectangle clearanceBounds = building.Bounds;
            // Building rectangles are grown by 20 px on each side, so trees are kept that far
            // clear.
            clearanceBounds.Inflate(20, 20);
            buildingBounds.Add(clearanceBounds);
        }
        
        // Center building too
        if (centerBuilding != null)
        {
            Rectangle centerBounds = centerBuilding.Bounds;
            centerBounds.Inflate(20, 20);
            buildingBounds.Add(centerBounds);
        }
        
        // Generate trees
        int treeCount = (int)(settings.TreeDensity * 1200);
        int attempts = treeCount * 6;
        
        while (trees.Count < treeCount && attempts > 0)
        {
            attempts--;
            
            // Random position
            float x = random.Next(cameraViewBounds.Left, cameraViewBounds.Right);
            float y = random.Next(cameraViewBounds.Top, cameraViewBounds.Bottom);
            Vector2 position = new Vector2(x, y);
            
            // Check if this position collides with any building
            bool collides = false;
                Rectangle treeBounds = new Rectangle(
                    (int)x,
                    (int)y,
                    (int)(settings.TreeBaseScale * 50),
                    (int)(settings.TreeBaseScale * 50)
                );
            
            foreach (var building in buildingBounds)
            {
                if (building.Intersects(treeBounds))
                {
                    collides = true;
                    break;
                }
            }
            
            // If no collision, add tree
            if (!collides)
            {
                // Random scale variation
                float scaleVariation = (float)(random.NextDouble() * 2 - 1) * (float)settings.TreeScaleVariety;
                float scale = (float)settings.TreeBaseScale + ((float)settings.TreeBaseScale) * scaleVariation;
                
                // Adjust scale based on depth (trees higher on screen appear smaller)
                float depthFactor = 1 - ((y - cameraViewBounds.Top) / (float)cameraViewBounds.Height) * 0.3f;
                scale *= depthFactor;
                
                // Create tree
                TreeSprite tree = new TreeSprite
                {
                    Position = position,
                    Texture = random.Next(2) == 0 ? treeTextures["Tree1"] : treeTextures["Tree2"],
                    Scale = scale,
                    Depth = y / cameraViewBounds.Bottom // Add depth for y-sorting
                };
                
                trees.Add(tree);
                
                // Add to building bounds list to avoid overlapping with other trees
                buildingBounds.Add(treeBounds);
            }
        }
        
        // Sort trees by Y position for proper rendering order
        trees = trees.OrderBy(t => t.Depth).ToList();
    }
    
    /// <summary>
    /// Updates the current target label based on requested target
    /// </summary>
    private void UpdateTargetLabel()
    {
        string targetName = requestedTarget switch
        {
            RequestedTarget.N => "N",
            RequestedTarget.E => "E",
            RequestedTarget.S => "S",
            RequestedTarget.W => "W",
            _ => "?"
        };
        
        targetLabelText = $"Target The {targetName}. BLDG";
        OnUpdateTargetLabel?.Invoke(targetLabelText);
        GenerateTargetLabelTexture(targetLabelText);

        // Position target label inside the camera view, horizontally centered near the top
        PositionTargetLabel();
    }

    /// <summary>
    /// Generates bitmap texture for the target label using a 72px bold font
    /// </summary>
    private void GenerateTargetLabelTexture(string text)
    {
        // Any failure leaves targetLabelTextTexture null. DrawUI then skips the label, and
        // PositionTargetLabel keeps the previous rectangle.
        try
        {
            // The previous label texture is released before a new one is made, since this runs
            // once per question.
            targetLabelTextTexture?.Dispose();
            targetLabelTextTexture = null;

            string requestedFontFamily = "Trebuchet MS";
            using var font = CreateFont(requestedFontFamily, 72f, SKFontStyle.Bold);
            // Measure text size
            int textWidth = (int)Math.Ceiling(font.MeasureText(text));
            int textHeight = (int)Math.Ceiling(font.Spacing);

            // Create bitmap with measured dimensions
            using var bitmap = new SKBitmap(new SKImageInfo(textWidth, textHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                using (var brush = new SKPaint { Color = new SKColor(0x4B, 0xF1, 0x00, 0xFF), IsAntialias = true })
                {
                    canvas.DrawText(text, 0, -font.Metrics.Ascent, font, brush);
                }
            }

            targetLabelTextTexture = CreateTextureFromBitmap(bitmap);
            // Do not force bounds; draw text texture directly
        }
        catch (Exception)
        {
            // Silently ignore font rendering failures
        }
    }

    /// <summary>
    /// Creates a MonoGame texture from an SKBitmap to support TTF-based HUD elements
    /// </summary>
    private Texture2D CreateTextureFromBitmap(SKBitmap bmp)
    {
        int width = bmp.Width;
        int height = bmp.Height;
        var texture = new Texture2D(graphicsDevice, width, height, false, SurfaceFormat.Color);
        // The bitmap is RGBA with premultiplied alpha, the byte order and blend MonoGame's Color
        // and SpriteBatch use, so its bytes go in unchanged.
        texture.SetData(bmp.Bytes);
        return texture;
    }

    /// <summary>
    /// A family the system lacks falls back to the default typeface.
    /// </summary>
    private static SKFont CreateFont(string fontFamily, float fontSize, SKFontStyle fontStyle)
    {
        var typeface = SKTypeface.FromFamilyName(fontFamily, fontStyle) ?? SKTypeface.Default;
        return new SKFont(typeface, fontSize);
    }

    /// <summary>
    /// Creates a MonoGame texture from text using the given font settings
    /// </summary>
    private Texture2D? CreateTextTexture(string text, string fontFamily, float fontSize, SKFontStyle fontStyle, SKColor color)
    {
        try
        {
            using var font = CreateFont(fontFamily, fontSize, fontStyle);

            // Measure text size
            // Both sizes are clamped to at least 1, because a texture can't have a zero width or
            // height, for example with empty text.
            int textWidth = Math.Max(1, (int)Math.Ceiling(font.MeasureText(text)));
            int textHeight = Math.Max(1, (int)Math.Ceiling(font.Spacing));

            // Create bitmap with measured dimensions
            using var bitmap = new SKBitmap(new SKImageInfo(textWidth, textHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                using (var brush = new SKPaint { Color = color, IsAntialias = true })
                {
                    canvas.DrawText(text, 0, -font.Metrics.Ascent, font, brush);
                }
            }

            return CreateTextureFromBitmap(bitmap);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Positions the target label inside the camera view near the top
    /// </summary>
    private void PositionTargetLabel()
    {
        // Safety check
        if (targetLabelTextTexture == null)
            return;

        // The inner rect adds 20 px width and 8 px height around the text bitmap. For example, a
        // 600x80 text becomes 620x88.
        int textW = targetLabelTextTexture.Width + 20;
        int textH = targetLabelTextTexture.Height + 8;
        
        // Horizontally center within the CAMERA VIEW (narrower panel)
        int x = cameraViewBounds.X + (cameraViewBounds.Width - textW) / 2;
        
        // 15px below the top of the camera view
        int y = 15;

        targetLabelInnerRect = new Rectangle(x, y, textW, textH);
    }
    
    /// <summary>
    /// Calculates relative angle between aircraft and target in degrees
    /// </summary>
    private int GetRelativeAngleToTargetDegrees(AircraftDirection droneDirection, RequestedTarget requested)
    {
        // The heading is the enum value times 22.5, rounded to whole degrees. For example, value 4
        // gives 90 and value 2 gives 45. The 30/60-degree rotations used elsewhere are not
        // reproduced by this formula.
        int droneDegrees = (int)Math.Round((int)droneDirection * 22.5); // Values are in 22.5 degree steps
        int targetDegrees = RequestedTargetToDegrees(requested);
        
        // Calculate relative angle
        int relative = (targetDegrees - droneDegrees);
        // Normalize to [0,360)
        relative = ((relative % 360) + 360) % 360;
        return relative;
    }
    
    /// <summary>
    /// Converts requested target to degrees (0=N, 90=E, 180=S, 270=W)
    /// </summary>
    private int RequestedTargetToDegrees(RequestedTarget t)
    {
        return t switch
        {
            RequestedTarget.N => 0,
            RequestedTarget.E => 90,
            RequestedTarget.S => 180,
            RequestedTarget.W => 270,
            _ => 0
        };
    }
    
    /// <summary>
    /// Plays callout sound for the requested target
    /// </summary>
    private void PlayTargetCallout()
    {
        // Respect audio callout setting
        if (UAVSettings.Instance.IsDesiredAudioCalloutOn)
        {
            soundManager?.PlayTargetCallout(requestedTarget);
        }
    }
    
    /// <summary>
    /// Updates game state
    /// </summary>
    public void Update(GameTime time)
    {
        gameTime = time;

        if (!isGameActive)
        {
            return;
        }
        
        // Handle input
        HandleInput();

        if (isPaused)
            return;

        // Kick off reaction timing after one update, ensuring predictable pacing
        if (isReactionTimerPending && !showingReaction)
        {
            reactionStartTime = time.TotalGameTime;
            isReactionTimerPending = false;
            
            if (isCalloutPending)
            {
                PlayTargetCallout();
                isCalloutPending = false;
            }
        }

        // Update reaction display
        if (showingReaction)
        {
            TimeSpan elapsed = time.TotalGameTime - reactionDisplayTime;
            
            // Update feedback box opacity
            UpdateFeedbackBoxes(elapsed.TotalSeconds);
            
            // Use a longer duration while regular-mode animations are playing
            double displayDuration = !UAVSettings.Instance.IsRapidFireMode && (isAnimatingMissile || isAnimatingDestruction) ? 3.5 : ReactionDisplayDuration;
            
            if (elapsed.TotalSeconds >= displayDuration && !isAnimatingMissile && !isAnimatingDestruction)
            {
                showingReaction = false;
                
                // Hide feedback boxes
                correctFeedbackBox.IsActive = false;
                incorrectFeedbackBox.IsActive = false;
                showCorrectAnswerBox.IsActive = false;
                
                // Move to next target
                targetCounter++;
                
                // With totalQuestions of zero or less, the test completes after the first answered
                // question, because the counter is at least 1 here.
                if (targetCounter >= totalQuestions)
                {
                    // Test complete, trigger navigation
                    CompleteTest();
                }
                else
                {
                    // Still have targets, continue immediately (next target begins at current time)
                    GenerateNewQuestion();
                }
            }
        }
        
        // Update animations
        UpdateAnimations(time);
    }
    
    /// <summary>
    /// Handles user input for gameplay with proper mouse click target detection
    /// </summary>
    private void HandleInput()
    {
        // Input comes only from the host's XAML events (HandlePointerPressed,
        // HandleVirtualKeyDown). Polling Mouse/Keyboard would read the host's hidden MonoGame
        // window, so the polled states stay empty and never fire.
        MouseState mouseState = default;
        KeyboardState keyboardState = default;
        
        bool escapePressed = keyboardState.IsKeyDown(Keys.Escape) && !previousKeyboardState.IsKeyDown(Keys.Escape);
        bool deletePressed = keyboardState.IsKeyDown(Keys.Delete) && !previousKeyboardState.IsKeyDown(Keys.Delete);
        bool backSpacePressed = keyboardState.IsKeyDown(Keys.Back) && !previousKeyboardState.IsKeyDown(Keys.Back);

        // These are edge-triggered: a key counts only on the frame it goes from up to down. The
        // previous states are saved before returning, so a held key does not fire again on later
        // frames.
        if (escapePressed || deletePressed || backSpacePressed)
        {
            HandleBackNavigationRequest();
            previousMouseState = mouseState;
            previousKeyboardState = keyboardState;
            return;
        }

        // While the dialog is open, mouse clicks are ignored here. Dialog buttons are handled only
        // through HandlePointerPressed. The states are still stored so a click held over the
        // dialog does not register once it closes.
        if (isQuitDialogShown)
        {
            previousMouseState = mouseState;
            previousKeyboardState = keyboardState;
            return;
        }

        // Mouse interactions with targets
        if (!showingReaction && !isQuitDialogShown)
        {
            // A click registers only on the press edge (released last frame, pressed now). Holding
            // the button down never selects twice.
            if (mouseState.LeftButton == ButtonState.Pressed && 
                previousMouseState.LeftButton == ButtonState.Released)
            {
                HandleTargetClick(new Vector2(mouseState.X, mouseState.Y));
            }
        }
        
        previousMouseState = mouseState;
        previousKeyboardState = keyboardState;
    }
    
    /// <summary>
    /// Handles clicks on target buildings
    /// </summary>
    /// <param name="clickPosition">Position of the mouse click</param>
    private void HandleTargetClick(Vector2 clickPosition)
    {
        // Check clicks within camera view buildings only
        for (int i = 0; i < targetBuildings.Count; i++)
        {
            if (IsPointInBuilding(clickPosition, targetBuildings[i]))
            {
                ProcessTargetSelection(targetBuildings[i].Index);
                return;
            }
        }
    }
    
    /// <summary>
    /// Checks if a point is inside a building, accounting for rotation
    /// </summary>
    private bool IsPointInBuilding(Vector2 point, TargetBuilding building)
    {
        // Below 0.01 rad the building is treated as unrotated, and a plain rectangle test is used.
        // The drawing code uses the same threshold, so hit area and drawn sprite agree.
        if (Math.Abs(building.Rotation) < 0.01f)
        {
            return building.Bounds.Contains(point);
        }
        
        // Transform point to building's local space
        Matrix inverseTransform = Matrix.CreateRotationZ(-building.Rotation);
        
        // The click is rotated about the building's center by the opposite angle. It can then be
        // tested against the unrotated Bounds, which are centered on Position.
        Vector2 localPoint = Vector2.Transform(point - building.Position, inverseTransform) + building.Position;
        
        // Check if transformed point is inside building bounds
        return building.Bounds.Contains(localPoint);
    }
    
    /// <summary>
    /// Processes target selection
    /// </summary>
    private void ProcessTargetSelection(int selectedIndex)
    {
        // gameTime is set at the top of Update before input is handled, so it is non-null whenever
        // a click is processed from polling. The time is measured from reactionStartTime in game
        // time, not wall-clock time.
        double reactionTime = (gameTime.TotalGameTime - reactionStartTime).TotalSeconds;
        
        // Check if correct
        wasCorrect = selectedIndex == correctTargetIndex;
        
        // Create target data
        TargetData data = new TargetData
        {
            Id = Guid.NewGuid(),
            TestSessionId = testSessionId,
            QuestionNumber = targetCounter + 1,
            AircraftDirection = aircraftDirection,
            RequestedTarget = requestedTarget,
            Offset = currentOffset,
            SelectedIndex = selectedIndex,
            CorrectIndex = correctTargetIndex,
            IsCorrect = wasCorrect,
            ReactionTime = reactionTime,
            Timestamp = DateTime.UtcNow,
            DifficultyIsHard = UAVSettings.Instance.DifficultyIsHard
        };
        
        // Store data
        targetDataCollection.Add(data);
        
        // Get selected building
        TargetBuilding selected = targetBuildings.FirstOrDefault(b => b.Index == selectedIndex);
        
        // selectedIndex always comes from an entry in targetBuildings, so this lookup is expected
        // to find it.
        if (selected != null)
        {
            // Show reaction immediately (no delay)
            ShowTargetReaction(wasCorrect, selected.Position, reactionTime);
        }
        
        // If incorrect and "Show Correct Answer" is enabled, show correct answer
        if (!wasCorrect && UAVSettings.Instance.IsShowCorrectAnswerIfIncorrect)
        {
            // Update pointer to show correct direction
            UpdatePointerToShowCorrectDirection();
            
        // Determine correct target building position
        TargetBuilding correctBuilding = targetBuildings.FirstOrDefault(b => b.Index == correctTargetIndex);
        if (correctBuilding != null)
        {
            ShowCorrectAnswerBox(correctBuilding.Position);
        }
            
            // NOTE: Do NOT trigger explosion on correct target in "Show Correct Answer" mode
        }
        
        // Trigger animations AFTER reaction boxes
        var settings = UAVSettings.Instance;
        
        // A correct answer always triggers the explosion path. Rapid-fire mode additionally plays
        // its own correct sound here. In regular mode the impact sound comes later, from
        // OnMissileImpact.
        if (wasCorrect)
        {
            // Regular mode: animations play
            // Rapid mode: audio only, but explosion VFX plays
            
            if (settings.IsRapidFireMode)
            {
                // Rapid mode: audio only
                soundManager?.PlayRapidFireCorrect();
            }
            TriggerExplosion(selectedIndex);
        }
        else
        {
            // Incorrect: play incorrect audio
            soundManager?.PlayIncorrect();
        }
    }

    /// <summary>
    /// Updates pointer to show correct direction by selecting the pointer texture for the correct target
    /// </summary>
    private void UpdatePointerToShowCorrectDirection()
    {
        try
        {
            // Only update if we have a valid pointer texture dictionary to work with
            if (pointerTextures == null || pointerTextures.Count == 0)
            {
                return;
            }
            
            // Use correct angle
            int relativeAngle = GetRelativeAngleToTargetDegrees(aircraftDirection, requestedTarget);
            
            int correctPointerAngle = RoundToAvailablePointerAngle(relativeAngle);
            
            // Try to get the appropriate pointer texture from the dictionary
            if (pointerTextures.TryGetValue(correctPointerAngle, out var correctPointerTexture))
            {
                pointerTexture = correctPointerTexture;
            }
        }
        catch (Exception)
        {
            // Keep the current pointer if there's an issue
        }
    }
    
    private int RoundToAvailablePointerAngle(int degrees)
    {
        // Available pointer texture angles
        int[] availableAngles = new int[] { 0, 30, 45, 60, 90, 120, 135, 150, 180, 210, 225, 240, 270, 300, 315, 330 };
        int closestAngle = 0;
        int minDifference = int.MaxValue;
        
        foreach (int angle in availableAngles)
        {
            // Circular distance between two angles, in the range 0..180. Adding 540 keeps the left
            // operand positive before %. For example, degrees 350 against angle 0 gives (350 +
            // 540) % 360 = 170, then |170 - 180| = 10.
            int difference = Math.Abs((degrees - angle + 540) % 360 - 180);
            // Strict < means that on a tie the earlier entry in availableAngles wins. For example,
            // 15 degrees is equally close to 0 and 30, and resolves to 0.
            if (difference < minDifference)
            {
                minDifference = difference;
                closestAngle = angle;
            }
        }
        
        return closestAngle;
    }
    
    /// <summary>
    /// Shows reaction feedback with reaction time display using correct font and colors
    /// </summary>
    private void ShowTargetReaction(bool correct, Vector2 buildingPosition, double reactionTime)
    {
        // Store reaction display state
        showingReaction = true;
        wasCorrect = correct;
        // The shared display start drives the fade of all three boxes, so they fade together even
        // when two are shown.
        reactionDisplayTime = gameTime.TotalGameTime;
        
        // Position the reaction box above the selected building (40px above as requested)
        if (correct)
        {
            // Green reaction box for correct answers
            correctFeedbackBox.TextTexture?.Dispose();
            // The reaction time shows with two decimals. For example, 0.8349 s displays as 0.83.
            correctFeedbackBox.Text = $"REACTION\nTIME (s)\n{reactionTime:F2}";
            correctFeedbackBox.TextColor = new Color(75, 241, 0); // Exact green #4BF100, 100% alpha
            correctFeedbackBox.BorderColor = new Color(75, 241, 0); // Exact green #4BF100, 100% alpha
            correctFeedbackBox.Position = new Vector2(buildingPosition.X, buildingPosition.Y - 40);
            correctFeedbackBox.IsActive = true;
            correctFeedbackBox.StartTime = gameTime.TotalGameTime;
            correctFeedbackBox.Opacity = 0;
            CreateFeedbackTextTexture(correctFeedbackBox);
        }
        else
        {
            // Red reaction box for incorrect answers
            incorrectFeedbackBox.TextTexture?.Dispose();
            incorrectFeedbackBox.Text = "Wrong\nTGT";
            incorrectFeedbackBox.TextColor = new Color(201, 22, 0); // Exact red #C91600, 100% alpha
            incorrectFeedbackBox.BorderColor = new Color(201, 22, 0); // Exact red #C91600, 100% alpha
            incorrectFeedbackBox.Position = new Vector2(buildingPosition.X, buildingPosition.Y - 40);
            incorrectFeedbackBox.IsActive = true;
            incorrectFeedbackBox.StartTime = gameTime.TotalGameTime;
            incorrectFeedbackBox.Opacity = 0;
            CreateFeedbackTextTexture(incorrectFeedbackBox);
        }
    }
    
    /// <summary>
    /// Shows correct answer box with green feedback
    /// </summary>
    private void ShowCorrectAnswerBox(Vector2 correctBuildingPosition)
    {
        // Position the correct answer box above the correct building (40px above as requested)
        showCorrectAnswerBox.TextTexture?.Dispose();
        showCorrectAnswerBox.Text = "CORRECT\nTGT";
        showCorrectAnswerBox.TextColor = new Color(75, 241, 0); // Exact green #4BF100, 100% alpha
        showCorrectAnswerBox.BorderColor = new Color(75, 241, 0); // Exact green #4BF100, 100% alpha
        showCorrectAnswerBox.Position = new Vector2(correctBuildingPosition.X, correctBuildingPosition.Y - 40);
        showCorrectAnswerBox.IsActive = true;
        showCorrectAnswerBox.StartTime = gameTime.TotalGameTime;
        showCorrectAnswerBox.Opacity = 0;
        CreateFeedbackTextTexture(showCorrectAnswerBox);
    }
    
    /// <summary>
    /// Creates texture for feedback box text
    /// </summary>
    private void CreateFeedbackTextTexture(FeedbackBox box)
    {
        try
        {
            string[] lines = box.Text.Split('\n');
            
            // Font size 32px
            using var font = CreateFont("Arial", 32f, SKFontStyle.Bold);
            
            // Calculate total size with proper alignment
            float maxWidth = 0;
            float totalHeight = 0;
            
            foreach (string line in lines)
            {
                maxWidth = Math.Max(maxWidth, font.MeasureText(line));
                totalHeight += font.Spacing;
            }
            
            int textWidth = (int)Math.Ceiling(maxWidth);
            int textHeight = (int)Math.Ceiling(totalHeight);
            
            using var bitmap = new SKBitmap(new SKImageInfo(textWidth, textHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                
                using (var brush = new SKPaint
                {
                    Color = new SKColor(box.TextColor.R, box.TextColor.G, box.TextColor.B, 0xFF),
                    IsAntialias = true
                })
                {
                    // Draw centered text
                    float yOffset = 0;
                    foreach (string line in lines)
                    {
                        float lineWidth = font.MeasureText(line);
                        
                        // Center the line
                        float xOffset = (maxWidth - lineWidth) / 2;
                        
                        canvas.DrawText(line, xOffset, yOffset - font.Metrics.Ascent, font, brush);
                        yOffset += font.Spacing;
                    }
                }
            }
            
            box.TextTexture = CreateTextureFromBitmap(bitmap);
            box.TextSize = new Vector2(textWidth, textHeight);
        }
        catch (Exception)
        {
            box.TextTexture = null;
            box.TextSize = Vector2.Zero;
        }
    }
    
    /// <summary>
    /// Updates feedback box animations
    /// </summary>
    private void UpdateFeedbackBoxes(double elapsedSeconds)
    {
        UpdateFeedbackBoxOpacity(correctFeedbackBox, elapsedSeconds);
        UpdateFeedbackBoxOpacity(incorrectFeedbackBox, elapsedSeconds);
        UpdateFeedbackBoxOpacity(showCorrectAnswerBox, elapsedSeconds);
    }
    
    /// <summary>
    /// Updates opacity for a feedback box based on elapsed time
    /// </summary>
    private void UpdateFeedbackBoxOpacity(FeedbackBox box, double totalElapsed)
    {
        if (!box.IsActive) return;
        
        // Opacity timeline: a 0.5 s fade-in, then 1.0 s fully visible, then a 0.5 s fade-out. For
        // example, at 0.25 s the opacity is 0.5, at 1.75 s it is 0.5, and from 2.0 s on it stays
        // at 0.
        if (totalElapsed < FeedbackFadeInDuration)
        {
            // Fading in
            box.Opacity = (float)(totalElapsed / FeedbackFadeInDuration);
        }
        else if (totalElapsed < FeedbackFadeInDuration + FeedbackDisplayDuration)
        {
            // Fully visible
            box.Opacity = 1.0f;
        }
        else
        {
            // Fading out
            double fadeOutElapsed = totalElapsed - FeedbackFadeInDuration - FeedbackDisplayDuration;
            // Clamped at 0, so boxes stay invisible, but still active, until Update clears
            // IsActive.
            box.Opacity = Math.Max(0, 1.0f - (float)(fadeOutElapsed / FeedbackFadeOutDuration));
        }
    }
    
    /// <summary>
    /// Triggers explosion animation on the selected building
    /// Rapid mode: immediate explosion and destruction frames
    /// Regular mode: Missile + explosion + fade
    /// </summary>
    private void TriggerExplosion(int buildingIndex)
    {
        var settings = UAVSettings.Instance;
        TargetBuilding building = targetBuildings.FirstOrDefault(b => b.Index == buildingIndex);
        if (building == null) return;
        
        if (settings.IsRapidFireMode)
        {
            // Rapid mode: IMMEDIATE explosion VFX only (no missile)
            particleSystem.CreateExplosion(building.Position, 1.0f);
            
            // No delay for rapid mode - explosion happens immediately
            Texture2D[] destructionFrames = AssetLoader.LoadBuildingDestructionFrames(
                buildingIndex, currentOffset);
            
            if (destructionFrames != null && destructionFrames.Length > 0)
            {
                animationSystem.DestroyBuilding(
                    building.Position,
                    building.Bounds,
                    destructionFrames,
                    1.0f);
            }
            
            building.IsDestroyed = true;
        }
        else
        {
            // Regular mode: Hellfire missile + animations
            LaunchMissileAnimation(building.Position, buildingIndex);
        }
    }

    /// <summary>
    /// Launches a Hellfire missile animation toward the target
    /// </summary>
    private void LaunchMissileAnimation(Vector2 targetPosition, int buildingIndex)
    {
        // Missile starts from bottom of screen
        missileStartPosition = new Vector2(800, 950);
        missileTargetPosition = targetPosition;
        
        isAnimatingMissile = true;
        animatingBuildingIndex = buildingIndex;
        animationStartTime = gameTime.TotalGameTime;
        
        // Start missile animation with callback for explosion
        animationSystem.LaunchHellfire(
            missileStartPosition,
            targetPosition,
            hellfireMissile,
            () => OnMissileImpact(buildingIndex, targetPosition));
    }

    /// <summary>
    /// Called when missile impacts the target
    /// </summary>
    private void OnMissileImpact(int buildingIndex, Vector2 impactPosition)
    {
        // Clearing the missile flag and setting the destruction flag in the same step means the
        // reaction display never sees both flags off in between. That prevents the question from
        // advancing mid-animation.
        isAnimatingMissile = false;
        isAnimatingDestruction = true;
        
        // Create explosion at impact
        particleSystem.CreateExplosion(impactPosition, 1.5f);
        
        // Play missile impact sound when missile actually hits the target
        soundManager?.PlayMissileImpact();
        
        // Create plywood explosion effect at target location
        Texture2D[] destructionFrames = AssetLoader.LoadBuildingDestructionFrames(
            buildingIndex, currentOffset);
        
        if (destructionFrames != null && destructionFrames.Length > 0)
        {
            // Find the actual target building bounds to position the plywood effect at its location
            var targetBuilding = targetBuildings.FirstOrDefault(b => b.Index == buildingIndex);
            // If the building is not found, a 128x128 box centered on the impact point is used
            // instead.
            Rectangle buildingBounds = targetBuilding != null ? targetBuilding.Bounds : new Rectangle((int)impactPosition.X - 64, (int)impactPosition.Y - 64, 128, 128);
            
            animationSystem.DestroyBuilding(
                impactPosition,
                buildingBounds,
                destructionFrames,
                1.5f);
        }
        
        // Create rising smoke effects that start from smaller size and expand to larger size
        CreateRisingSmoke(impactPosition);
        CreateLingeringSmoke(impactPosition);
        
        // Reset animation timing
        animationStartTime = gameTime.TotalGameTime;
        
        // Mark building as destroyed
        var bldgToDestroy = targetBuildings.FirstOrDefault(b => b.Index == buildingIndex);
        if (bldgToDestroy != null)
        {
            bldgToDestroy.IsDestroyed = true;
        }
    }

    /// <summary>
    /// Creates rising smoke effect that starts small and expands
    /// </summary>
    private void CreateRisingSmoke(Vector2 position)
    {
        // Find the building bounds at this position to get accurate width
        var building = targetBuildings.FirstOrDefault(b => b.Bounds.Contains(position));
        // Width defaults to 150 px when no building contains the point. The dust spreads over 80 %
        // of the width, for example 200 px wide gives 160.
        float buildingWidth = building?.Bounds.Width ?? 150f; // Default fallback
        
        // Create building dust that matches building width
        particleSystem.CreateBuildingDust(position, buildingWidth * 0.8f);
    }
    
    /// <summary>
    /// Creates lingering smoke effect that stays in the area for additional time
    /// </summary>
    private void CreateLingeringSmoke(Vector2 position)
    {
        // Smoke remains visible in the area after the explosion
        particleSystem.CreateLingeringSmoke(position, 1.0f);
    }
    
    /// <summary>
    /// Updates all animations
    /// </summary>
    private void UpdateAnimations(GameTime time)
    {
        animationSystem?.Update(time);
        particleSystem?.Update(time);
        
        // Check if destruction animation is complete
        if (isAnimatingDestruction)
        {
            TimeSpan elapsed = time.TotalGameTime - animationStartTime;
            
            // The destruction phase is considered finished 4 s after impact, whatever the
            // animation system is still drawing.
            if (elapsed.TotalSeconds > 4.0)
            {
                isAnimatingDestruction = false;
            }
        }
    }
    
    /// <summary>
    /// Completes the test and triggers navigation to results
    /// </summary>
    private void CompleteTest()
    {
        // Mark test as inactive
        isGameActive = false;
        
        // Calculate results with 2 decimal place rounding for reaction times
        int correctCount = targetDataCollection.Count(t => t.IsCorrect);
        // Only correct answers go into the average, which is rounded to 2 decimals with midpoints
        // away from zero. For example, 1.125 becomes 1.13.
        double averageReactionTime = Math.Round(UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targetDataCollection), 2, MidpointRounding.AwayFromZero);
        // With no answers recorded, the fastest and slowest times are reported as 0 instead of
        // letting Min/Max throw.
        double fastest = targetDataCollection.Count > 0 ? targetDataCollection.Min(t => t.ReactionTime) : 0;
        double slowest = targetDataCollection.Count > 0 ? targetDataCollection.Max(t => t.ReactionTime) : 0;
        
        // Create test result
        UAVTestResult result = new UAVTestResult
        {
            TestSessionId = testSessionId,
            TotalQuestions = totalQuestions,
            CorrectAnswers = correctCount,
            AverageReactionTime = averageReactionTime,
            FastestReactionTime = fastest,
            SlowestReactionTime = slowest,
            CompletedAt = DateTime.Now,
            WasHardMode = UAVSettings.Instance.DifficultyIsHard,
            WasRapidFireMode = UAVSettings.Instance.IsRapidFireMode
        };

        // Navigate to scorecard
        OnTestComplete?.Invoke(targetDataCollection);
    }
    
    /// <summary>
    /// Draws the current scene
    /// </summary>
    public void Draw(GameTime time)
    {
        // Begin sprite batch
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        
        // Draw tracker view first, then camera
        DrawTrackerView();
        DrawCameraView();
        
        // Draw UI elements
        DrawUI();

        if (isQuitDialogShown)
        {
            DrawQuitDialog();
        }

        // Draw missile animations
        animationSystem?.Draw(spriteBatch);

        // Draw persistent feedback boxes (they stay visible even after test ends)
        DrawFeedbackBoxes();

        spriteBatch.End();
        // The particle system draws after End, outside the shared batch's Begin/End pair.
        particleSystem?.Draw();
    }
    
    /// <summary>
    /// Draws the scene background
    /// </summary>
    private void DrawBackground()
    {
        spriteBatch.Draw(backgroundTexture, sceneBounds, Color.White);
    }
    
    /// <summary>
    /// Draws the tracker view (left dark panel with pointer and north indicator)
    /// </summary>
    private void DrawTrackerView()
    {
        // Background (dark area) - fills full panel height with export-sized dial underlay
        spriteBatch.Draw(trackerViewBackground, trackerViewBounds, Color.White);
        
        // Draw North Indicator near the top right of the tracker view
        Vector2 northPos = new Vector2(
            trackerViewBounds.Right - 110,
            trackerViewBounds.Top + 10
        );
        
        spriteBatch.Draw(
            northIndicatorTexture,
            new Rectangle((int)northPos.X, (int)northPos.Y, 100, 180), // Resized to locked dimensions
            Color.White
        );
        
        // Determine which pointer scale to use
        var settings = UAVSettings.Instance;
        float scaleToUse = settings.IsShowCorrectAnswerIfIncorrect ? (float)settings.ShowCorrectPointerScale : (float)settings.TrackerPointerScale;
        
        // Draw pointer
        Vector2 pointerOrigin = new Vector2(pointerTexture.Width / 2f, pointerTexture.Height / 2f);
        spriteBatch.Draw(
            pointerTexture,
            pointerPosition,
            null,
            Color.White,
            pointerRotation,
            pointerOrigin,
            scaleToUse,
            SpriteEffects.None,
            0.5f
        );
    }
    
    /// <summary>
    /// Draws the camera view (right white-background camera view)
    /// </summary>
    private void DrawCameraView()
    {
        // Draw trees first to be behind buildings
        if (UAVSettings.Instance.EnableTrees)
        {
            foreach (TreeSprite tree in trees)
            {
                spriteBatch.Draw(
                    tree.Texture,
                    tree.Position,
                    null,
                    Color.White,
                    0, // No rotation
                    new Vector2(tree.Texture.Width / 2, tree.Texture.Height / 2),
                    tree.Scale,
                    SpriteEffects.None,
                    tree.Depth
                );
            }
        }
        
        if (displayBuildingsInCameraView)
        {
            // Draw regular buildings 
            foreach (TargetBuilding building in targetBuildings)
            {
                if (!building.IsDestroyed)
                {
                    // For diamond buildings, use proper rendering with rotation
                    // Only render if not destroyed
                    if (Math.Abs(building.Rotation) < 0.01f)
                    {
                        // No rotation - use regular rendering
                        spriteBatch.Draw(building.Texture, building.Bounds, Color.White);
                    }
                    else
                    {
                        // building.Bounds already contains correctly sized diamond building, just render rotation
                        float rotationScale = (float)building.Bounds.Width / building.Texture.Width;
                        
                        spriteBatch.Draw(
                            building.Texture,
                            building.Position,
                            null,
                            Color.White,
                            building.Rotation,
                            building.Origin,
                            rotationScale, // Scale proportionally based on size calculated
                            SpriteEffects.None,
                            0f);
                    }
                }
            }
            
            // Draw center building
            if (centerBuilding != null && !centerBuilding.IsDestroyed)
            {
                if (Math.Abs(centerBuilding.Rotation) < 0.01f)
                {
                    // No rotation - use regular rendering
                    spriteBatch.Draw(centerBuilding.Texture, centerBuilding.Bounds, Color.White);
                }
                else
                {
                    // Use DiamondCentralScale applied over the base size
                    float rotationScale = (float)centerBuilding.Bounds.Width / centerBuilding.Texture.Width;
                    
                    spriteBatch.Draw(
                        centerBuilding.Texture,
                        centerBuilding.Position,
                        null,
                        Color.White,
                        centerBuilding.Rotation,
                        centerBuilding.Origin,
                        rotationScale, // Scale proportionally based on size calculated
                        SpriteEffects.None,
                        0f);
                }
            }
        }
    }
    
    /// <summary>
    /// Draws UI elements: the target label with its border
    /// </summary>
    private void DrawUI()
    {
        // Draw target label bitmap with green border
        if (targetLabelTextTexture != null)
        {
            // Green color #4BF100
            var greenBorder = new Color(75, 241, 0, 255); // 100% opacity green
            
            // Green border around target label
            if (uiTextures.ContainsKey("Pixel"))
            {
                Texture2D pixel = uiTextures["Pixel"];
                spriteBatch.Draw(pixel, new Rectangle(targetLabelInnerRect.X - 5, targetLabelInnerRect.Y - 5, targetLabelInnerRect.Width + TargetLabelPaddingX, 5), greenBorder);
                spriteBatch.Draw(pixel, new Rectangle(targetLabelInnerRect.X - 5, targetLabelInnerRect.Bottom, targetLabelInnerRect.Width + TargetLabelPaddingX, 5), greenBorder);
                spriteBatch.Draw(pixel, new Rectangle(targetLabelInnerRect.X - 5, targetLabelInnerRect.Y - 5, 5, targetLabelInnerRect.Height + TargetLabelPaddingX), greenBorder);
                spriteBatch.Draw(pixel, new Rectangle(targetLabelInnerRect.Right, targetLabelInnerRect.Y - 5, 5, targetLabelInnerRect.Height + TargetLabelPaddingX), greenBorder);
            }
            
            // Draw text within the label bounds
            Vector2 textPos = new Vector2(targetLabelInnerRect.X + TargetLabelPaddingX, targetLabelInnerRect.Y + 4);
            spriteBatch.Draw(targetLabelTextTexture, textPos, Color.White);
        }
        
    }
    
    
    /// <summary>
    /// Draws persistent feedback boxes (they stay visible even after test ends)
    /// </summary>
    private void DrawFeedbackBoxes()
    {
        DrawFeedbackBox(correctFeedbackBox);
        DrawFeedbackBox(incorrectFeedbackBox);
        DrawFeedbackBox(showCorrectAnswerBox);
    }
    
    /// <summary>
    /// Draws a single feedback box
    /// </summary>
    private void DrawFeedbackBox(FeedbackBox box)
    {
        // Inactive, fully faded or textureless boxes draw nothing. A failed text render therefore
        // hides the box entirely.
        if (!box.IsActive || box.Opacity <= 0 || box.TextTexture == null) return;
        
        // Calculate box size based on text size with padding
        int boxPadding = TargetLabelPaddingX;
        // Padding is 10 px on each side. For example, text 120x110 gives a 140x130 box centered on
        // Position, which sits 40 px above the building center.
        int boxWidth = (int)box.TextSize.X + boxPadding * 2;
        int boxHeight = (int)box.TextSize.Y + boxPadding * 2;
                          
        Rectangle boxRect = new Rectangle(
            (int)(box.Position.X - boxWidth / 2),
            (int)(box.Position.Y - boxHeight / 2),
            boxWidth,
            boxHeight);
        
        // Draw colored border (green or red)
        if (uiTextures.ContainsKey("Pixel"))
        {
            Texture2D pixel = uiTextures["Pixel"];
            Color borderColor = new Color(box.BorderColor.R, box.BorderColor.G, box.BorderColor.B, 
                (byte)(255 * box.Opacity));
            
            // Draw 3px border
            int borderThickness = 3;
            
            // Top border
            spriteBatch.Draw(pixel, new Rectangle(boxRect.X, boxRect.Y, boxRect.Width, borderThickness), borderColor);
            // Bottom border
            spriteBatch.Draw(pixel, new Rectangle(boxRect.X, boxRect.Bottom - borderThickness, 
                boxRect.Width, borderThickness), borderColor);
            // Left border
            spriteBatch.Draw(pixel, new Rectangle(boxRect.X, boxRect.Y, borderThickness, boxRect.Height), borderColor);
            // Right border
            spriteBatch.Draw(pixel, new Rectangle(boxRect.Right - borderThickness, boxRect.Y, 
                borderThickness, boxRect.Height), borderColor);
        }
        
        // Draw text inside the box padding
        Vector2 textPos = new Vector2(
            boxRect.X + boxPadding,
            boxRect.Y + boxPadding);
            
        // Apply opacity to the text color
        Color textColor = new Color(255, 255, 255, (int)(255 * box.Opacity));
        spriteBatch.Draw(box.TextTexture, textPos, textColor);
    }

    /// <summary>
    /// Public method to show quit dialog
    /// </summary>
    public void ShowQuitDialog()
    {
        // Avoid reopening immediately after accepting/canceling.
        if (!isGameActive)
        {
            return;
        }

        // Open requests during the suppression window after a hide are ignored. Once the game is
        // inactive, nothing can reopen the dialog.
        if (DateTime.UtcNow < suppressBackRequestsUntilUtc)
        {
            return;
        }

        if (!isQuitDialogShown)
        {
            pauseStartedAt = gameTime?.TotalGameTime ?? TimeSpan.Zero;
        }

        isQuitDialogShown = true;
        // Pausing stops Update after input handling, so the reaction timer start, the feedback
        // countdown and the animations all freeze while the dialog is open.
        isPaused = true;
    }
    
    /// <summary>
    /// Hides quit dialog
    /// </summary>
    private void HideQuitDialog()
    {
        if (isQuitDialogShown && gameTime != null)
        {
            // Time spent with the dialog open is excluded from the current reaction time.
            reactionStartTime += gameTime.TotalGameTime - pauseStartedAt;
        }

        isQuitDialogShown = false;
        isPaused = false;
        // After the dialog is hidden, ShowQuitDialog refuses to reopen for 180 ms. This stops the
        // same key press, seen by another input path, from bringing it straight back.
        suppressBackRequestsUntilUtc = DateTime.UtcNow.AddMilliseconds(180);
    }

    /// <summary>
    /// Processes Esc/Del requests with a small debounce window to prevent duplicate toggles
    /// </summary>
    private void HandleBackNavigationRequest()
    {
        DateTime now = DateTime.UtcNow;
        // Esc, Delete and Backspace can reach this method both from HandleInput polling and from
        // the UI key events. A second call within 120 ms of the last handled one is dropped, so
        // one press cannot open and close the dialog in the same moment.
        if (now - lastBackKeyHandledAtUtc < BackKeyDebounceInterval)
        {
            return;
        }

        lastBackKeyHandledAtUtc = now;

        if (isQuitDialogShown)
        {
            HideQuitDialog();
            return;
        }

        ShowQuitDialog();
    }

    private void ConfirmQuitDialog()
    {
        OnNavigateBack?.Invoke();
    }

    /// <summary>
    /// Draws quit dialog using direct rendering
    /// </summary>
    private void DrawQuitDialog()
    {
        if (!uiTextures.ContainsKey("Pixel")) return;

        Texture2D pixelTexture = uiTextures["Pixel"];

        spriteBatch.Draw(pixelTexture, sceneBounds, new Color(0, 0, 0, 170));
        spriteBatch.Draw(pixelTexture, quitDialogBounds, new Color(30, 30, 30, 245));

        Color outerBorderColor = new Color(0x4B, 0xF1, 0x00, 0xFF);
        int outerBorderThickness = 4;
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogBounds.X, quitDialogBounds.Y, quitDialogBounds.Width, outerBorderThickness), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogBounds.X, quitDialogBounds.Bottom - outerBorderThickness, quitDialogBounds.Width, outerBorderThickness), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogBounds.X, quitDialogBounds.Y, outerBorderThickness, quitDialogBounds.Height), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogBounds.Right - outerBorderThickness, quitDialogBounds.Y, outerBorderThickness, quitDialogBounds.Height), outerBorderColor);

        if (quitDialogTitleTexture != null)
        {
            Vector2 titlePos = new Vector2(
                quitDialogBounds.Center.X - quitDialogTitleTexture.Width / 2f,
                quitDialogBounds.Y + 36);
            spriteBatch.Draw(quitDialogTitleTexture, titlePos, Color.White);
        }

        if (quitDialogMessageTexture != null)
        {
            Vector2 messagePos = new Vector2(
                quitDialogBounds.Center.X - quitDialogMessageTexture.Width / 2f,
                quitDialogBounds.Y + 120);
            spriteBatch.Draw(quitDialogMessageTexture, messagePos, Color.White);
        }

        spriteBatch.Draw(pixelTexture, quitDialogAcceptButtonBounds, new Color(0xC9, 0x16, 0x00, 230));
        if (quitDialogAcceptTextTexture != null)
        {
            Vector2 acceptPos = new Vector2(
                quitDialogAcceptButtonBounds.Center.X - quitDialogAcceptTextTexture.Width / 2f,
                quitDialogAcceptButtonBounds.Center.Y - quitDialogAcceptTextTexture.Height / 2f);
            spriteBatch.Draw(quitDialogAcceptTextTexture, acceptPos, Color.White);
        }

        spriteBatch.Draw(pixelTexture, quitDialogCancelButtonBounds, new Color(0x3C, 0x3C, 0x3C, 230));
        if (quitDialogCancelTextTexture != null)
        {
            Vector2 cancelPos = new Vector2(
                quitDialogCancelButtonBounds.Center.X - quitDialogCancelTextTexture.Width / 2f,
                quitDialogCancelButtonBounds.Center.Y - quitDialogCancelTextTexture.Height / 2f);
            spriteBatch.Draw(quitDialogCancelTextTexture, cancelPos, Color.White);
        }

        int thickness = 3;
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogAcceptButtonBounds.X, quitDialogAcceptButtonBounds.Y, quitDialogAcceptButtonBounds.Width, thickness), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogAcceptButtonBounds.X, quitDialogAcceptButtonBounds.Bottom - thickness, quitDialogAcceptButtonBounds.Width, thickness), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogAcceptButtonBounds.X, quitDialogAcceptButtonBounds.Y, thickness, quitDialogAcceptButtonBounds.Height), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogAcceptButtonBounds.Right - thickness, quitDialogAcceptButtonBounds.Y, thickness, quitDialogAcceptButtonBounds.Height), outerBorderColor);

        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogCancelButtonBounds.X, quitDialogCancelButtonBounds.Y, quitDialogCancelButtonBounds.Width, thickness), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogCancelButtonBounds.X, quitDialogCancelButtonBounds.Bottom - thickness, quitDialogCancelButtonBounds.Width, thickness), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogCancelButtonBounds.X, quitDialogCancelButtonBounds.Y, thickness, quitDialogCancelButtonBounds.Height), outerBorderColor);
        spriteBatch.Draw(pixelTexture, new Rectangle(quitDialogCancelButtonBounds.Right - thickness, quitDialogCancelButtonBounds.Y, thickness, quitDialogCancelButtonBounds.Height), outerBorderColor);
    }

    private void HandleQuitDialogPointerPressed(Point position)
    {
        if (quitDialogAcceptButtonBounds.Contains(position))
        {
            ConfirmQuitDialog();
        }
        else if (quitDialogCancelButtonBounds.Contains(position))
        {
            HideQuitDialog();
        }
    }

    /// <summary>
    /// Handles pointer pressed event from UI using direct XNA hit testing
    /// </summary>
    public void HandlePointerPressed(Point position)
    {
        if (!isGameActive)
        {
            return;
        }

        // While the dialog is open, pointer presses only test the two buttons. A click elsewhere
        // does nothing.
        if (isQuitDialogShown)
        {
            HandleQuitDialogPointerPressed(position);
            return;
        }

        if (isPaused || showingReaction)
        {
            return;
        }

        // Check clicks within camera view buildings
        if (cameraViewBounds.Contains(position))
        {
            for (int i = 0; i < targetBuildings.Count; i++)
            {
                // This path tests the axis-aligned Bounds directly and checks only buildings
                // inside the camera view. It does not use the rotation-aware IsPointInBuilding.
                if (targetBuildings[i].Bounds.Contains(position))
                {
                    ProcessTargetSelection(targetBuildings[i].Index);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Handles pointer moved event from UI
    /// </summary>
    public void HandlePointerMoved(Point position)
    {
    }

    /// <summary>
    /// Handles key press event from UI (legacy Xna.Keys path)
    /// </summary>
    public void HandleKeyPress(Keys key)
    {
        // Check for Enter key first (separate from the switch to avoid conflicts)
        if (key == Keys.Enter || key == Keys.Space)
        {
            if (isQuitDialogShown)
            {
                ConfirmQuitDialog();
                return;
            }
        }

        switch (key)
        {
            case Keys.Escape:
            case Keys.Delete:
            case Keys.Back:
                HandleBackNavigationRequest();
                break;
        }
    }

    /// <summary>
    /// Handles key press from virtual key (Windows.System.VirtualKey)
    /// </summary>
    public void HandleVirtualKeyDown(Windows.System.VirtualKey key)
    {
        // Enter/Space confirm the quit dialog when it is shown
        if (key == Windows.System.VirtualKey.Enter || key == Windows.System.VirtualKey.Space)
        {
            if (isQuitDialogShown)
            {
                ConfirmQuitDialog();
                return;
            }
        }
        
        switch (key)
        {
            case Windows.System.VirtualKey.Escape:
            case Windows.System.VirtualKey.Delete:
            case Windows.System.VirtualKey.Back:
                HandleBackNavigationRequest();
                break;
        }
    }
    
    /// <summary>
    /// Cleans up resources
    /// </summary>
    public void Dispose()
    {
        // Dispose textures
        backgroundTexture?.Dispose();
        trackerViewBackground?.Dispose();
        northIndicatorTexture?.Dispose();
        pointerTexture?.Dispose();
        hellfireTexture?.Dispose();
        targetLabelTextTexture?.Dispose();
        quitDialogTitleTexture?.Dispose();
        quitDialogMessageTexture?.Dispose();
        quitDialogAcceptTextTexture?.Dispose();
        quitDialogCancelTextTexture?.Dispose();

        // Dispose feedback box textures
        correctFeedbackBox?.TextTexture?.Dispose();
        incorrectFeedbackBox?.TextTexture?.Dispose();
        showCorrectAnswerBox?.TextTexture?.Dispose();
        
        foreach (var texture in buildingTextures.Values)
        {
            texture?.Dispose();
        }
        
        foreach (var texture in diamondBuildingTextures.Values)
        {
            texture?.Dispose();
        }

        foreach (var texture in treeTextures.Values)
        {
            texture?.Dispose();
        }

        foreach (var texture in uiTextures.Values)
        {
            texture?.Dispose();
        }

        if (pointerTextures != null)
        {
            foreach (var texture in pointerTextures.Values)
            {
                texture?.Dispose();
            }
        }

        // Clean up animations
        animationSystem?.Clear();
        particleSystem?.Clear();
    }

    /// <summary>
    /// Private class for feedback box data
    /// </summary>
    private class FeedbackBox
    {
        public Rectangle Bounds { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Color BorderColor { get; set; }
        public float Opacity { get; set; }
        public bool IsActive { get; set; }
        public TimeSpan StartTime { get; set; }
        public Vector2 Position { get; set; }
        public Texture2D TextTexture { get; set; }
        public Vector2 TextSize { get; set; }
    }
}
