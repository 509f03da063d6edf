/*
 * A help page of UAV help sections, each given an image from the app's TBAS asset folder. The
 * constructor stores a back callback and starts loading four images without awaiting them, so the
 * view appears before its images. LoadImageSafelyAsync finds a file by base name, first trying the
 * supported extensions in order, then a case-insensitive scan of the folder. It passes the match
 * as an ms-appx URI to SpecialAssetLoader and returns null instead of throwing. CycleImagesAsync
 * steps a section through one of the name lists and wraps at the end.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class UAVHelpView : UserControl
    {
        /// <summary>
        /// May be null, in which case OnBackClick does nothing.
        /// </summary>
        private readonly Action onBackPressed;
        
        // Carousel image lists
        private readonly List<string> trackerViewImages = new List<string>
        {
            "tracker_view_north_image.png",
            "tracker_view_east_image.png",
            "tracker_view_north_west_image.png"
        };
        
        private readonly List<string> cameraViewImages = new List<string>
        {
            "camera_view_example_image1.png",
            "camera_view_example_image2.png"
        };
        
        private readonly List<string> exampleQuestionImages = new List<string>
        {
            "uav_example_question_1.png",
            "uav_example_question_2.png"
        };

        public UAVHelpView(Action onBackPressed)
        {
            InitializeComponent();
            this.onBackPressed = onBackPressed;
            
            // Load images
            _ = LoadHelpImagesAsync();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            onBackPressed?.Invoke();
        }

        private async Task LoadHelpImagesAsync()
        {
            // Each image is optional; a failure for one does not stop the others
            try
            {
                // Load tracker view image (using NorthWest image as default)
                var trackerImage = await LoadImageSafelyAsync("tracker_view_north_west_image.png");
                // Null means no matching file was found or loading failed, and the section keeps
                // its current image.
                if (trackerImage != null)
                {
                    TrackerViewSection.ImageSource = trackerImage;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Load camera view image (using first image as default)
                var cameraImage = await LoadImageSafelyAsync("camera_view_example_image1.png");
                if (cameraImage != null)
                {
                    CameraViewSection.ImageSource = cameraImage;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Load offset diagram image
                var offsetImage = await LoadImageSafelyAsync("pbm_uav_new_offsets_image.png");
                if (offsetImage != null)
                {
                    OffsetsSection.ImageSource = offsetImage;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Load example question image
                var exampleImage = await LoadImageSafelyAsync("pbm_uav_nnw_example_image.png");
                if (exampleImage != null)
                {
                    TargetingProcessSection.ImageSource = exampleImage;
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task<ImageSource> LoadImageSafelyAsync(string imagePath)
        {
            try
            {
                // Look in the TBAS asset folder with each supported extension
                string imageNameWithoutExt = Path.GetFileNameWithoutExtension(imagePath);
                string[] localSearchFolders = new string[]
                {
                    Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets", "Syllabus", "TBAS")
                };

                // Order sets precedence, so if both a .png and a .jpg share the name, the .png is
                // returned.
                string[] supportedExtensions = new string[] { ".png", ".jpg", ".jpeg", ".webp" };

                foreach (var folderPath in localSearchFolders)
                {
                    if (Directory.Exists(folderPath))
                    {
                        // Try with each extension
                        foreach (var ext in supportedExtensions)
                        {
                            string imageFileName = imageNameWithoutExt + ext;
                            string fullImagePath = Path.Combine(folderPath, imageFileName);
                            
                            // A file counts as found if it exists as is or if
                            // SecureContentManager.EncryptedFileExists reports it; in both cases
                            // the plain path is what gets loaded.
                            if (File.Exists(fullImagePath) || SecureContentManager.EncryptedFileExists(fullImagePath))
                            {
                                // Load from package
                                string relativePath = fullImagePath.Substring(AppContext.BaseDirectory.Length).Replace("\\", "/");
                                return await SpecialAssetLoader.LoadPackagedImageAsync($"ms-appx:///{relativePath}");
                            }
                        }
                        
                        // If still not found, try checking all files in the folder by name
                        try
                        {
                            // Fallback that compares base name and extension without regard to
                            // case, so a file named like "X.PNG" still matches a request for
                            // "x.png".
                            string[] allFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly);
                            string lowerImageName = imageNameWithoutExt.ToLowerInvariant();
                            
                            foreach (var filePath in allFiles)
                            {
                                string fileName = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
                                string fileExt = Path.GetExtension(filePath).ToLowerInvariant();
                                
                                if (fileName == lowerImageName && Array.Exists(supportedExtensions, ext => ext == fileExt))
                                {
                                    string relativePath = filePath.Substring(AppContext.BaseDirectory.Length).Replace("\\", "/");
                                    return await SpecialAssetLoader.LoadPackagedImageAsync($"ms-appx:///{relativePath}");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore errors when trying to list directory files
                        }
                    }
                }

                // Reached when the folder is missing or holds no file with the wanted name and a
                // supported extension.
                return null;
            }
            catch (Exception)
            {
                // Any exception, including one from SpecialAssetLoader, comes back as null, so
                // callers only need a null check.
                return null;
            }
        }

        private async Task<int> CycleImagesAsync(UAVHelpSection section, List<string> imageList, int currentIndex)
        {
            // A null or empty list returns 0 and leaves the section untouched.
            if (imageList == null || imageList.Count == 0)
                return 0;

            // Wraps around, e.g. with the three tracker images, index 2 advances to 0; the caller
            // passes the returned index back in as currentIndex on the next call.
            int nextIndex = (currentIndex + 1) % imageList.Count;
            var nextImage = await LoadImageSafelyAsync(imageList[nextIndex]);
            
            if (nextImage != null && section != null)
            {
                // If the next image fails to load, the section keeps its old image but the index
                // still advances, so that entry is skipped this round.
                section.ImageSource = nextImage;
            }

            return nextIndex;
        }
    }
}
