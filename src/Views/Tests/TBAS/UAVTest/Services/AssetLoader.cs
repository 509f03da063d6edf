/*
 * Loads image files as Texture2D objects on the GraphicsDevice passed to Initialize and caches
 * each result under the path string the caller passed. LoadTexture does the core work. It tries a
 * rooted path as-is, otherwise probes several Assets folders, prefers an encrypted copy reported
 * by SecureContentManager over a plain file, and returns null on any failure. The batch loaders
 * build dictionaries or frame arrays from fixed file-name patterns and skip textures that fail to
 * load. Initialize must run first; until then every loader and CreateSolidColorTexture returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using Microsoft.Xna.Framework.Graphics;
using AFOQTTBASPrep.Services;
using Color = Microsoft.Xna.Framework.Color;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

/// <summary>
/// Handles loading and caching of game assets (textures, images, etc.)
/// </summary>
public static class AssetLoader
{
    /// <summary>
    /// Keyed by the exact string passed to LoadTexture, not by the resolved file path, so a
    /// relative path and an equivalent rooted path are cached separately. All callers share it, and
    /// ClearCache disposes its textures.
    /// </summary>
    private static Dictionary<string, Texture2D> textureCache = new();
    /// <summary>
    /// Set by Initialize; while null, every load returns null.
    /// </summary>
    private static GraphicsDevice? graphicsDevice;

    /// <summary>
    /// Initialize the asset loader with graphics device
    /// </summary>
    public static void Initialize(GraphicsDevice device)
    {
        graphicsDevice = device;
        // Emptying the cache on re-initialization keeps textures created on a previous device from
        // being returned for the new one.
        textureCache.Clear();
    }

    /// <summary>
    /// Load a texture from Assets folder
    /// </summary>
    public static async Task<Texture2D?> LoadTextureAsync(string relativePath)
    {
        if (graphicsDevice == null) return null;

        // A cache hit returns without queuing work. A miss runs LoadTexture on a thread-pool
        // thread, and LoadTexture checks the cache again before loading.
        if (textureCache.ContainsKey(relativePath))
            return textureCache[relativePath];

        // Load on background thread
        return await Task.Run(() => LoadTexture(relativePath));
    }

    /// <summary>
    /// Load a texture synchronously (for use in Initialize)
    /// </summary>
    public static Texture2D? LoadTexture(string relativePath)
    {
        if (graphicsDevice == null) return null;

        if (textureCache.ContainsKey(relativePath))
            return textureCache[relativePath];

        string? filePath = null;
        try
        {
            // Rooted paths are tried as-is first: an encrypted copy is decoded from memory, then a
            // plain file is read. If neither exists, control falls through to the search below.
            // Path.Combine discards earlier segments when a later one is rooted, so each candidate
            // then equals the rooted path itself.
            if (Path.IsPathRooted(relativePath))
            {
                if (SecureContentManager.EncryptedFileExists(relativePath))
                {
                    var decryptedData = SecureContentManager.DecryptBytesAsync(relativePath).GetAwaiter().GetResult();
                    // Null or empty decrypted data skips to the plain-file check instead of
                    // failing.
                    if (decryptedData != null && decryptedData.Length > 0)
                    {
                        using (var ms = new MemoryStream(decryptedData))
                        {
                            Texture2D texture = Texture2D.FromStream(graphicsDevice, ms);
                            textureCache[relativePath] = texture;
                            return texture;
                        }
                    }
                }

                if (File.Exists(relativePath))
                {
                    using (var stream = File.OpenRead(relativePath))
                    {
                        Texture2D texture = Texture2D.FromStream(graphicsDevice, stream);
                        textureCache[relativePath] = texture;
                        return texture;
                    }
                }
            }

            // Candidates are probed in order and the first hit wins: the package install folder,
            // the app base directory, the working directory, then three levels above the base
            // directory. For example, "TBAS/UAV/Pointers/Image.png" gives
            // <base>/Assets/TBAS/UAV/Pointers/Image.png as the second candidate.
            List<string> searchPaths = new();
            try
            {
                // Package.Current throws when the app runs without package identity. The catch
                // leaves that candidate out, and the other three are still searched.
                string packagePath = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
                searchPaths.Add(Path.Combine(packagePath, "Assets", relativePath));
            }
            catch
            {
                // ignore package path lookup failure
            }

            searchPaths.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", relativePath));
            searchPaths.Add(Path.Combine(Directory.GetCurrentDirectory(), "Assets", relativePath));
            searchPaths.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Assets", relativePath));

            foreach (string candidatePath in searchPaths)
            {
                // GetFullPath collapses the ".." segments, so both existence checks see a
                // canonical path.
                string normalized = Path.GetFullPath(candidatePath);
                if (SecureContentManager.EncryptedFileExists(normalized))
                {
                    filePath = normalized;
                    break;
                }

                if (File.Exists(normalized))
                {
                    filePath = normalized;
                    break;
                }
            }

            // No candidate matched, so null is returned and nothing is cached; a later call
            // searches again.
            if (filePath == null)
            {
                return null;
            }

            // An encrypted copy found at filePath is preferred. If its decrypted data is empty,
            // the plain file at that path is opened next, and File.OpenRead throws into the catch
            // when that file does not exist.
            if (SecureContentManager.EncryptedFileExists(filePath))
            {
                var decryptedData = SecureContentManager.DecryptBytesAsync(filePath).GetAwaiter().GetResult();
                if (decryptedData != null && decryptedData.Length > 0)
                {
                    using (var ms = new MemoryStream(decryptedData))
                    {
                        Texture2D texture = Texture2D.FromStream(graphicsDevice, ms);
                        textureCache[relativePath] = texture;
                        return texture;
                    }
                }
            }

            using (var stream = File.OpenRead(filePath))
            {
                Texture2D texture = Texture2D.FromStream(graphicsDevice, stream);
                textureCache[relativePath] = texture;
                return texture;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Load all building textures (main buildings and destroyed versions)
    /// </summary>
    public static Dictionary<int, Texture2D> LoadBuildingTextures()
    {
        // Keys 1–9 hold Building1–Building9, key 105 holds the side view, and keys from 10 upward
        // hold the destroyed variants.
        var buildings = new Dictionary<int, Texture2D>();

        // Load main buildings
        for (int i = 1; i <= 9; i++)
        {
            var texture = LoadTexture($"TBAS/UAV/Buildings/Building{i}.png");
            if (texture != null)
                buildings[i] = texture;
        }

        // Load special loading texture
        var specialTexture = LoadTexture("TBAS/UAV/Buildings/Building5Side.png");
        if (specialTexture != null)
            buildings[105] = specialTexture; // Special index for loading

        // Load destroyed building textures
        string[] destroyedTextures = new[]
        {
            "building_bottom_left_30.png",
            "building_bottom_left_60.png",
            "building_bottom_right_30.png",
            "building_bottom_right_60.png",
            "building_top_left_30.png",
            "building_top_left_60.png",
            "building_top_right_30.png",
            "building_top_right_60.png",
            "building5_30.png"
        };

        // The index advances only on a successful load, so keys stay contiguous. If
        // building_bottom_left_60.png is missing, building_bottom_right_30.png takes key 11
        // instead of 12. With all nine files present, keys run from 10 to 18.
        int destroyedIndex = 10;
        foreach (var filename in destroyedTextures)
        {
            var texture = LoadTexture($"TBAS/UAV/Buildings/{filename}");
            if (texture != null)
                buildings[destroyedIndex++] = texture;
        }

        return buildings;
    }

    /// <summary>
    /// Load building destruction animation frames
    /// </summary>
    public static Texture2D[] LoadBuildingDestructionFrames(int buildingIndex, Offset offset)
    {
        var frames = new List<Texture2D>();

        // Different offset types have different folder structures
        string offsetFolder = offset switch
        {
            Offset.Cardinal => "Cardinal",
            Offset.FourtyFive => "Cardinal", // Use Cardinal folder
            Offset.Thirty => "Thirty",
            Offset.Sixty => "Sixty",
            _ => "Cardinal"
        };

        // Load up to 15 frames - stop when file doesn't exist
        for (int frameNum = 0; frameNum < 15; frameNum++)
        {
            // Thirty and Sixty file names start with lowercase "building" and embed the angle.
            string filename = offset switch
            {
                Offset.Cardinal or Offset.FourtyFive => $"Building{buildingIndex}Destruction_{frameNum}.png",
                Offset.Thirty => $"building{buildingIndex}_30_Destruction_{frameNum}.png",
                Offset.Sixty => $"building{buildingIndex}_60_Destruction_{frameNum}.png",
                _ => $"Building{buildingIndex}Destruction_{frameNum}.png"
            };

            var frameTexture = LoadTexture($"TBAS/UAV/Buildings/Destruction/Building{buildingIndex}/{offsetFolder}/{filename}");
            if (frameTexture != null)
                frames.Add(frameTexture);
            else
                break;
        }

        // If no frames were loaded, generate procedural destruction effect
        if (frames.Count == 0)
        {
            // Create a procedural destruction animation with fire/smoke effect
            // Generate 8 frames that simulate a building being destroyed
            for (int frameNum = 0; frameNum < 8; frameNum++)
            {
                // Create a texture that shows a fire/smoke effect
                float opacity = 1.0f - ((float)frameNum / 7.0f); // Fade from 1.0 to 0.0
                // Alpha falls linearly across the 8 frames: frame 0 gives 255, frame 3 gives
                // (int)(255 × 0.571) = 145, and frame 7 gives 0.
                Color fireColor = new Color(255, 100, 0, (int)(255 * opacity)); // Orange fire
                var frameTexture = CreateSolidColorTexture(fireColor, 128, 128);
                frames.Add(frameTexture!);
            }
        }

        return frames.ToArray();
    }

    /// <summary>
    /// Load pointer textures for all 5-degree increments
    /// </summary>
    public static Dictionary<int, Texture2D> LoadPointerTextures()
    {
        // Keys are angles in degrees, plus -1 for the default image. Only the 17 listed angles are
        // attempted.
        var pointers = new Dictionary<int, Texture2D>();

        // Load for all 5-degree increments (0-360)
        var angles = new[] { 0, 30, 45, 60, 90, 120, 135, 150, 180, 210, 225, 240, 270, 300, 315, 330, 360 };

        foreach (var angle in angles)
        {
            // D3 pads to three digits, so 30 becomes "030" and 0 becomes "000". Angle 360 maps to
            // the unsuffixed file name.
            var filename = angle == 360 ? "tracker_long_tgt_pointer.png" : $"tracker_long_tgt_pointer_{angle:D3}.png";
            var texture = LoadTexture($"TBAS/UAV/Pointers/Tracker/{filename}");
            if (texture != null)
                pointers[angle] = texture;
        }

        // Also load default pointer image
        var defaultPointer = LoadTexture("TBAS/UAV/Pointers/Image.png");
        if (defaultPointer != null)
            pointers[-1] = defaultPointer; // Special index for default

        return pointers;
    }

    /// <summary>
    /// Clear all cached assets to free up memory
    /// </summary>
    public static void ClearCache()
    {
        // Every cached texture is disposed, so any texture a loader handed out earlier becomes
        // unusable after this call.
        foreach (var texture in textureCache.Values)
        {
            texture?.Dispose();
        }
        textureCache.Clear();
    }

    /// <summary>
    /// Create a solid color texture (useful for overlays and fallbacks)
    /// </summary>
    public static Texture2D? CreateSolidColorTexture(Color color, int width = 1, int height = 1)
    {
        if (graphicsDevice == null) return null;

        // Fills width × height pixels with one color; the defaults give a 1×1 texture. Each call
        // returns a new texture that is not cached, so ClearCache does not dispose it.
        var texture = new Texture2D(graphicsDevice, width, height);
        Color[] colorData = new Color[width * height];
        for (int i = 0; i < colorData.Length; i++)
            colorData[i] = color;
        texture.SetData(colorData);
        return texture;
    }
}
