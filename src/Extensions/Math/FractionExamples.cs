/*
 * Supplies sample fractions, math expressions, markup strings and quiz questions, plus a
 * self-check that exercises them. ValidateAllExamples passes five MarkupExamples strings to
 * MarkupParser.ParseToRichTextBlock, then builds the five ControlExamples controls, and returns
 * false at the first null result or exception. ControlExamples builds FractionControl instances
 * through FractionHelper.CreateFraction at its default size of 21. It builds MathExpressionControl
 * instances from MathElementFactory element lists at size 25. TestQuestions and the lesson text
 * are plain strings that use the same [fraction:a/b], [math:...], ** and <center> forms as the
 * markup examples.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// Examples and test cases for FractionControl functionality
    /// Demonstrates various ways to create and use fraction controls
    /// </summary>
    public static class FractionExamples
    {
        #region Test Methods

        /// <summary>
        /// Validates fraction parsing with all examples to ensure they work correctly
        /// </summary>
        public static bool ValidateAllExamples()
        {
            // The outer catch turns any exception the inner blocks do not handle into a false
            // result, so callers only ever see true or false.
            try
            {
                // Five of the MarkupExamples constants are parsed here: SimpleFraction,
                // MultipleFractions, FractionAddition, MixedNumberExample and CenteredFraction.
                // QuadraticFormula, MultipleChoiceWithFractions and LessonContentExample are not
                // part of this check.
                var examples = new[]
                {
                    MarkupExamples.SimpleFraction,
                    MarkupExamples.MultipleFractions,
                    MarkupExamples.FractionAddition,
                    MarkupExamples.MixedNumberExample,
                    MarkupExamples.CenteredFraction
                };
                
                foreach (var example in examples)
                {
                    // Each parse has its own try, so a throw from any one example ends the whole
                    // check with false at once, and the later examples are not tried.
                    try
                    {
                        var result = MarkupParser.ParseToRichTextBlock(example);
                        // A null result counts as failure just like an exception does.
                        if (result == null)
                        {
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                
                // The second phase runs only after every markup example has parsed to a non-null
                // result.
                try
                {
                    // FractionHelper.CreateFraction already retries with a fallback control when
                    // construction throws. An exception reaching the catch below therefore comes
                    // from that fallback or from the MathExpressionControl builders.
                    var halfFraction = ControlExamples.CreateHalf();
                    var threeQuarters = ControlExamples.CreateThreeQuarters();
                    var complexFraction = ControlExamples.CreateComplexFraction();
                    var additionExpression = ControlExamples.CreateFractionAddition();
                    var quadraticExpression = ControlExamples.CreateQuadraticFormula();
                    
                    // A null from any of the five builders fails the check, with no record of
                    // which one it was.
                    if (halfFraction == null || threeQuarters == null || 
                        complexFraction == null || additionExpression == null || quadraticExpression == null)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                
                // Reached only when all five parses and all five control builds returned non-null
                // without throwing.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a sample lesson content with mathematical expressions
        /// </summary>
        /// <returns>Sample lesson markup text</returns>
        public static string CreateSampleLessonContent()
        {
            // Uses \r\n line breaks and the same tag forms as MarkupExamples. The practice problem
            // sums to 3/8 + 5/8 = 8/8, which is the B option.
            return "<center>**Math Skills: Working with Fractions**</center>\r\n\r\n**Basic Fractions:**\r\nA fraction like [fraction:1/2] represents one part out of two equal parts.\r\n\r\n**Adding Fractions:**\r\nWhen fractions have the same denominator, add the numerators:\r\n[math:2/5 + 1/5 = 3/5]\r\n\r\n**Mixed Numbers:**\r\nWe can combine whole numbers with fractions:\r\n[math:2 1/4] means 2 + [fraction:1/4]\r\n\r\n**Practice Problem:**\r\nWhat is [fraction:3/8] + [fraction:5/8]?\r\n\r\nA) [fraction:8/16]\r\nB) [fraction:8/8] \r\nC) [fraction:3/5]\r\nD) [fraction:15/64]";
        }

        #endregion

        #region FractionControl Examples

        /// <summary>
        /// Examples of creating FractionControl instances directly
        /// </summary>
        public static class ControlExamples
        {
            /// <summary>
            /// Creates a simple 1/2 fraction control
            /// </summary>
            public static FractionControl CreateHalf()
            {
                // Uses the helper rather than the FractionControl constructor, so a construction
                // failure falls back to a plain control instead of throwing here.
                return FractionHelper.CreateFraction("1", "2", FractionHelper.DefaultBaseFontSize);
            }

            /// <summary>
            /// Creates a simple 3/4 fraction control
            /// </summary>
            public static FractionControl CreateThreeQuarters()
            {
                return FractionHelper.CreateFraction("3", "4", FractionHelper.DefaultBaseFontSize);
            }

            /// <summary>
            /// Creates a complex fraction with variables
            /// </summary>
            public static FractionControl CreateComplexFraction()
            {
                // Numerator and denominator are arbitrary strings, not numbers. Here they hold
                // expressions with spaces and operators.
                return FractionHelper.CreateFraction("x + 1", "y - 2", FractionHelper.DefaultBaseFontSize);
            }

            /// <summary>
            /// Creates a fraction addition expression: 1/3 + 2/3 = 3/3
            /// </summary>
            public static MathExpressionControl CreateFractionAddition()
            {
                // The elements render in list order: fraction, plus, fraction, equals, fraction.
                // For 1/3 + 2/3 the result is written unsimplified as 3/3.
                var elements = new List<MathElement>
                {
                    MathElementFactory.CreateFraction("1", "3"),
                    MathElementFactory.CreateOperator(MathOperator.Add),
                    MathElementFactory.CreateFraction("2", "3"),
                    MathElementFactory.CreateOperator(MathOperator.Equal),
                    MathElementFactory.CreateFraction("3", "3")
                };

                // The expression keeps its own default BaseFontSize of 25. What actually sets the
                // rendered size is the baseFontSize of 25 passed to the control.
                return new MathExpressionControl(
                    MathElementFactory.CreateExpression(elements, "Add fractions with same denominator"),
                    baseFontSize: 25,
                    textScaleFactor: 1.0);
            }

            /// <summary>
            /// Creates a quadratic formula expression
            /// </summary>
            public static MathExpressionControl CreateQuadraticFormula()
            {
                // The whole formula is a single TextElement, so it renders as one line of text
                // rather than a stacked fraction. MathElementFactory.CreateQuadraticFormula builds
                // a stacked version instead.
                var elements = new List<MathElement>
                {
                    MathElementFactory.CreateText("x = (-b ± √(b²-4ac)) / 2a")
                };

                return new MathExpressionControl(
                    MathElementFactory.CreateExpression(elements, "Quadratic formula"),
                    baseFontSize: 25,
                    textScaleFactor: 1.0);
            }
        }
        #endregion

        #region Sample Test Questions

        /// <summary>
        /// Sample test questions that can be used with the enhanced lesson view
        /// </summary>
        public static class TestQuestions
        {
            /// <summary>
            /// Contains markup tags, so it needs the markup rendering path rather than plain text
            /// display.
            /// </summary>
            public static readonly string FractionBasicsQuestion = @"What is the result of adding [fraction:1/4] and [fraction:3/4]?";
            
            /// <summary>
            /// No field records which entry is correct. 1/4 + 3/4 = 4/4, written here as the third
            /// entry.
            /// </summary>
            public static readonly List<string> FractionBasicsAnswers = new List<string>
            {
                "[fraction:4/8]",
                "[fraction:1/1]", 
                "[fraction:4/4]",
                "[fraction:2/4]"
            };

            /// <summary>
            /// Worked value: 2 1/3 + 1 2/3 = 7/3 + 5/3 = 12/3 = 4.
            /// </summary>
            public static readonly string ComplexFractionQuestion = "Solve the following equation:\r\n[math:2 1/3 + 1 2/3 = ?]";

            /// <summary>
            /// Answer order is fixed, and nothing here marks the correct index. The value 4 appears
            /// as "[math:4]".
            /// </summary>
            public static readonly List<string> ComplexFractionAnswers = new List<string>
            {
                "[math:3 3/3]",
                "[math:4]",
                "[math:3 1/3]",
                "[math:4 1/3]"
            };

            /// <summary>
            /// With a = 1, b = -5 and c = 6, the discriminant is 25 - 24 = 1. That gives x = (5 ±
            /// 1) / 2, which is 3 or 2.
            /// </summary>
            public static readonly string QuadraticFormulaQuestion = "Using the quadratic formula [math:x = (-b ± √(b² - 4ac))/2a], \r\nsolve for x when a = 1, b = -5, c = 6.";

            /// <summary>
            /// Unlike the other answer lists, these entries carry no markup tags. The first entry
            /// matches the worked roots 2 and 3.
            /// </summary>
            public static readonly List<string> QuadraticFormulaAnswers = new List<string>
            {
                "x = 2 or x = 3",
                "x = 1 or x = 6", 
                "x = -2 or x = -3",
                "x = 5 or x = -6"
            };
        }
        #endregion

        #region Markup Examples

        /// <summary>
        /// Sample markup text demonstrating fraction and mathematical expression support
        /// </summary>
        public static class MarkupExamples
        {
            /// <summary>
            /// Simple fraction example
            /// </summary>
            public const string SimpleFraction = "The result is [fraction:1/2].";

            /// <summary>
            /// Multiple fractions in a sentence
            /// </summary>
            public const string MultipleFractions = "Convert [fraction:3/4] and [fraction:2/3] to decimals.";

            /// <summary>
            /// Mathematical expression with fractions
            /// </summary>
            public const string FractionAddition = "**Fraction Addition:** [math:1/4 + 3/4 = 4/4]";

            /// <summary>
            /// Mixed number example
            /// </summary>
            public const string MixedNumberExample = "The mixed number is [math:2 1/3 × 3 = 7].";

            /// <summary>
            /// Quadratic formula example
            /// </summary>
            public const string QuadraticFormula = "**Quadratic Formula:** [math:x = (-b ± √(b² - 4ac))/2a]";

            /// <summary>
            /// Example with centering
            /// </summary>
            public const string CenteredFraction = "<center>Calculate the value of [fraction:5/8]</center>";

            /// <summary>
            /// Multiple-choice question with fractions
            /// </summary>
            public const string MultipleChoiceWithFractions = "**Which fraction is larger?**\r\n\r\nA) [fraction:3/8]\r\nB) [fraction:5/12]\r\nC) [fraction:7/16]\r\nD) [fraction:1/2]";

            /// <summary>
            /// Lesson content with mathematical explanations
            /// </summary>
            public const string LessonContentExample = "<center>**Understanding Fractions**</center>\r\n\r\nA fraction represents a part of a whole. For example:\r\n\r\n• [fraction:1/2] means one part out of two equal parts\r\n• [fraction:3/4] means three parts out of four equal parts\r\n\r\n**Addition Example:**\r\n[math:1/4 + 2/4 = 3/4]\r\n\r\n**Mixed Numbers:**\r\nSometimes we combine whole numbers with fractions: [math:2 1/3]";
        }
        #endregion
    }
}
