/*
 * Shows a leave-confirmation dialog for the full AFOQT flow and a notice when saving a section
 * fails. ConfirmLeaveAsync builds its own content and button row instead of using ContentDialog's
 * built-in buttons. It borrows the button styles from the app's SubtleContentDialogStyle setters
 * so the custom buttons match the dialog's own. The choice travels through captured locals:
 * Resolve records the first choice and hides the dialog, and the method returns it once ShowAsync
 * finishes. Both methods return without showing anything when no XamlRoot is given.
 */
using System.Threading.Tasks;
namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Standard two-button leave confirmation for the full AFOQT instruction flow.
    /// </summary>
    public static class FullAfoqtLeaveDialog
    {
        private const double ContentMaxWidth = 480;

        /// <summary>
        /// Asks the examinee whether to leave. Returns true when they confirm leaving;
        /// false when they choose to keep going. Enter, Esc and Space map to keep going.
        /// </summary>
        public static async Task<bool> ConfirmLeaveAsync(
            global::Microsoft.UI.Xaml.XamlRoot xamlRoot,
            string bodyText)
        {
            // With no root, nothing is shown and the result is false, the same as choosing to keep
            // going.
            if (xamlRoot is null)
            { return false; }
            var dialogStyle = global::Microsoft.UI.Xaml.Application.Current.Resources["SubtleContentDialogStyle"]
                as global::Microsoft.UI.Xaml.Style;
            // Either style is null when the dialog style has no matching setter, and the button
            // then keeps its default look.
            var primaryStyle = ResolveDialogButtonStyle(dialogStyle, global::Microsoft.UI.Xaml.Controls.ContentDialog.PrimaryButtonStyleProperty);
            var secondaryStyle = ResolveDialogButtonStyle(dialogStyle, global::Microsoft.UI.Xaml.Controls.ContentDialog.SecondaryButtonStyleProperty);

            var iconImage = new global::Microsoft.UI.Xaml.Controls.Image
            {
                Width = 48,
                Height = 48,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Source = new global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new global::System.Uri("ms-appx:///Assets/Wings.png")),
            };
            var heading = new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Leave this run?",
                FontSize = 18,
                FontWeight = global::Microsoft.UI.Text.FontWeights.SemiBold,
                FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily("Times New Roman"),
                TextAlignment = global::Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
            };
            var headerStack = new global::Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
            headerStack.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center;
            headerStack.Children.Add(iconImage);
            headerStack.Children.Add(heading);

            var bodyTextBlock = new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = bodyText ?? string.Empty,
                TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                TextAlignment = global::Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
                FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily("Times New Roman"),
                FontSize = 15,
            };

            // leaveChosen starts false, so a dialog closed without Resolve reports keep going.
            // choiceMade makes the first choice final.
            var leaveChosen = false;
            var choiceMade = false;
            // Declared before Resolve so the local function can capture it. It stays null until
            // the dialog exists.
            global::Microsoft.UI.Xaml.Controls.ContentDialog? dialogRef = null;
            global::Microsoft.UI.Xaml.Controls.Button? keepGoingButton = null;

            // Later calls are ignored. For example, a key press arriving after a Leave click
            // cannot flip the result back to false.
            void Resolve(bool leave)
            {
                if (choiceMade)
                { return; }
                choiceMade = true;
                leaveChosen = leave;
                dialogRef?.Hide();
            }

            keepGoingButton = new global::Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Keep going",
                Style = primaryStyle,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
            };
            var leaveButton = new global::Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Leave",
                Style = secondaryStyle,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
            };

            keepGoingButton.Click += (_, _) => Resolve(false);
            leaveButton.Click += (_, _) => Resolve(true);

            // Leave sits on the left and Keep going on the right.
            var buttonRow = new global::Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = global::Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Margin = new global::Microsoft.UI.Xaml.Thickness(0, 8, 0, 0),
                Children =
                {
                    leaveButton,
                    keepGoingButton,
                },
            };

            var panel = new global::Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
            panel.MaxWidth = ContentMaxWidth;
            panel.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center;
            panel.Children.Add(headerStack);
            panel.Children.Add(bodyTextBlock);
            panel.Children.Add(buttonRow);

            var dialog = new global::Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = string.Empty,
                Content = panel,
                XamlRoot = xamlRoot,
                RequestedTheme = global::Microsoft.UI.Xaml.ElementTheme.Light,
                Style = dialogStyle ?? global::Microsoft.UI.Xaml.Application.Current.Resources["SubtleContentDialogStyle"] as global::Microsoft.UI.Xaml.Style,
            };
            dialogRef = dialog;
            // Set on this dialog's own Resources, so the wider cap applies only to this dialog.
            dialog.Resources["ContentDialogMaxWidth"] = 528d;

            // PreviewKeyDown tunnels to the dialog before the focused button sees the key. Suppose
            // the user tabs to Leave and presses Enter: the key is marked handled, so Leave never
            // clicks, and Resolve(false) keeps going. Escape is taken over the same way.
            void SuppressRouted(object sender, global::Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
            {
                if (e.Key is global::Windows.System.VirtualKey.Enter or global::Windows.System.VirtualKey.Escape or global::Windows.System.VirtualKey.Space)
                {
                    e.Handled = true;
                    Resolve(false);
                }
            }

            dialog.PreviewKeyDown += SuppressRouted;
            // Focus starts on Keep going.
            dialog.Opened += (_, _) => keepGoingButton.Focus(global::Microsoft.UI.Xaml.FocusState.Programmatic);

            // Completes once Resolve hides the dialog. leaveChosen is read only after that.
            await dialog.ShowAsync();
            return leaveChosen;
        }

        /// <summary>
        /// Looks through the style's own Setters in order and returns the first Setter for the
        /// given property whose value is a Style. Entries that are not plain Setters are skipped.
        /// Any BasedOn style is not searched, and null comes back when nothing matches.
        /// </summary>
        private static global::Microsoft.UI.Xaml.Style? ResolveDialogButtonStyle(
            global::Microsoft.UI.Xaml.Style? dialogStyle,
            global::Microsoft.UI.Xaml.DependencyProperty property)
        {
            if (dialogStyle is null)
            { return null; }

            foreach (var setterBase in dialogStyle.Setters)
            {
                if (setterBase is not global::Microsoft.UI.Xaml.Setter setter)
                { continue; }
                if (setter.Property != property)
                { continue; }
                if (setter.Value is global::Microsoft.UI.Xaml.Style buttonStyle)
                { return buttonStyle; }
            }

            return null;
        }

        /// <summary>
        /// Standard notice when a full-AFOQT section could not be saved.
        /// </summary>
        public static async Task ShowSaveFailedAsync(global::Microsoft.UI.Xaml.XamlRoot xamlRoot)
        {
            // With no root, the notice is skipped silently.
            if (xamlRoot is null)
            { return; }
            // A single OK close button. Awaiting ShowAsync makes the caller resume only after the
            // notice is dismissed.
            await new global::Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Could not save",
                Content = new global::Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = "This section could not be saved. Sections finished before it are still saved on this device.",
                    TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                    FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily("Times New Roman"),
                    FontSize = 15,
                },
                CloseButtonText = "OK",
                XamlRoot = xamlRoot,
                RequestedTheme = global::Microsoft.UI.Xaml.ElementTheme.Light,
                Style = global::Microsoft.UI.Xaml.Application.Current.Resources["SubtleContentDialogStyle"] as global::Microsoft.UI.Xaml.Style,
            }.ShowAsync();
        }
    }
}
