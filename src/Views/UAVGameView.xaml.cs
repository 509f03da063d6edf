/*
 * Wraps the GameHost game surface in a control that shows a target instruction label and passes
 * the host's results out to its caller. On load it hands the back and completion callbacks to the
 * host and gives it keyboard focus. A small set of keys is forwarded to the host from both the
 * preview and the bubbling key events, so keys still reach the game when a child control or
 * overlay has focus. Label text and visibility are always changed through the dispatcher queue.
 */
using System;
using Microsoft.UI.Input;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class UAVGameView : UserControl
    {
        private readonly Action onBackPressed;
        /// <summary>
        /// Optional; when null, finished results only update the label.
        /// </summary>
        private readonly Action<List<TargetData>>? onTestComplete;

        public string TargetInstructionText
        {
            // Reads and writes are null-safe, so before the label exists the getter returns an
            // empty string and the setter does nothing.
            get => TargetLabelTextBlock?.Text ?? string.Empty;
            set
            {
                if (TargetLabelTextBlock != null)
                {
                    TargetLabelTextBlock.Text = value;
                }
            }
        }

        public UAVGameView(Action onBackPressed, Action<List<TargetData>>? onTestComplete = null)
        {
            this.InitializeComponent();

            this.onBackPressed = onBackPressed;
            this.onTestComplete = onTestComplete;

            // Making the view a tab stop lets it take focus and so receive KeyDown.
            this.IsTabStop = true;
            this.KeyDown += OnKeyDown;
            this.PreviewKeyDown += OnPreviewKeyDown;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            TargetInstructionText = "Target The N. BLDG";

            // The instruction label starts hidden; SetTargetInstructionVisibility shows it.
            if (TargetLabelContainer != null)
            {
                TargetLabelContainer.Visibility = Visibility.Collapsed;
            }

            if (GameHost != null)
            {
                GameHost.OnBackPressed = onBackPressed;
                GameHost.OnTestComplete = HandleTestComplete;
                // The host's instruction updates are enqueued so the text block is changed on the
                // UI thread whichever thread the host calls from.
                GameHost.OnUpdateTargetInstruction = instruction =>
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        TargetInstructionText = instruction;
                    });
                };
                // Ensure the view can receive keyboard input so the MonoGame surface sees keys.
                DispatcherQueue.TryEnqueue(() => GameHost.Focus(FocusState.Programmatic));
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            GameHost?.ShowQuitDialog();
        }

        // Preview handler to catch keys even when focus is on child controls or overlays.
        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            TryForwardGameKey(e);
        }

        // Handle keys when routed through this view (e.g., when some child has focus).
        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            TryForwardGameKey(e);
        }

        private void TryForwardGameKey(KeyRoutedEventArgs e)
        {
            var key = e.Key;
            // Only Enter, Space, Back, Escape and Delete go to the host; every other key keeps its
            // normal routing.
            if (key == Windows.System.VirtualKey.Enter || key == Windows.System.VirtualKey.Space ||
                key == Windows.System.VirtualKey.Back || key == Windows.System.VirtualKey.Escape ||
                key == Windows.System.VirtualKey.Delete)
            {
                // The event is marked handled only when the host accepts the key, so rejected keys
                // still reach other handlers.
                if (GameHost?.TryHandleVirtualKey(e.Key) == true)
                {
                    e.Handled = true;
                }
            }
        }

        private void HandleTestComplete(List<TargetData> targetData)
        {
            // A null or empty list is ignored: neither the label nor onTestComplete is touched.
            if (targetData == null)
            {
                return;
            }

            if (targetData.Count == 0)
            {
                return;
            }

            // For example, 7 correct out of 10 targets sets the label to "Test Complete: 7/10".
            int correctCount = targetData.Count(t => t.IsCorrect);

            DispatcherQueue.TryEnqueue(() =>
            {
                TargetInstructionText = $"Test Complete: {correctCount}/{targetData.Count}";
            });

            // Unlike the label update, the caller's callback runs directly on the thread that
            // reported completion.
            onTestComplete?.Invoke(targetData);
        }

        public void UpdateTargetInstruction(string instruction)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                TargetInstructionText = instruction;
            });
        }

        public void SetTargetInstructionVisibility(bool isVisible)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (TargetLabelContainer != null)
                {
                    TargetLabelContainer.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            });
        }
    }
} // namespace AFOQTTBASPrep.Views
