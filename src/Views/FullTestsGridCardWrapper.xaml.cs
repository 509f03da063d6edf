/*
 * Shows the one card of a Full Tests grid cell that matches Item.Kind. The four Visibility
 * properties have no change notification, so a new Item triggers Bindings.Update to re-read them
 * all. Continue events from the inner paused cards are raised again on this wrapper, with the
 * inner card as sender.
 */
using System;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// One cell of the User Progress Full Tests grid: shows the paused or completed AFOQT/TBAS card
    /// that matches Item.Kind. Continue taps are passed on with the inner paused card as sender.
    /// </summary>
    public sealed partial class FullTestsGridCardWrapper : UserControl
    {
        /// <summary>
        /// Defaults to null, which collapses all four cards.
        /// </summary>
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register(
                nameof(Item),
                typeof(FullTestsGridItem),
                typeof(FullTestsGridCardWrapper),
                new PropertyMetadata(null, OnItemChanged));

        public FullTestsGridItem Item
        {
            get => (FullTestsGridItem)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        public event EventHandler? PausedAfoqtContinueRequested;
        public event EventHandler? PausedTbasContinueRequested;

        /// <summary>
        /// These are recomputed on each read; OnItemChanged is what makes the bindings read them
        /// again after Item changes.
        /// </summary>
        public Visibility PausedAfoqtVisibility => VisibleFor(FullTestsGridItemKind.PausedAfoqt);
        public Visibility PausedTbasVisibility => VisibleFor(FullTestsGridItemKind.PausedTbas);
        public Visibility CompletedAfoqtVisibility => VisibleFor(FullTestsGridItemKind.CompletedAfoqt);
        public Visibility CompletedTbasVisibility => VisibleFor(FullTestsGridItemKind.CompletedTbas);

        public FullTestsGridCardWrapper()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Exactly one card is visible when Item is set, and none when it is null.
        /// </summary>
        private Visibility VisibleFor(FullTestsGridItemKind kind)
            => Item != null && Item.Kind == kind ? Visibility.Visible : Visibility.Collapsed;

        private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FullTestsGridCardWrapper wrapper)
            {
                wrapper.Bindings.Update();
            }
        }

        private void OnPausedAfoqtContinueRequested(object? sender, EventArgs e)
        {
            // The sender is always the inner PausedAfoqtCard, whatever sender the inner event
            // used; the event args are passed on unchanged.
            PausedAfoqtContinueRequested?.Invoke(PausedAfoqtCard, e);
        }

        private void OnPausedTbasContinueRequested(object? sender, EventArgs e)
        {
            PausedTbasContinueRequested?.Invoke(PausedTbasCard, e);
        }
    }
}
