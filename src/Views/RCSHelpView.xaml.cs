/*
 * A help page that holds control help sections and a back button which invokes a callback given by
 * whoever creates the page. The constructor starts loading the mouse and keyboard explanation
 * images in the background and assigns each one to its section as it arrives.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSHelpView : UserControl
    {
        /// <summary>
        /// Supplied by the creator; if null, the back button does nothing.
        /// </summary>
        private readonly Action onBackPressed;

        public RCSHelpView(Action onBackPressed)
        {
            this.InitializeComponent();
            this.onBackPressed = onBackPressed;
            // LoadHelpImages is async void, so the constructor returns before the images load and
            // they appear later.
            LoadHelpImages();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            onBackPressed?.Invoke();
        }

        private async void LoadHelpImages()
        {
            // Each image has its own try, so a failed mouse image still lets the keyboard image
            // load.
            try
            {
                // Load mouse control helper image
                var mouseImage = await SpecialAssetLoader.LoadPackagedImageAsync("ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/Mouse/rc_simulator_mouse_explanation_image.png");
                // A null result leaves the section's ImageSource unchanged.
                if (mouseImage != null)
                {
                    MouseControlSection.ImageSource = mouseImage;
                }
            }
            catch (Exception)
            {
                // Silently handle missing images
            }

            try
            {
                // Load keyboard control helper image
                var keyboardImage = await SpecialAssetLoader.LoadPackagedImageAsync("ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/Keyboard/rc_simulator_keyboard_explanation_image.png");
                if (keyboardImage != null)
                {
                    KeyboardControlSection.ImageSource = keyboardImage;
                }
            }
            catch (Exception)
            {
                // Silently handle missing images
            }
        }
    }
}
