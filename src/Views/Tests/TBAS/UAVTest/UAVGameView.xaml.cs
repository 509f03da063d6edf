/*
 * Wraps the GameHost control. On load it sets the opening instruction, collapses the label
 * container, wires the host's back, completion and instruction callbacks, and queues keyboard
 * focus onto the host. Every later text or visibility change is queued on the view's
 * DispatcherQueue instead of being applied directly. On completion it shows the score and forwards
 * the target list to onTestComplete.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest
{
    public sealed partial class UAVGameView : UserControl
    {
        private readonly Action onBackPressed;
        private readonly Action<List<TargetData>>? onTestComplete;

        public string TargetInstructionText
        {
            // While TargetLabelTextBlock is unavailable, reads return empty and writes are
            // ignored.
            get => TargetLabelTextBlock?.Text ?? string.Empty;
            set
            {
                if (TargetLabelTextBlock != null)
                    TargetLabelTextBlock.Text = value;
            }
        }

        public UAVGameView(Action onBackPressed, Action<List<TargetData>>? onTestComplete = null)
        {
            this.InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onTestComplete = onTestComplete;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Each load resets the text and hides the container; only
            // SetTargetInstructionVisibility shows it again.
            TargetInstructionText = "Target The N. BLDG";

            if (TargetLabelContainer != null)
                TargetLabelContainer.Visibility = Visibility.Collapsed;

            if (GameHost != null)
            {
                GameHost.OnBackPressed = onBackPressed;
                GameHost.OnTestComplete = HandleTestComplete;
                GameHost.OnUpdateTargetInstruction = instruction =>
                {
                    this.DispatcherQueue.TryEnqueue(() =>
                    {
                        TargetInstructionText = instruction;
                    });
                };

                // Focus is queued, so it is applied after the current load handler returns.
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    GameHost.Focus(FocusState.Programmatic);
                });
            }
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
        }

        private void OnBackClick(object? sender, RoutedEventArgs e)
        {
            // The back button only asks the host to show its quit dialog; leaving goes through
            // onBackPressed, which was handed to the host on load.
            GameHost?.ShowQuitDialog();
        }

        private void HandleTestComplete(List<TargetData> targetData)
        {
            // A null or empty list neither changes the text nor invokes onTestComplete.
            if (targetData == null) return;
            if (targetData.Count == 0) return;
    
            // For example, 3 correct out of 5 targets shows "Test Complete: 3/5"; onTestComplete
            // runs at once, without waiting for the queued text update.
            int correctCount = System.Linq.Enumerable.Count(targetData, t => t.IsCorrect);
    
            this.DispatcherQueue.TryEnqueue(() =>
            {
                TargetInstructionText = $"Test Complete: {correctCount}/{targetData.Count}";
            });
    
            onTestComplete?.Invoke(targetData);
        }

        public void UpdateTargetInstruction(string instruction)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                TargetInstructionText = instruction;
            });
        }

        public void SetTargetInstructionVisibility(bool isVisible)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                if (TargetLabelContainer != null)
                    TargetLabelContainer.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            });
        }
    }
}
