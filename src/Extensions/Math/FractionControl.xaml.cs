/*
 * Shows two strings stacked as a fraction and sizes both texts and the bar between them from
 * BaseFontSize times TextScaleFactor. All four dependency properties share one change callback, so
 * any change, whether from XAML binding or from the convenience constructor, re-runs
 * UpdateFractionDisplay. The parameterless constructor also runs it once after InitializeComponent
 * to apply the defaults.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// Displays a fraction as the numerator over a bar over the denominator
    /// </summary>
    public sealed partial class FractionControl : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Defaults to an empty string, and like every registration here it routes changes through
        /// OnFractionChanged.
        /// </summary>
        public static readonly DependencyProperty NumeratorProperty =
            DependencyProperty.Register(nameof(Numerator), typeof(string), typeof(FractionControl),
                new PropertyMetadata(string.Empty, OnFractionChanged));

        public static readonly DependencyProperty DenominatorProperty =
            DependencyProperty.Register(nameof(Denominator), typeof(string), typeof(FractionControl),
                new PropertyMetadata(string.Empty, OnFractionChanged));

        /// <summary>
        /// The default of 21.0 matches the constructor default, so both ways of creating the
        /// control start at the same size.
        /// </summary>
        public static readonly DependencyProperty BaseFontSizeProperty =
            DependencyProperty.Register(nameof(BaseFontSize), typeof(double), typeof(FractionControl),
                new PropertyMetadata(21.0, OnFractionChanged));

        public static readonly DependencyProperty TextScaleFactorProperty =
            DependencyProperty.Register(nameof(TextScaleFactor), typeof(double), typeof(FractionControl),
                new PropertyMetadata(1.0, OnFractionChanged));

        #endregion

        #region Properties

        public string Numerator
        {
            get => (string)GetValue(NumeratorProperty);
            set => SetValue(NumeratorProperty, value);
        }

        public string Denominator
        {
            get => (string)GetValue(DenominatorProperty);
            set => SetValue(DenominatorProperty, value);
        }

        public double BaseFontSize
        {
            get => (double)GetValue(BaseFontSizeProperty);
            set => SetValue(BaseFontSizeProperty, value);
        }

        public double TextScaleFactor
        {
            get => (double)GetValue(TextScaleFactorProperty);
            set => SetValue(TextScaleFactorProperty, value);
        }

        /// <summary>
        /// Identifies the fraction as "numerator/denominator"
        /// </summary>
        public string FractionIdentifier => $"{Numerator}/{Denominator}";

        #endregion

        #region Constructors

        public FractionControl()
        {
            InitializeComponent();
            // The default values never raise change callbacks, so without this call the parts
            // would keep their XAML values until some property was set.
            UpdateFractionDisplay();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the parts exist before the setters
        /// fire. Each setter whose value differs from the current one triggers a redraw.
        /// </summary>
        public FractionControl(string numerator, string denominator, double baseFontSize = 21.0, double textScaleFactor = 1.0) : this()
        {
            Numerator = numerator;
            Denominator = denominator;
            BaseFontSize = baseFontSize;
            TextScaleFactor = textScaleFactor;
        }

        #endregion

        #region Update Logic

        private static void OnFractionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The type check keeps the callback from acting on any other DependencyObject.
            if (d is FractionControl control)
            {
                control.UpdateFractionDisplay();
            }
        }

        private void UpdateFractionDisplay()
        {
            // Property callbacks can fire before InitializeComponent has created the parts.
            if (NumeratorTextBlock == null || DenominatorTextBlock == null)
            {
                return;
            }

            // With the defaults, 21.0 × 1.0 gives both texts a size of 21.
            double fontSize = BaseFontSize * TextScaleFactor;
            NumeratorTextBlock.Text = Numerator ?? string.Empty;
            DenominatorTextBlock.Text = Denominator ?? string.Empty;
            NumeratorTextBlock.FontSize = fontSize;
            DenominatorTextBlock.FontSize = fontSize;
            // The bar thickness is one fourteenth of the font size but never below 1.0. A size of
            // 21 gives 1.5, while 10.5 (scale 0.5) gives 0.75, which is raised to 1.0.
            FractionBar.Height = System.Math.Max(1.0, fontSize / 14.0);
        }

        /// <summary>
        /// Updates the text scale factor and redraws the fraction
        /// </summary>
        public void UpdateTextScaleFactor(double newScaleFactor)
        {
            // Goes through the dependency property, so the redraw happens in OnFractionChanged;
            // setting the same value again changes nothing.
            TextScaleFactor = newScaleFactor;
        }

        #endregion
    }
}
