using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// Helper utilities for working with FractionControl and mathematical expressions
    /// </summary>
    public static class FractionHelper
    {
        /// <summary>
        /// Default base font size for fraction display
        /// </summary>
        public const double DefaultBaseFontSize = 21.0;
        
        /// <summary>
        /// Gets the current global text scale factor
        /// </summary>
        public static double GlobalTextScaleFactor 
        { 
            // This is fixed at 1.0, so every helper that falls back to the global factor draws at
            // the base font size.
            get 
            { 
                return 1.0; 
            } 
        }
        
        /// <summary>
        /// Creates a new fraction control with the specified numerator and denominator
        /// </summary>
        public static FractionControl CreateFraction(string numerator, string denominator, double baseFontSize = DefaultBaseFontSize)
        {
            // If the control constructor throws, it is tried once more with "?" in place of any
            // null part and a scale of 1.0. An exception from that second attempt is not caught.
            try
            {
                return new FractionControl(numerator, denominator, baseFontSize, GlobalTextScaleFactor);
            }
            catch (Exception)
            {
                // Fallback to basic fraction
                return new FractionControl(numerator ?? "?", denominator ?? "?", baseFontSize, 1.0);
            }
        }

        /// <summary>
        /// Creates a fraction element for mathematical expressions
        /// </summary>
        public static FractionElement CreateFractionElement(string numerator, string denominator)
        {
            try
            {
                // FractionElement throws on a null part, so the fallback replaces nulls with "?"
                // and always returns an element.
                return new FractionElement(numerator, denominator);
            }
            catch (Exception)
            {
                return new FractionElement(numerator ?? "?", denominator ?? "?");
            }
        }

        /// <summary>
        /// Creates a mixed number element
        /// </summary>
        public static MixedNumberElement CreateMixedNumber(string whole, string numerator, string denominator)
        {
            try
            {
                return new MixedNumberElement(whole, numerator, denominator);
            }
            catch (Exception)
            {
                // A null whole part becomes "0" rather than "?", so it still reads as a number.
                return new MixedNumberElement(whole ?? "0", numerator ?? "?", denominator ?? "?");
            }
        }

        /// <summary>
        /// Updates the text size of an existing fraction control
        /// </summary>
        public static void UpdateFractionTextSize(FractionControl fractionControl, double? newScaleFactor = null)
        {
            try
            {
                if (fractionControl != null)
                {
                    // Use provided scale factor or default to 1.0
                    double scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
                    
                    // When no factor is given, the global factor is used, which currently resets
                    // the control to 1.0.
                    fractionControl.UpdateTextScaleFactor(scaleFactor);
                }
            }
            catch (Exception)
            {
                // Silently ignore errors
            }
        }

        /// <summary>
        /// Updates the text size of multiple fraction controls
        /// </summary>
        public static void UpdateMultipleFractionsTextSize(IEnumerable<FractionControl> fractionControls, double? newScaleFactor = null)
        {
            try
            {
                // Use provided scale factor or default to 1.0
                double scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
                
                // The try also covers a null sequence, so passing null does nothing. A failure
                // partway through leaves the earlier controls updated and the rest unchanged.
                foreach (var control in fractionControls)
                {
                    control?.UpdateTextScaleFactor(scaleFactor);
                }
            }
            catch (Exception)
            {
                // Silently ignore errors
            }
        }

        /// <summary>
        /// Validates fraction input to ensure it can be displayed properly
        /// </summary>
        public static bool ValidateFractionInput(string numerator, string denominator)
        {
            // Only the exact string "0" is rejected; "00" or " 0" still pass, and the numerator is
            // not checked for numeric content.
            return !string.IsNullOrWhiteSpace(numerator) && 
                   !string.IsNullOrWhiteSpace(denominator) && 
                   denominator != "0";
        }

        /// <summary>
        /// Creates a fraction with validation, returning null if input is invalid
        /// </summary>
        public static FractionControl CreateFractionSafe(string numerator, string denominator, double baseFontSize = DefaultBaseFontSize)
        {
            if (!ValidateFractionInput(numerator, denominator))
                return null;
                
            // Unlike CreateFraction, this returns null for invalid input, so callers must check
            // for null.
            return CreateFraction(numerator, denominator, baseFontSize);
        }
    }

    #region Mathematical Expression Elements

    /// <summary>
    /// Base class for mathematical expression elements
    /// </summary>
    public abstract class MathElement
    {
        /// <summary>
        /// Gets the display text for this element
        /// </summary>
        public abstract string DisplayText { get; }
        
        /// <summary>
        /// Gets the estimated width for this element
        /// </summary>
        public abstract double EstimatedWidth { get; }
        
        /// <summary>
        /// Gets the estimated height for this element
        /// </summary>
        public abstract double EstimatedHeight { get; }
    }

    /// <summary>
    /// Represents a fraction element in mathematical expressions
    /// </summary>
    public class FractionElement : MathElement
    {
        public string Numerator { get; }
        public string Denominator { get; }

        public FractionElement(string numerator, string denominator)
        {
            Numerator = numerator ?? throw new ArgumentNullException(nameof(numerator));
            Denominator = denominator ?? throw new ArgumentNullException(nameof(denominator));
        }

        public override string DisplayText => $"{Numerator}/{Denominator}";
        /// <summary>
        /// Width assumes about 12 units per character of the longer line. For example, "x + 1" over
        /// "y - 2" gives 5 × 12 = 60.
        /// </summary>
        public override double EstimatedWidth => System.Math.Max(Numerator.Length, Denominator.Length) * 12;
        /// <summary>
        /// A fixed height of 60 is twice the 30 used for single-line elements, because a fraction
        /// stacks two lines.
        /// </summary>
        public override double EstimatedHeight => 60;

        /// <summary>
        /// Creates a FractionControl from this fraction element
        /// </summary>
        public FractionControl CreateControl(double baseFontSize = FractionHelper.DefaultBaseFontSize, double textScaleFactor = 1.0)
        {
            return new FractionControl(Numerator, Denominator, baseFontSize, textScaleFactor);
        }
    }

    /// <summary>
    /// Represents a mixed number (whole number + fraction)
    /// </summary>
    public class MixedNumberElement : MathElement
    {
        public string Whole { get; }
        public string Numerator { get; }
        public string Denominator { get; }

        public MixedNumberElement(string whole, string numerator, string denominator)
        {
            Whole = whole ?? throw new ArgumentNullException(nameof(whole));
            Numerator = numerator ?? throw new ArgumentNullException(nameof(numerator));
            Denominator = denominator ?? throw new ArgumentNullException(nameof(denominator));
        }

        public override string DisplayText => $"{Whole} {Numerator}/{Denominator}";
        /// <summary>
        /// Width adds the whole part and the longer fraction line. For example, "2 1/3" gives (1 +
        /// 1) × 12 = 24.
        /// </summary>
        public override double EstimatedWidth => (Whole.Length + System.Math.Max(Numerator.Length, Denominator.Length)) * 12;
        public override double EstimatedHeight => 60;

        /// <summary>
        /// Gets the fraction part of this mixed number
        /// </summary>
        public FractionElement FractionPart => new FractionElement(Numerator, Denominator);
    }

    /// <summary>
    /// Represents a mathematical operator (+, -, ×, ÷, =, etc.)
    /// </summary>
    public class OperatorElement : MathElement
    {
        public string Operator { get; }

        public OperatorElement(string op)
        {
            Operator = op ?? throw new ArgumentNullException(nameof(op));
        }

        public OperatorElement(MathOperator op)
        {
            // Any enum value not listed here throws, so adding a new MathOperator member also
            // needs a symbol here.
            Operator = op switch
            {
                MathOperator.Add => "+",
                MathOperator.Subtract => "-",
                MathOperator.Multiply => "×",
                MathOperator.Divide => "÷",
                MathOperator.Equal => "=",
                _ => throw new ArgumentException($"Unsupported operator: {op}")
            };
        }

        public override string DisplayText => Operator;
        public override double EstimatedWidth => Operator.Length * 15;
        public override double EstimatedHeight => 30;
    }

    /// <summary>
    /// Represents plain text in mathematical expressions
    /// </summary>
    public class TextElement : MathElement
    {
        public string Text { get; }

        public TextElement(string text)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public override string DisplayText => Text;
        public override double EstimatedWidth => Text.Length * 12;
        public override double EstimatedHeight => 30;
    }

    /// <summary>
    /// Represents a complete mathematical expression with optional top text
    /// </summary>
    public class MathExpression
    {
        public List<MathElement> Elements { get; }
        public string TopText { get; }
        public double BaseFontSize { get; }

        public MathExpression(List<MathElement> elements, string topText = null, double baseFontSize = 25.0)
        {
            // The list is stored by reference, so later changes by the caller show up in
            // DisplayText and the size estimates. The control, however, only redraws when the
            // expression is reassigned.
            Elements = elements ?? throw new ArgumentNullException(nameof(elements));
            TopText = topText;
            BaseFontSize = baseFontSize;
        }

        public string DisplayText
        {
            get
            {
                var parts = new List<string>();
                
                if (!string.IsNullOrEmpty(TopText))
                {
                    parts.Add($"[{TopText}]");
                }
                
                var elementTexts = Elements.ConvertAll(e => e.DisplayText);
                parts.Add(string.Join(" ", elementTexts));
                
                // Top text goes on its own line in brackets. For example, "Sum" with 1/3 + 2/3
                // gives "[Sum]\n1/3 + 2/3".
                return string.Join("\n", parts);
            }
        }

        public double EstimatedTotalWidth
        {
            get
            {
                double total = 0;
                foreach (var element in Elements)
                {
                    // Each element adds 10 units of spacing, including after the last one. For
                    // example, 1/3 + 2/3 = 3/3 gives 3 × (12 + 10) + 2 × (15 + 10) = 116.
                    total += element.EstimatedWidth + 10; // Add spacing between elements
                }
                return total;
            }
        }

        public double EstimatedTotalHeight
        {
            get
            {
                double height = 0;
                foreach (var element in Elements)
                {
                    height = System.Math.Max(height, element.EstimatedHeight);
                }
                // The top text adds a 30-unit line above the tallest element. An empty list with
                // no top text has a height of 0.
                return string.IsNullOrEmpty(TopText) ? height : height + 30;
            }
        }
    }

    /// <summary>
    /// Helper class for creating mathematical expression elements
    /// </summary>
    public static class MathElementFactory
    {
        /// <summary>
        /// Creates a fraction element
        /// </summary>
        public static FractionElement CreateFraction(string numerator, string denominator)
        {
            return new FractionElement(numerator, denominator);
        }

        /// <summary>
        /// Creates a mixed number element
        /// </summary>
        public static MixedNumberElement CreateMixedNumber(string whole, string numerator, string denominator)
        {
            return new MixedNumberElement(whole, numerator, denominator);
        }

        /// <summary>
        /// Creates an operator element
        /// </summary>
        public static OperatorElement CreateOperator(MathOperator op)
        {
            return new OperatorElement(op);
        }

        /// <summary>
        /// Creates an operator element from string
        /// </summary>
        public static OperatorElement CreateOperator(string op)
        {
            return new OperatorElement(op);
        }

        /// <summary>
        /// Creates a text element
        /// </summary>
        public static TextElement CreateText(string text)
        {
            return new TextElement(text);
        }

        /// <summary>
        /// Creates a mathematical expression with elements
        /// </summary>
        public static MathExpression CreateExpression(List<MathElement> elements, string topText = null, double baseFontSize = 25.0)
        {
            return new MathExpression(elements, topText, baseFontSize);
        }

        /// <summary>
        /// Creates a common addition equation: fraction + fraction = fraction
        /// </summary>
        public static MathExpression CreateAdditionEquation(
            string num1, string den1, 
            string num2, string den2, 
            string resultNum, string resultDen, 
            string topText = null)
        {
            var elements = new List<MathElement>
            {
                CreateFraction(num1, den1),
                CreateOperator(MathOperator.Add),
                CreateFraction(num2, den2),
                CreateOperator(MathOperator.Equal),
                CreateFraction(resultNum, resultDen)
            };

            return CreateExpression(elements, topText);
        }

        /// <summary>
        /// Creates a quadratic formula: x = (-b ± √(b² - 4ac)) / 2a
        /// </summary>
        public static MathExpression CreateQuadraticFormula(string topText = null)
        {
            var elements = new List<MathElement>
            {
                CreateText("x"),
                CreateOperator(MathOperator.Equal),
                CreateFraction("-b ± √(b² - 4ac)", "2a")
            };

            // A null caption defaults to "Quadratic Formula"; passing an empty string is the only
            // way to hide the caption.
            return CreateExpression(elements, topText ?? "Quadratic Formula");
        }
    }

    #endregion
}
