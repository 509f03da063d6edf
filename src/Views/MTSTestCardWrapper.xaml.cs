using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Shows an MTS result as the practice card, or as the full-run card when the row is a full run.
    /// </summary>
    public sealed partial class MTSTestCardWrapper : UserControl
    {
        public static readonly DependencyProperty MTSTestDataProperty =
            DependencyProperty.Register(
                nameof(MTSTestData),
                typeof(MTSTestData),
                typeof(MTSTestCardWrapper),
                new PropertyMetadata(null, OnMTSTestDataChanged));

        public MTSTestData MTSTestData
        {
            get => (MTSTestData)GetValue(MTSTestDataProperty);
            set => SetValue(MTSTestDataProperty, value);
        }

        public Visibility PracticeCardVisibility => IsFullRun ? Visibility.Collapsed : Visibility.Visible;
        public Visibility FullCardVisibility => IsFullRun ? Visibility.Visible : Visibility.Collapsed;

        private bool IsFullRun => MTSTestData?.IsFullRun == true;

        public MTSTestCardWrapper()
        {
            this.InitializeComponent();
        }

        private static void OnMTSTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MTSTestCardWrapper wrapper)
            {
                // The visibilities are one-time bindings, re-read for each new row.
                wrapper.Bindings.Update();
            }
        }
    }
}
