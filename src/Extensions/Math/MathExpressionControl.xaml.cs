/*
 * Renders a MathExpression as a sequence of XAML elements in ExpressionPanel, with an optional
 * heading in TopTextBlock; both are created by InitializeComponent. Setting MathExpression clears
 * the panel and rebuilds every child. Changing BaseFontSize or TextScaleFactor instead resizes the
 * existing children in place, walking the createdElements list. Fractions become FractionControls,
 * mixed numbers become horizontal StackPanels, and operators and text become TextBlocks. Each is
 * sized BaseFontSize × TextScaleFactor, and the heading is 0.8 of that. Every stage swallows its
 * exceptions, so a bad element degrades to plain text or is left out rather than failing the whole
 * control.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// A control that can display complex mathematical expressions with fractions, operators, and top text
    /// </summary>
    public sealed partial class MathExpressionControl : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// The default is null, so a new control shows nothing until an expression is assigned. The
        /// callback fires only when the value changes, so reassigning the same instance does not
        /// rebuild.
        /// </summary>
        public static readonly DependencyProperty MathExpressionProperty =
            DependencyProperty.Register(nameof(MathExpression), typeof(MathExpression), typeof(MathExpressionControl),
                new PropertyMetadata(null, OnMathExpressionChanged));

        /// <summary>
        /// The default of 25.0 matches the parameter default of the convenience constructor. A
        /// change resizes existing children rather than rebuilding them.
        /// </summary>
        public static readonly DependencyProperty BaseFontSizeProperty =
            DependencyProperty.Register(nameof(BaseFontSize), typeof(double), typeof(MathExpressionControl),
                new PropertyMetadata(25.0, OnBaseFontSizeChanged));

        /// <summary>
        /// Multiplies BaseFontSize for every element. The default of 1.0 leaves sizes unscaled.
        /// </summary>
        public static readonly DependencyProperty TextScaleFactorProperty =
            DependencyProperty.Register(nameof(TextScaleFactor), typeof(double), typeof(MathExpressionControl),
                new PropertyMetadata(1.0, OnTextScaleFactorChanged));

        #endregion

        #region Properties

        /// <summary>
        /// Gets/sets the mathematical expression to display
        /// </summary>
        public MathExpression MathExpression
        {
            get => (MathExpression)GetValue(MathExpressionProperty);
            // Goes through the dependency property so that OnMathExpressionChanged runs and the
            // display is rebuilt.
            set => SetValue(MathExpressionProperty, value);
        }

        /// <summary>
        /// Gets/sets the base font size
        /// </summary>
        public double BaseFontSize
        {
            get => (double)GetValue(BaseFontSizeProperty);
            // Setting this triggers UpdateElementSizes, not a rebuild.
            set => SetValue(BaseFontSizeProperty, value);
        }

        /// <summary>
        /// Gets/sets the text scale factor
        /// </summary>
        public double TextScaleFactor
        {
            get => (double)GetValue(TextScaleFactorProperty);
            set => SetValue(TextScaleFactorProperty, value);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Tracks the top-level children added to ExpressionPanel so that size changes can reach
        /// them later. It is cleared together with the panel so the two stay in step.
        /// </summary>
        private readonly List<FrameworkElement> createdElements = new();

        #endregion

        #region Constructor

        public MathExpressionControl()
        {
            // Must run first, because every update path uses ExpressionPanel and TopTextBlock.
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the control with a specific expression
        /// </summary>
        public MathExpressionControl(MathExpression expression, double baseFontSize = 25.0, double textScaleFactor = 1.0) : this()
        {
            // The expression is set before the sizes, so its elements are first built with the
            // current values (the defaults 25 and 1.0). For example, with baseFontSize 30 they are
            // built at 25, then the next line resizes them to 30. Values equal to the defaults
            // fire no callback, so nothing is resized.
            MathExpression = expression;
            BaseFontSize = baseFontSize;
            TextScaleFactor = textScaleFactor;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Any assignment that changes the value, including setting null, ends in
        /// UpdateExpressionDisplay.
        /// </summary>
        private static void OnMathExpressionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MathExpressionControl control)
            {
                control.UpdateExpressionDisplay();
            }
        }

        /// <summary>
        /// Font size and scale changes share the same in-place resize path.
        /// </summary>
        private static void OnBaseFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MathExpressionControl control)
            {
                control.UpdateElementSizes();
            }
        }

        private static void OnTextScaleFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MathExpressionControl control)
            {
                control.UpdateElementSizes();
            }
        }

        #endregion

        #region UpdateLogic

        /// <summary>
        /// Clears before the null check, so assigning null empties the panel instead of leaving the
        /// old elements in place.
        /// </summary>
        private void UpdateExpressionDisplay()
        {
            try
            {
                ClearExpressionElements();
                
                if (MathExpression == null)
                    return;

                // The heading is updated before the elements are created. Both read BaseFontSize
                // and TextScaleFactor at the time of the call.
                UpdateTopText();
                CreateExpressionElements();
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        private void UpdateTopText()
        {
            try
            {
                if (!string.IsNullOrEmpty(MathExpression.TopText))
                {
                    TopTextBlock.Text = MathExpression.TopText;
                    TopTextBlock.Visibility = Visibility.Visible;
                    // Example: BaseFontSize 25 and TextScaleFactor 1.0 give a heading size of 25 ×
                    // 0.8 × 1.0 = 20.
                    TopTextBlock.FontSize = BaseFontSize * 0.8 * TextScaleFactor; // Slightly smaller for top text
                }
                else
                {
                    // An empty or null TopText hides the block rather than showing an empty line.
                    TopTextBlock.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        private void CreateExpressionElements()
        {
            try
            {
                // Elements are added in list order. If one throws outside the per-element
                // fallback, the elements already added stay, and the rest are skipped by the
                // catch.
                foreach (var element in MathExpression.Elements)
                {
                    var uiElement = CreateUIElementForMathElement(element);
                    // Only non-null results are added, and each is recorded in both the panel and
                    // createdElements so a later resize finds it.
                    if (uiElement != null)
                    {
                        ExpressionPanel.Children.Add(uiElement);
                        createdElements.Add(uiElement);
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        private FrameworkElement CreateUIElementForMathElement(MathElement element)
        {
            try
            {
                // An unknown MathElement subclass reaches the throwing arm, and the catch below
                // turns it into a plain TextBlock showing DisplayText. A null element also reaches
                // that arm, where element.GetType() throws, so it ends up as a TextBlock reading
                // "?".
                return element switch
                {
                    FractionElement fraction => CreateFractionUI(fraction),
                    MixedNumberElement mixed => CreateMixedNumberUI(mixed),
                    OperatorElement op => CreateOperatorUI(op),
                    TextElement text => CreateTextUI(text),
                    _ => throw new ArgumentException($"Unsupported element type: {element.GetType()}")
                };
            }
            catch (Exception)
            {
                // Fallback to simple text
                return new TextBlock
                {
                    Text = element?.DisplayText ?? "?",
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = BaseFontSize * TextScaleFactor,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }

        private FrameworkElement CreateFractionUI(FractionElement fraction)
        {
            // The fraction control receives the control's current size values directly. The
            // expression's own BaseFontSize is not read.
            var fractionControl = fraction.CreateControl(BaseFontSize, TextScaleFactor);
            fractionControl.VerticalAlignment = VerticalAlignment.Center;
            return fractionControl;
        }

        private FrameworkElement CreateMixedNumberUI(MixedNumberElement mixed)
        {
            var container = new StackPanel { Orientation = Orientation.Horizontal };
            container.VerticalAlignment = VerticalAlignment.Center;
            // Puts 5 units of space between the whole number and the fraction.
            container.Spacing = 5;

            // Sized like operators and text, so UpdateElementSize can resize it through the
            // StackPanel case.
            var wholeText = new TextBlock
            {
                Text = mixed.Whole,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = BaseFontSize * TextScaleFactor,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Black) // Fully opaque
            };
            container.Children.Add(wholeText);

            // FractionPart builds a new FractionElement on each access. The control created from
            // it is reached later only through the StackPanel's children, not through
            // createdElements.
            var fractionPart = mixed.FractionPart.CreateControl(BaseFontSize, TextScaleFactor);
            fractionPart.VerticalAlignment = VerticalAlignment.Center;
            container.Children.Add(fractionPart);

            return container;
        }

        private FrameworkElement CreateOperatorUI(OperatorElement op)
        {
            // Operators and plain text share this font and size, so the TextBlock branch of
            // UpdateElementSize resizes both alike.
            return new TextBlock
            {
                Text = op.Operator,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = BaseFontSize * TextScaleFactor,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Black), // Fully opaque
                FontWeight = Microsoft.UI.Text.FontWeights.Normal
            };
        }

        private FrameworkElement CreateTextUI(TextElement text)
        {
            return new TextBlock
            {
                Text = text.Text,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = BaseFontSize * TextScaleFactor,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Black) // Fully opaque
            };
        }

        private void ClearExpressionElements()
        {
            try
            {
                // The panel and the tracking list are cleared together, so UpdateElementSizes
                // never touches elements that are no longer shown.
                ExpressionPanel.Children.Clear();
                createdElements.Clear();
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        private void UpdateElementSizes()
        {
            try
            {
                // Update top text size
                if (TopTextBlock.Visibility == Visibility.Visible)
                {
                    // Only a visible heading is resized. A collapsed one is resized again the next
                    // time UpdateTopText runs during a rebuild.
                    TopTextBlock.FontSize = BaseFontSize * 0.8 * TextScaleFactor;
                }

                // Update all child elements
                foreach (var element in createdElements)
                {
                    // Each tracked child is resized on its own, and a failure inside one is caught
                    // there without stopping the rest.
                    UpdateElementSize(element);
                }
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        private void UpdateElementSize(FrameworkElement element)
        {
            try
            {
                // Cases are matched in order. A null or unmatched element hits no case and is left
                // unchanged.
                switch (element)
                {
                    case FractionControl fractionControl:
                        // The scale factor is passed through FractionControl's own method before
                        // its BaseFontSize is set.
                        fractionControl.UpdateTextScaleFactor(TextScaleFactor);
                        fractionControl.BaseFontSize = BaseFontSize;
                        break;
                        
                    // Covers operator, text and fallback TextBlocks, plus the whole-number
                    // TextBlock inside a mixed-number container.
                    case TextBlock textBlock:
                        textBlock.FontSize = BaseFontSize * TextScaleFactor;
                        break;
                        
                    // Mixed numbers are the only StackPanels this control creates. Recursing into
                    // the children resizes both the whole-number text and the nested fraction.
                    case StackPanel stackPanel:
                        // Handle mixed number containers
                        foreach (var child in stackPanel.Children)
                        {
                            // A child that is not a FrameworkElement arrives as null and falls
                            // through every case.
                            UpdateElementSize(child as FrameworkElement);
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // Silently handle errors
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Updates the text scale factor of the entire math expression
        /// </summary>
        public void UpdateTextScaleFactor(double newScaleFactor)
        {
            // Setting the property fires OnTextScaleFactorChanged, which resizes in place. Passing
            // the current value causes no update.
            TextScaleFactor = newScaleFactor;
        }

        /// <summary>
        /// Creates a simple math expression from elements
        /// </summary>
        public static MathExpressionControl CreateExpression(List<MathElement> elements, string topText = null, double baseFontSize = 25.0, double textScaleFactor = 1.0)
        {
            try
            {
                // A null elements list makes the MathExpression constructor throw
                // ArgumentNullException. That lands in the catch, which returns an empty control.
                var expression = new MathExpression(elements, topText, baseFontSize);
                // The same baseFontSize goes to both the expression and the control, but rendering
                // uses the control's value.
                return new MathExpressionControl(expression, baseFontSize, textScaleFactor);
            }
            catch (Exception)
            {
                // Fallback
                return new MathExpressionControl();
            }
        }

        #endregion
    }
}
