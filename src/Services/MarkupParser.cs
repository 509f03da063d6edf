using AFOQTTBASPrep.Extensions.Math;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI.Text;
using Color = Windows.UI.Color;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;

namespace AFOQTTBASPrep.Services
{
    /// <summary>
    /// Parses markup text with support for text styling, fractions, matrices, and images.
    /// </summary>
    public static class MarkupParser
    {
        /// <summary>
        /// Standard paragraph-start indent.
        /// </summary>
        public const double FirstLineTabIndent = 20d;

        /// <summary>
        /// Default base size before textScaleFactor is applied. Most derived sizes multiply the
        /// base by the scale factor, e.g. 21 × 1.5 = 31.5 for plain runs, and half of that product
        /// gives the default paragraph spacing.
        /// </summary>
        public const double DefaultBaseFontSize = 21d;
        /// <summary>
        /// Requested family name. CreateInstalledFontFamily may replace it with an installed
        /// substitute from FontSubstitutes, but the missing-image placeholder and the math fallback
        /// use this name directly.
        /// </summary>
        public const string DefaultFontFamily = "Times New Roman";
        /// <summary>
        /// Marks a resolved image URI as a logical path inside encrypted storage rather than a file
        /// system path. BuildEncryptedImageUri adds it and ExtractEncryptedLogicalPath removes it,
        /// so both kinds of result can share one URI cache.
        /// </summary>
        private const string EncryptedImageUriPrefix = "encrypted://";
        /// <summary>
        /// The same control character that ProcessLineBreaks writes for a single line break.
        /// AddRunToParagraph later splits run text on it and inserts a LineBreak for each
        /// occurrence.
        /// </summary>
        internal const string LINE_BREAK_PLACEHOLDER = "\u0007";

        // Cache for resolved image URIs to avoid repeated directory lookups
        private static readonly Dictionary<string, string> _imageUriCache = new Dictionary<string, string>();
        /// <summary>
        /// Guards _imageUriCache, which is a plain Dictionary and does not support concurrent
        /// writers; preloading fills it from pool threads while rendering reads it.
        /// </summary>
        private static readonly object _imageUriCacheLock = new object();
        /// <summary>
        /// Decrypted image bytes keyed by logical path. TryGetEncryptedImageBytes fills it both
        /// when rendering and when preloading, so a rendered encrypted image is decrypted at most
        /// once until the cache is cleared.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> _encryptedImagePayloadCache = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// Content width computed from the window by CalculateActualContentWidth. Null means not
        /// yet computed, and once set the value stays fixed until InvalidateContentWidthCache runs.
        /// </summary>
        private static double? _cachedContentWidth;
        /// <summary>
        /// Width limit that is set only while PopulateRichTextBlock is running;
        /// CreateImageOrPlaceholder uses it as the image's MaxWidth in place of the content width.
        /// Because it is static, it is seen by every image created during that time.
        /// </summary>
        private static double? _availableImageWidthOverride;
        // Typography variants are not implemented on Uno's Skia target, so a run's sup/sub variant
        // is kept here instead of through Typography.SetVariants/GetVariants.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Run, object> _runVariants = new();

        // Track missing images we've already reported so an image that is re-rendered
        // many times is only reported once.
        private static readonly HashSet<string> _reportedMissingImages = new HashSet<string>();

        /// <summary>
        /// Reports a missing or undecodable image. Dedupes on the resolved storage filename
        /// (the original tag key is used as the fallback) so repeated renders of the same
        /// missing file are reported only once.
        /// </summary>
        private static void FlagMissingImage(string imageName, string failureKind)
        {
            try
            {
                // Different tag spellings that resolve to the same storage file share one entry
                // here, so they are reported once between them; a blank resolution falls back to
                // the raw tag name, and a null name to the empty string.
                string normalizedName = AcademicImageNameResolver.GetPrimaryStorageFileName(imageName);
                if (string.IsNullOrWhiteSpace(normalizedName))
                {
                    normalizedName = imageName ?? string.Empty;
                }
                lock (_reportedMissingImages)
                {
                    // HashSet.Add returns false for a name already present. No method in this
                    // class removes entries, so each name is reported at most once while the
                    // process runs, even across ClearImageCache calls.
                    if (!_reportedMissingImages.Add(normalizedName))
                    {
                        return;
                    }
                }
                // The returned task is discarded, so rendering does not wait for the report and
                // any failure inside that task is not observed here.
                _ = ErrorReportingService.Instance.ReportMissingImageRenderedAsync(normalizedName, failureKind);
            }
            catch (Exception)
            {
                // Reporting is best-effort — never let it affect the missing-image placeholder
                // path that the user actually needs to see.
            }
        }

        /// <summary>
        /// Clears the image URI cache and image payload cache.
        /// Call this when Academic Assets are updated to force re-discovery of image files.
        /// </summary>
        public static void ClearImageCache()
        {
            // The URI cache is cleared under its lock while the payload cache, a
            // ConcurrentDictionary, is cleared without one. Cached not-found results are dropped
            // as well, so the next render searches the asset folders again.
            lock (_imageUriCacheLock)
            {
                _imageUriCache.Clear();
            }
            _encryptedImagePayloadCache.Clear();
        }

        /// <summary>
        /// Normalizes all newline variants to \n for consistent processing.
        /// </summary>
        private static string NormalizeNewlines(string text)
        {
            // Real CRLF and lone CR become LF, and the two-character texts \r\n and \r become the
            // two-character text \n. Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(text))
                return text;
            
            // First handle actual newlines
            string normalized = text
                .Replace("\r\n", "\n")   // Windows CRLF to LF
                .Replace("\r", "\n");     // Mac CR to LF
            
            // Then handle escaped byte sequences (actual backslash followed by r/n characters)
            // These appear as literal "\r\n" text in the content
            normalized = normalized
                .Replace("\\r\\n", "\\n")  // Escaped CRLF to escaped LF
                .Replace("\\r", "\\n");    // Escaped CR to escaped LF (for parser processing)
            
            return normalized;
        }
        
        /// <summary>
        /// Parses markup text and converts it into a RichTextBlock with properly formatted Runs.
        /// </summary>
        /// <param name="markupText">The markup text to parse.</param>
        /// <param name="baseFontSize">The base font size for the text.</param>
        /// <param name="fontFamily">The font family to use.</param>
        /// <param name="textScaleFactor">The text scaling factor.</param>
        public static RichTextBlock ParseToRichTextBlock(
            string markupText,
            double baseFontSize = DefaultBaseFontSize,
            string fontFamily = DefaultFontFamily,
            double textScaleFactor = 1.0,
            double? availableWidth = null)
        {
            // The block is configured before the empty check, so empty or null markup still yields
            // a RichTextBlock with the font, size, wrapping, selection and light theme set, just
            // without paragraphs.
            var richTextBlock = new RichTextBlock
            {
                FontFamily = CreateInstalledFontFamily(fontFamily),
                FontSize = baseFontSize * textScaleFactor,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                // Force light theme regardless of system theme
                RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light
            };

            if (string.IsNullOrEmpty(markupText))
            {
                return richTextBlock;
            }

            // Process line breaks: \n\n = new paragraph, \n = line break
            var questionContent = ProcessLineBreaks(markupText);
            // Runs after ProcessLineBreaks because it looks for the \n\n and \x07 sequences that
            // step produces between and inside alignment tags.
            questionContent = PreprocessEscapedNewlines(questionContent);
            // Matrix preparation comes last, so ParseMarkup receives the prepared Text together
            // with the Values map used to look up each [matrixV1Ref:…] token.
            var matrixPreparation = MatrixV1Contract.PrepareForRendering(questionContent);

            // Parse content into paragraphs
            var paragraphs = ParseMarkup(matrixPreparation.Text, baseFontSize, textScaleFactor, matrixPreparation);

            // Add paragraphs to RichTextBlock
            foreach (var paragraph in paragraphs)
            {
                richTextBlock.Blocks.Add(paragraph);
            }
            // Must come after the paragraphs are added; it may change their TextAlignment as well
            // as the block's.
            ApplyUniformParagraphAlignment(richTextBlock, paragraphs);

            // Apply image width scaling after all content is added
            if (availableWidth is > 0)
            {
                // No width override is set while parsing on this path, so images are first sized
                // against the window-based content width and only this pass clamps them to
                // availableWidth. Null, zero or negative widths skip the pass.
                AdjustInlineContentToFitAvailableWidth(richTextBlock, availableWidth.Value);
            }

            return richTextBlock;
        }

        /// <summary>
        /// Refills an existing RichTextBlock instead of creating one. TextWrapping and
        /// IsTextSelectionEnabled are left as the target already has them, and a null target is
        /// ignored.
        /// </summary>
        public static void PopulateRichTextBlock(
            RichTextBlock target,
            string markupText,
            double baseFontSize = DefaultBaseFontSize,
            string fontFamily = DefaultFontFamily,
            double textScaleFactor = 1.0,
            double? availableImageWidth = null)
        {
            if (target == null)
            {
                return;
            }

            // Old content is removed before the empty check, so empty markup leaves the target
            // blank rather than showing the previous text.
            target.Blocks.Clear();

            if (string.IsNullOrEmpty(markupText))
            {
                return;
            }

            // Font, size and theme are only set when there is text; an empty render leaves the
            // target's previous values in place.
            target.FontFamily = CreateInstalledFontFamily(fontFamily);
            target.FontSize = baseFontSize * textScaleFactor;
            target.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light;

            // Images created while parsing are capped at this width from the start; a null, zero
            // or negative width means no override.
            _availableImageWidthOverride = availableImageWidth is > 0 ? availableImageWidth : null;
            try
            {
                var questionContent = ProcessLineBreaks(markupText);
                questionContent = PreprocessEscapedNewlines(questionContent);
                var matrixPreparation = MatrixV1Contract.PrepareForRendering(questionContent);
                var paragraphs = ParseMarkup(matrixPreparation.Text, baseFontSize, textScaleFactor, matrixPreparation);
                foreach (var paragraph in paragraphs)
                {
                    target.Blocks.Add(paragraph);
                }
                ApplyUniformParagraphAlignment(target, paragraphs);
                if (availableImageWidth is > 0)
                {
                    AdjustInlineContentToFitAvailableWidth(target, availableImageWidth.Value);
                }
            }
            finally
            {
                // Cleared in finally so an exception during parsing cannot leave the override
                // applied to later, unrelated renders.
                _availableImageWidthOverride = null;
            }
        }

        /// <summary>
        /// Uno's RichTextBlock lays text out by its own TextAlignment and ignores the paragraph's
        /// (inline elements still follow the paragraph's), so when every paragraph has the same
        /// alignment the block takes it too. Mixed content is laid out left, and paragraphs with
        /// text are set left as well so their inline elements stay beside their text.
        /// </summary>
        private static void ApplyUniformParagraphAlignment(RichTextBlock target, List<Paragraph> paragraphs)
        {
            // Example: paragraphs Center and Center make the block Center. Center and Left make
            // the block Left, and each paragraph holding at least one Run is set to Left too,
            // while paragraphs of only images or controls keep their own alignment for their
            // inline elements. An empty list takes the Left branch with nothing to change.
            if (paragraphs.Count > 0 && paragraphs.All(paragraph => paragraph.TextAlignment == paragraphs[0].TextAlignment))
            {
                target.TextAlignment = paragraphs[0].TextAlignment;
                return;
            }

            target.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Left;
            foreach (var paragraph in paragraphs.Where(paragraph => paragraph.Inlines.OfType<Run>().Any()))
            {
                paragraph.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Left;
            }
        }

        // Stand-ins for Windows fonts that are not installed (for example on Linux), in order of
        // preference; Uno draws a missing family with a fallback face that has no bold or italic.
        private static readonly Dictionary<string, string[]> FontSubstitutes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Times New Roman"] = ["Liberation Serif", "Nimbus Roman", "Tinos", "DejaVu Serif"],
        };

        private static readonly ConcurrentDictionary<string, string> _installedFontFamilies = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves each requested family once and caches the answer by name, ignoring case. A
        /// family with no substitutes is used as given; otherwise the installed families are
        /// checked: Times New Roman missing but Liberation Serif present gives Liberation Serif,
        /// and if neither it nor any substitute is installed the requested name is kept.
        /// </summary>
        private static FontFamily CreateInstalledFontFamily(string fontFamily)
        {
            return new FontFamily(_installedFontFamilies.GetOrAdd(fontFamily, name =>
            {
                if (!FontSubstitutes.TryGetValue(name, out var substitutes))
                {
                    return name;
                }

                // The full installed family list is read only on a cache miss for a family that
                // has substitutes.
                var installed = new HashSet<string>(SkiaSharp.SKFontManager.Default.FontFamilies, StringComparer.OrdinalIgnoreCase);
                return installed.Contains(name) ? name : substitutes.FirstOrDefault(installed.Contains) ?? name;
            }));
        }

        /// <summary>
        /// Adjusts an already built block to a new scale without parsing again. Each Run is set to
        /// baseFontSize × scaleFactor, e.g. 21 × 1.5 = 31.5, and inline controls are handed the new
        /// factor or recomputed. Blocks other than Paragraph are skipped, and a null target is
        /// ignored.
        /// </summary>
        public static void RescaleRichTextBlockInPlace(RichTextBlock target, double scaleFactor, double baseFontSize = DefaultBaseFontSize)
        {
            if (target == null)
            {
                return;
            }

            double scaledFontSize = baseFontSize * scaleFactor;

            foreach (var block in target.Blocks)
            {
                if (block is not Paragraph paragraph)
                {
                    continue;
                }

                // Only paragraphs given a first-line indent when parsed have a positive
                // TextIndent, so zero indents stay zero and indented ones become 20 × scaleFactor.
                if (paragraph.TextIndent > 0)
                {
                    paragraph.TextIndent = FirstLineTabIndent * scaleFactor;
                }

                foreach (var inline in paragraph.Inlines)
                {
                    if (inline is Run run)
                    {
                        run.FontSize = scaledFontSize;
                        continue;
                    }

                    if (inline is InlineUIContainer container)
                    {
                        // Script TextBlocks are recognised first by their ScriptInlineMetadata
                        // tag; every other container falls through to the type switch below.
                        if (TryUpdateScriptInlineScale(container, scaledFontSize))
                        {
                            continue;
                        }

                        switch (container.Child)
                        {
                            case FractionControl fractionControl:
                                fractionControl.UpdateTextScaleFactor(scaleFactor);
                                break;
                            case MathExpressionControl mathControl:
                                mathControl.UpdateTextScaleFactor(scaleFactor);
                                break;
                            case MatrixControl matrixControl:
                                matrixControl.UpdateTextScaleFactor(scaleFactor);
                                break;
                            // A StackPanel child is how CreateImageWithCaption's image-and-caption
                            // container arrives here; its caption TextBlock was created at 14 ×
                            // the old factor, so each TextBlock inside is reset to 14 × the new
                            // one.
                            case Microsoft.UI.Xaml.Controls.StackPanel missingImagePlaceholder:
                                foreach (var child in missingImagePlaceholder.Children)
                                {
                                    if (child is TextBlock textBlock)
                                    {
                                        textBlock.FontSize = 14.0 * scaleFactor;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes line breaks with new semantics:
        /// - \n\n = new paragraph (double line break)
        /// - \n = line break (single line break)
        /// - Handles both actual newlines and escaped sequences
        /// </summary>
        internal static string ProcessLineBreaks(string text)
        {
            // Example: A\nB\n\nC becomes A\x07B\n\nC; a single break becomes the \x07 placeholder
            // and a blank line stays as the separator ParseMarkup splits on. Standalone image
            // lines are promoted to their own paragraphs before this, or the newline beside them
            // would become \x07 and keep the image inside the surrounding text. The temporary
            // \x06\x06 pair keeps paragraph breaks away from the single-newline replacements:
            // three newlines become \n\n\x07. Real and two-character escaped newlines are treated
            // alike, and null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            // Step 1: Normalize actual newlines to \n
            var normalized = text
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\\r\\n", "\\n")
                .Replace("\\r", "\\n");

            // Keep standalone image lines as their own paragraphs
            normalized = NormalizeStandaloneImageParagraphs(normalized);

            // Step 2: Handle paragraph breaks FIRST (placeholders for double newlines)
            // This must be done before converting single newlines to line breaks
            var withPlaceholders = normalized
                .Replace("\\n\\n", "\x06\x06")  // Double escaped \n\n = <p> break
                .Replace("\n\n", "\x06\x06")   // Double newline = <p> break
                .Replace("\\n", "\x07")        // Single escaped \n = <l> break
                .Replace("\n", "\x07");        // Single newline = <l> break

            // Step 3: Restore paragraph placeholders to actual double newlines
            return withPlaceholders.Replace("\x06\x06", "\n\n");
        }

        /// <summary>
        /// Pre-processes adjacent closing and opening alignment tags that contain \n\n to split contents 
        /// into separate alignment blocks, restoring true vertical layouts when caption + image pairs exist.
        /// </summary>
        internal static string PreprocessEscapedNewlines(string text)
        {
            // Example: </center>\x07<left> becomes </center>\n\n<left>, and
            // <center>A\n\nB</center> becomes <center>A</center>\n\n<center>B</center>, so each
            // piece later becomes its own paragraph with the same alignment. Null or empty input
            // is returned unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            string processed = text;

            // 1. Handle adjacent closing and opening alignment tags: </center><center>
            // This handles patterns like: </center>\n\n<center> or </center>\x07\x07<center> or </center><center>
            // We replace them with </center>\n\n<center> so that ParseMarkup treats them as separate paragraphs.
            var adjacentTagPattern = @"</(left|center|right)>[\s\x07]*<(left|center|right)>";
            // Backreferences keep each tag's own name, so a center block followed by a right block
            // stays center then right, now separated by a blank line; whitespace and \x07 between
            // them are dropped.
            processed = Regex.Replace(
                processed,
                adjacentTagPattern,
                "</$1>\n\n<$2>",
                RegexOptions.IgnoreCase);

            // 2. Handle alignment tags with embedded \n\n (e.g. <center>line1\n\nline2</center>)
            // We split these multi-paragraph block tags into separate grouped block tags.
            string[] alignmentTags = new[] { "left", "center", "right" };
            for (int tagIdx = 0; tagIdx < alignmentTags.Length; tagIdx++)
            {
                string tag = alignmentTags[tagIdx];
                // The lazy, Singleline match pairs each opening tag with the nearest following
                // closing tag of the same name, even across line breaks.
                var tagPattern = new Regex($@"<{tag}>(.*?)</{tag}>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var matches = tagPattern.Matches(processed);

                // Process matches in reverse order to avoid shifting later indices
                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    Match match = matches[i];
                    int matchIndex = match.Index;
                    int matchLength = match.Length;

                    string innerContents = match.Groups[1].Value;

                    // If the inner contents has \n\n (paragraph split), split it into individual paragraphs and wrap each separately
                    if (innerContents.Contains("\n\n"))
                    {
                        var paragraphs = innerContents
                            .Split(new[] { "\n\n" }, StringSplitOptions.None)
                            .Select(p => p.Trim())
                            .Where(p => !string.IsNullOrEmpty(p))
                            .ToList();

                        // Pieces are trimmed and empty pieces dropped, so
                        // <center>A\n\n\n\n</center> leaves a single piece and that match is left
                        // as it was.
                        if (paragraphs.Count > 1)
                        {
                            string grouped = string.Join("\n\n", paragraphs.Select(p => $"<{tag}>{p}</{tag}>"));
                            // Matches are replaced from last to first, so the stored indices of
                            // earlier matches still point at the same text after this splice.
                            processed = processed.Substring(0, matchIndex) + grouped + processed.Substring(matchIndex + matchLength);
                        }
                    }
                }
            }

            return processed;
        }

        /// <summary>
        /// Builds one Paragraph per blank-line-separated chunk. Each chunk has its alignment read,
        /// alignment tags stripped and a leading tab indent handled, then takes either the
        /// matrix-aware path or is parsed into runs, images and controls arranged by which of those
        /// exist, and finally gets its margins. An image paragraph also raises the bottom margin of
        /// the paragraph before it, so paragraphs must be added in order.
        /// </summary>
        private static List<Paragraph> ParseMarkup(string text, double baseFontSize, double textScaleFactor, MatrixV1RenderingPreparation matrixPreparation)
        {
            // Caption merging runs before the split so a caption separated from its image by a
            // blank line is folded into the image tag and ends up in the image's paragraph.
            var paragraphs = new List<Paragraph>();

            // Merge standalone italic caption lines following images
            text = MergeImageCaptions(text);

            // Split text into paragraphs (double line breaks create new paragraphs)
            var paragraphTexts = text.Split(new[] { "\n\n" }, StringSplitOptions.None);

            foreach (var paragraphText in paragraphTexts)
            {
                // Skip empty paragraphs
                if (string.IsNullOrWhiteSpace(paragraphText))
                    continue;

                var paragraph = new Paragraph();
                
                // Determine paragraph alignment from markup tags
                var textAlignment = GetTextAlignment(paragraphText);
                // Alignment is read from the whole chunk, so a chunk with any center tag is
                // centred even if it also holds right or left tags.
                paragraph.TextAlignment = textAlignment;

                // Strip alignment tags from text before parsing
                string processedParagraphText = StripAlignmentTags(paragraphText);
                // Images follow an explicit alignment tag; without one they are centred.
                var imageAlignment = processedParagraphText != paragraphText
                    ? textAlignment
                    : Microsoft.UI.Xaml.TextAlignment.Center;

                // Detect explicit first-line indent marker at beginning of a paragraph ("\t" or "**\t")
                bool hasFirstLineIndent = Regex.IsMatch(processedParagraphText, @"^\s*(\*\*|_)?\t");
                // The pattern allows ** or _ before the tab: **\tTitle** keeps the ** and drops
                // only the tab, leaving **Title** with a first-line indent of 20 ×
                // textScaleFactor.
                if (hasFirstLineIndent)
                {
                    paragraph.TextIndent = FirstLineTabIndent * textScaleFactor;
                    // Remove the literal tab marker from the parsed text to prevent double spacing or artifacts
                    processedParagraphText = Regex.Replace(processedParagraphText, @"^(\s*)(\*\*|_)?\t", "$1$2");
                }

                // Chunks containing a matrix reference take a separate path that keeps text,
                // matrices and style wrappers in source order; they get the default half-line
                // bottom margin and none of the image spacing below.
                if (TryPopulateMatrixV1Paragraph(
                    paragraph,
                    processedParagraphText.Trim(),
                    baseFontSize,
                    textScaleFactor,
                    imageAlignment,
                    matrixPreparation))
                {
                    paragraph.Margin = new Thickness(0, 0, 0, baseFontSize * textScaleFactor * 0.5);
                    paragraphs.Add(paragraph);
                    continue;
                }

                // The three lists do not record where their items sat relative to each other, so
                // placement below depends only on which lists are non-empty.
                var (textRuns, images, mathElements) = ParseTextRunsImagesAndMath(
                    processedParagraphText.Trim(),
                    baseFontSize,
                    textScaleFactor,
                    imageAlignment,
                    matrixPreparation);

                // Only treat as image context if there are actual Image controls or image-related elements.
                bool isImageContext = images.Count > 0 || 
                                      mathElements.Any(e => IsImageRelatedElement(e));

                // Text made only of whitespace and \x07 placeholders does not count, so an image
                // preceded by a bare line break is handled as an image-only paragraph.
                bool hasRuns = textRuns.Any(run =>
                    !string.IsNullOrWhiteSpace(run.Text?.Replace("\x07", " ")));

                if (images.Count > 0)
                {
                    // Has images - add text first, then images on their own lines
                    // Strip ALL \x07 before checking visibility
                    if (hasRuns)
                    {
                        foreach (var run in textRuns)
                        {
                            AddRunToParagraph(paragraph, run);
                        }

                        // Then add images on separate lines
                        foreach (var img in images)
                        {
                            // Each image starts on a new line unless the paragraph already ends
                            // with a LineBreak. The wrapping Grid is set to stretch while the
                            // image keeps the HorizontalAlignment it was created with.
                            if (paragraph.Inlines.Count > 0 && !(paragraph.Inlines.Last() is LineBreak))
                            {
                                paragraph.Inlines.Add(new LineBreak());
                            }
                            var container = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
                            container.Children.Add(img);
                            paragraph.Inlines.Add(new InlineUIContainer { Child = container });
                        }

                        // Then add math elements
                        foreach (var element in mathElements)
                        {
                            // Controls, including caption containers and missing-image
                            // placeholders, follow the images whatever their position in the
                            // source text.
                            paragraph.Inlines.Add(new InlineUIContainer { Child = element });
                        }
                    }
                    else
                    {
                        // No text - add ONLY the first image
                        var firstImage = images[0];

                        // The paragraph alignment is taken from the image's HorizontalAlignment,
                        // which CreateImageOrPlaceholder set from the alignment passed down, so an
                        // untagged image-only paragraph ends up centred.
                        var grid = new Grid();

                        // Set alignment based on the image's own horizontal alignment
                        paragraph.TextAlignment = firstImage.HorizontalAlignment switch
                        {
                            HorizontalAlignment.Left => Microsoft.UI.Xaml.TextAlignment.Left,
                            HorizontalAlignment.Right => Microsoft.UI.Xaml.TextAlignment.Right,
                            _ => Microsoft.UI.Xaml.TextAlignment.Center,
                        };

                        grid.HorizontalAlignment = HorizontalAlignment.Stretch;
                        grid.Children.Add(firstImage);

                        var container = new InlineUIContainer { Child = grid };
                        paragraph.Inlines.Add(container);
                    }
                }
                else if (mathElements.Count > 0)
                {
                    // Has math elements - add math elements first
                    foreach (var element in mathElements)
                    {
                        // Controls are placed before any text here, whatever their order in the
                        // source.
                        var container = new InlineUIContainer { Child = element };
                        paragraph.Inlines.Add(container);
                    }

                    // Add any text that exists (though should be rare for math-only paragraphs)
                    foreach (var run in textRuns)
                    {
                        AddRunToParagraph(paragraph, run);
                    }

                    // Reset paragraph alignment to LEFT when there are no text runs
                    if (!textRuns.Any())
                    {
                        // A paragraph of only controls is set to Left even when an alignment tag
                        // asked for Center or Right.
                        paragraph.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Left;
                    }
                }
                else
                {
                    // Only text runs - add normally
                    foreach (var run in textRuns)
                    {
                        AddRunToParagraph(paragraph, run);
                    }
                }
                
                // Image blocks get one line of spacing above and below; the previous paragraph's
                // bottom spacing is raised to match. All other paragraphs get half a line below.
                double imageBlockSpacing = baseFontSize * textScaleFactor * 1.0;
                // Example at base 21 and scale 1: image blocks get 21 above and below, all other
                // paragraphs 10.5 below.
                double defaultParagraphSpacing = baseFontSize * textScaleFactor * 0.5;
                
                // Detect image context for applying major spacing
                if (isImageContext)
                {
                    // Math.Max only raises the previous bottom margin, so when two image blocks
                    // follow each other the earlier one keeps 21 and the gap is 21 plus this
                    // paragraph's top margin of 21.
                    if (paragraphs.Count > 0)
                    {
                        var previousParagraph = paragraphs[paragraphs.Count - 1];
                        var previousMargin = previousParagraph.Margin;
                        previousParagraph.Margin = new Thickness(
                            previousMargin.Left,
                            previousMargin.Top,
                            previousMargin.Right,
                            Math.Max(previousMargin.Bottom, imageBlockSpacing));
                    }
                    paragraph.Margin = new Thickness(0, imageBlockSpacing, 0, imageBlockSpacing);
                }
                else
                {
                    paragraph.Margin = new Thickness(0, 0, 0, defaultParagraphSpacing);
                }

                paragraphs.Add(paragraph);
            }

            return paragraphs;
        }

        /// <summary>
        /// Returns false without touching the paragraph when the text holds no [matrixV1Ref:…]
        /// token; otherwise it fills the paragraph starting from empty formatting and returns true.
        /// </summary>
        private static bool TryPopulateMatrixV1Paragraph(
            Paragraph paragraph,
            string text,
            double baseFontSize,
            double textScaleFactor,
            Microsoft.UI.Xaml.TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation)
        {
            if (!Regex.IsMatch(text, @"\[matrixV1Ref:[A-Za-z0-9]+\]", RegexOptions.CultureInvariant))
            {
                return false;
            }

            AppendMatrixAwareContent(
                paragraph,
                text,
                baseFontSize,
                textScaleFactor,
                alignment,
                matrixPreparation,
                new MatrixInlineFormatting());
            return true;
        }

        /// <summary>
        /// Walks the text left to right in one pass. At each step it finds the next matrix token
        /// and the next style wrapper that encloses a matrix; a wrapper starting at or before the
        /// token wins and its inside is walked recursively with the wrapper's size, color, bold or
        /// italic added. Text outside wrappers and tokens goes to AddNonMatrixSegment, and each
        /// token becomes a matrix control or the unavailable fallback.
        /// </summary>
        private static void AppendMatrixAwareContent(
            Paragraph paragraph,
            string text,
            double baseFontSize,
            double textScaleFactor,
            Microsoft.UI.Xaml.TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation,
            MatrixInlineFormatting formatting)
        {
            int searchIndex = 0;
            while (searchIndex < text.Length)
            {
                // With the one-second timeout, Regex throws a RegexMatchTimeoutException instead
                // of running without limit on a pathological input.
                var matrixMatch = Regex.Match(
                    text.Substring(searchIndex),
                    @"\[matrixV1Ref:([A-Za-z0-9]+)\]",
                    RegexOptions.CultureInvariant,
                    TimeSpan.FromSeconds(1));
                // int.MaxValue stands for no matrix ahead, so any wrapper found compares as
                // earlier.
                int matrixIndex = matrixMatch.Success ? searchIndex + matrixMatch.Index : int.MaxValue;

                var wrapper = FindNextMatrixStyleWrapper(text, searchIndex);
                if (wrapper != null && wrapper.Start <= matrixIndex)
                {
                    if (wrapper.Start > searchIndex)
                    {
                        AddNonMatrixSegment(
                            paragraph,
                            text.Substring(searchIndex, wrapper.Start - searchIndex),
                            baseFontSize,
                            textScaleFactor,
                            alignment,
                            matrixPreparation,
                            formatting);
                    }

                    // Child settings start from the current ones; a wrapper whose value fails to
                    // parse passes them through unchanged.
                    double childBaseFontSize = baseFontSize;
                    var childFormatting = formatting;
                    if (wrapper.Kind == "size")
                    {
                        if (double.TryParse(wrapper.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double explicitBaseFontSize))
                        {
                            // The explicit size replaces the base size rather than scaling it, and
                            // textScaleFactor is still applied further down: <size:30> at scale
                            // 1.5 renders at 45.
                            childBaseFontSize = explicitBaseFontSize;
                        }
                    }
                    else if (wrapper.Kind == "color")
                    {
                        if (ParseHexColor(wrapper.Value) is Color color)
                        {
                            childFormatting = formatting.With(foreground: new SolidColorBrush(color));
                        }
                    }
                    else if (wrapper.Kind == "bold")
                    {
                        childFormatting = formatting.With(
                            fontWeight: new Windows.UI.Text.FontWeight { Weight = 700 });
                    }
                    else if (wrapper.Kind == "italic")
                    {
                        childFormatting = formatting.With(fontStyle: Windows.UI.Text.FontStyle.Italic);
                    }
                    else if (wrapper.Kind is "sup" or "sub")
                    {
                        // Dividing by the scale factor cancels the multiplication done further
                        // down, so content renders at the bounded script size: base 21 at scale 2
                        // gives BoundedScriptSize(42) = 29.82, stored as 14.91. On this path only
                        // the size shrinks; no baseline shift is applied. The 0.01 floor keeps the
                        // divisor above zero.
                        childBaseFontSize = ScriptDisplayConstants.BoundedScriptSize(baseFontSize * textScaleFactor) / Math.Max(textScaleFactor, 0.01);
                    }

                    AppendMatrixAwareContent(
                        paragraph,
                        text.Substring(wrapper.InnerStart, wrapper.InnerLength),
                        childBaseFontSize,
                        textScaleFactor,
                        alignment,
                        matrixPreparation,
                        childFormatting);
                    // Processing resumes after the closing tag or delimiter, so the wrapper's own
                    // markup never reaches the inline parser.
                    searchIndex = wrapper.End;
                    continue;
                }

                // With no further token, the rest of the text is one plain segment and the walk
                // ends.
                if (!matrixMatch.Success || matrixIndex == int.MaxValue)
                {
                    AddNonMatrixSegment(
                        paragraph,
                        text.Substring(searchIndex),
                        baseFontSize,
                        textScaleFactor,
                        alignment,
                        matrixPreparation,
                        formatting);
                    return;
                }

                if (matrixIndex > searchIndex)
                {
                    AddNonMatrixSegment(
                        paragraph,
                        text.Substring(searchIndex, matrixIndex - searchIndex),
                        baseFontSize,
                        textScaleFactor,
                        alignment,
                        matrixPreparation,
                        formatting);
                }

                bool isStandaloneMatrix = false;
                var reference = matrixMatch.Groups[1].Value;
                FrameworkElement element;
                if (matrixPreparation.Values.TryGetValue(reference, out var mapping))
                {
                    // Matrices with five or more columns get a line of their own: a LineBreak
                    // before unless one is already last, and another after. Unresolved references
                    // are never treated this way.
                    isStandaloneMatrix = mapping.ColumnCount >= 5;
                    element = CreateMatrixControl(
                        mapping,
                        baseFontSize,
                        textScaleFactor,
                        formatting.FontWeight,
                        formatting.FontStyle,
                        formatting.Foreground);
                }
                else
                {
                    // A token whose reference has no entry in the prepared Values map shows the
                    // localized unavailable message in its place.
                    element = CreateMatrixUnavailableFallback(baseFontSize, textScaleFactor);
                }

                if (isStandaloneMatrix && paragraph.Inlines.Count > 0 && !(paragraph.Inlines.Last() is LineBreak))
                {
                    paragraph.Inlines.Add(new LineBreak());
                }

                paragraph.Inlines.Add(new InlineUIContainer { Child = element });

                if (isStandaloneMatrix)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }

                // matrixIndex is an absolute position, so adding the match length moves past the
                // token in the full text.
                searchIndex = matrixIndex + matrixMatch.Length;
            }
        }

        /// <summary>
        /// Collects every wrapper starting at or after startIndex that encloses a matrix token and
        /// returns the one starting first; on a tie the longest wins, so of nested wrappers opening
        /// at the same spot the outermost comes first. Returns null when no wrapper encloses a
        /// matrix. Each call rescans the text from startIndex.
        /// </summary>
        private static MatrixStyleWrapper? FindNextMatrixStyleWrapper(string text, int startIndex)
        {
            var candidates = new List<MatrixStyleWrapper>();
            AddTagWrapperCandidates(candidates, text, startIndex, "size", @"<size:([^>]+)>", "</size>");
            AddTagWrapperCandidates(candidates, text, startIndex, "color", @"<color:(#[0-9a-fA-F]{6})>", "</color>");
            AddTagWrapperCandidates(candidates, text, startIndex, "sup", @"<sup>", "</sup>");
            AddTagWrapperCandidates(candidates, text, startIndex, "sub", @"<sub>", "</sub>");
            AddDelimitedWrapperCandidate(candidates, text, startIndex, "bold", "**");
            AddDelimitedWrapperCandidate(candidates, text, startIndex, "italic", "_");

            return candidates
                .OrderBy(candidate => candidate.Start)
                .ThenByDescending(candidate => candidate.End)
                .FirstOrDefault();
        }

        /// <summary>
        /// Finds each opening tag from startIndex on, pairs it with its balanced closing tag and
        /// keeps it only if the inside holds a matrix token. Group 1 of the opening pattern, when
        /// present, becomes the value, e.g. #FF0000 for a color tag; the sup and sub patterns have
        /// no group, so their value is empty. Openings without a closing tag are skipped.
        /// </summary>
        private static void AddTagWrapperCandidates(
            List<MatrixStyleWrapper> candidates,
            string text,
            int startIndex,
            string kind,
            string openingPattern,
            string closingTag)
        {
            foreach (Match opening in Regex.Matches(text.Substring(startIndex), openingPattern, RegexOptions.IgnoreCase))
            {
                int start = startIndex + opening.Index;
                int innerStart = start + opening.Length;
                int closingStart = FindBalancedClosingTag(text, innerStart, openingPattern, closingTag);
                if (closingStart < 0)
                {
                    continue;
                }

                int innerLength = closingStart - innerStart;
                if (!Regex.IsMatch(text.Substring(innerStart, innerLength), @"\[matrixV1Ref:[A-Za-z0-9]+\]"))
                {
                    continue;
                }

                candidates.Add(new MatrixStyleWrapper
                {
                    Start = start,
                    InnerStart = innerStart,
                    InnerLength = innerLength,
                    End = closingStart + closingTag.Length,
                    Kind = kind,
                    Value = opening.Groups.Count > 1 ? opening.Groups[1].Value : string.Empty,
                });
            }
        }

        /// <summary>
        /// Counts depth from 1 at innerStart: an opening found before the next closing adds one, a
        /// closing removes one, and the closing that brings depth to 0 is returned. Example: for
        /// &lt;sup&gt;a&lt;sup&gt;b&lt;/sup&gt;c&lt;/sup&gt; the scan sees the inner opening (2),
        /// the first closing (1), then the second closing, whose index is returned. Returns -1 when
        /// closings run out.
        /// </summary>
        private static int FindBalancedClosingTag(
            string text,
            int innerStart,
            string openingPattern,
            string closingTag)
        {
            var openingRegex = new Regex(openingPattern, RegexOptions.IgnoreCase);
            int depth = 1;
            int cursor = innerStart;
            while (cursor < text.Length)
            {
                var nextOpening = openingRegex.Match(text, cursor);
                int nextClosing = text.IndexOf(closingTag, cursor, StringComparison.OrdinalIgnoreCase);
                if (nextClosing < 0)
                {
                    return -1;
                }

                if (nextOpening.Success && nextOpening.Index < nextClosing)
                {
                    depth++;
                    cursor = nextOpening.Index + nextOpening.Length;
                    continue;
                }

                depth--;
                if (depth == 0)
                {
                    return nextClosing;
                }

                cursor = nextClosing + closingTag.Length;
            }

            return -1;
        }

        /// <summary>
        /// Pairs delimiters in sequence, the first with the second, the third with the fourth and
        /// so on, and adds only the first pair whose inside holds a matrix token, then stops.
        /// Example: in **x** **[matrixV1Ref:A]** the first pair wraps x and is passed over, the
        /// second is added. An unpaired delimiter ends the search.
        /// </summary>
        private static void AddDelimitedWrapperCandidate(
            List<MatrixStyleWrapper> candidates,
            string text,
            int startIndex,
            string kind,
            string delimiter)
        {
            int start = text.IndexOf(delimiter, startIndex, StringComparison.Ordinal);
            while (start >= 0)
            {
                int innerStart = start + delimiter.Length;
                int innerEnd = text.IndexOf(delimiter, innerStart, StringComparison.Ordinal);
                if (innerEnd < 0)
                {
                    return;
                }

                int innerLength = innerEnd - innerStart;
                if (Regex.IsMatch(text.Substring(innerStart, innerLength), @"\[matrixV1Ref:[A-Za-z0-9]+\]"))
                {
                    candidates.Add(new MatrixStyleWrapper
                    {
                        Start = start,
                        InnerStart = innerStart,
                        InnerLength = innerLength,
                        End = innerEnd + delimiter.Length,
                        Kind = kind,
                        Value = string.Empty,
                    });
                    return;
                }

                start = text.IndexOf(delimiter, innerEnd + delimiter.Length, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Parses a plain segment with the general inline parser and applies the inherited bold,
        /// italic and color to its text runs only. Images and controls follow the runs, each placed
        /// directly in an InlineUIContainer without the Grid wrapper or spacing ParseMarkup gives
        /// images; size arrives through baseFontSize, not formatting.
        /// </summary>
        private static void AddNonMatrixSegment(
            Paragraph paragraph,
            string text,
            double baseFontSize,
            double textScaleFactor,
            Microsoft.UI.Xaml.TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation,
            MatrixInlineFormatting formatting)
        {
            var (textRuns, images, mathElements) = ParseTextRunsImagesAndMath(text, baseFontSize, textScaleFactor, alignment, matrixPreparation);
            foreach (var run in textRuns)
            {
                if (formatting.FontWeight != null)
                {
                    run.FontWeight = formatting.FontWeight.Value;
                }
                if (formatting.FontStyle != null)
                {
                    run.FontStyle = formatting.FontStyle.Value;
                }
                if (formatting.Foreground != null)
                {
                    run.Foreground = formatting.Foreground;
                }
                AddRunToParagraph(paragraph, run);
            }
            foreach (var image in images)
            {
                paragraph.Inlines.Add(new InlineUIContainer { Child = image });
            }
            foreach (var element in mathElements)
            {
                paragraph.Inlines.Add(new InlineUIContainer { Child = element });
            }
        }

        /// <summary>
        /// Parses text into runs, images, and math elements.
        /// </summary>
        private static (List<Run> textRuns, List<Image> images, List<FrameworkElement> mathElements) ParseTextRunsImagesAndMath(
            string text,
            double baseFontSize,
            double textScaleFactor,
            Microsoft.UI.Xaml.TextAlignment alignment,
            MatrixV1RenderingPreparation matrixPreparation)
        {
            // Scans the text once with the combined pattern below. Text between matches becomes
            // plain Runs at baseFontSize × textScaleFactor, and each match becomes a run, an image
            // or a control according to its capture group. Bold, italic, size and color contents
            // are parsed recursively, and images and controls found inside are hoisted into the
            // same lists; only the order within each list is kept.
            var textRuns = new List<Run>();
            var images = new List<Image>();
            var mathElements = new List<FrameworkElement>();

            // Regex patterns for parsing - match iOS structure
            var regexPattern = @"\[image:([^,\]]+)(?:,([^\]]+))?\]|\[fraction:([^/\]]+)/([^\]]+)\]|\[fractionString:numerator:([^,\]]+),denominator:([^\]]+)\]|\[matrixV1Ref:([A-Za-z0-9]+)\]|\[math:([^\]]+)\]|\*\*([^*]+)\*\*|_([^_]+)_|<sup>(.+?)</sup>|<sub>(.+?)</sub>|<size:([^>]+)>(.+?)</size>|<color:(#[0-9a-fA-F]{6})>(.+?)</color>";
            
            // A match starting earlier in the text wins, and at the same position the earlier
            // alternative wins. Groups 1–16 follow the order of the alternatives: image name and
            // parameters, the two fraction forms, matrix reference, math, bold, italic, sup, sub,
            // size value and text, color value and text. Singleline lets sup, sub, size and color
            // spans cross newlines.
            var combinedRegex = new Regex(regexPattern, RegexOptions.Singleline);

            int lastIndex = 0;
            var matches = combinedRegex.Matches(text);

            foreach (Match match in matches)
            {
                // Add text before the match if any
                if (match.Index > lastIndex)
                {
                    var beforeText = text.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(beforeText))
                    {
                        textRuns.Add(CreateRun(beforeText, baseFontSize * textScaleFactor));
                    }
                }

                if (match.Groups[1].Success)
                {
                    // Image match - image name takes priority, parse appended numeric dimensions
                    string imageName = match.Groups[1].Value.Trim();
                    string paramsString = match.Groups[2].Success ? match.Groups[2].Value.Trim() : "";
                    
                    // Determine image alignment from explicit alignment tags
                    var imageAlignment = GetImageAlignment(text, alignment);
                    
                    // Extract caption if present in params - match iOS logic
                    string captionText = null;
                    // A caption merged in by MergeImageCaptions arrives as caption:_text_ among
                    // the parameters; it is cut out and leftover commas trimmed, so
                    // w=0.5,caption:_A cat_ gives caption A cat and parameters w=0.5.
                    if (!string.IsNullOrEmpty(paramsString))
                    {
                        var captionMatch = Regex.Match(paramsString, @"caption:_([^_]+)_");
                        if (captionMatch.Success)
                        {
                            captionText = captionMatch.Groups[1].Value;
                            // Remove caption from params string
                            paramsString = Regex.Replace(paramsString, @",?caption:_[^_]+_", "").Trim(',');
                        }
                    }
                    
                    // Create image with caption and parameters - match iOS structure
                    var imageElement = CreateImageWithCaption(imageName, paramsString, captionText, imageAlignment, baseFontSize, textScaleFactor);
                    // Only a bare Image goes to the images list; a caption container or the
                    // Missing Image TextBlock is another element type and goes to the control
                    // list, where IsImageRelatedElement still marks the paragraph as an image
                    // block.
                    if (imageElement is Image img)
                    {
                        images.Add(img);
                    }
                    else
                    {
                        mathElements.Add(imageElement);
                    }
                }
                else if (match.Groups[3].Success && match.Groups[4].Success)
                {
                    // Fraction match: [fraction:numerator/denominator]
                    string numerator = match.Groups[3].Value.Trim();
                    string denominator = match.Groups[4].Value.Trim();
                    
                    // Create fraction control
                    var fractionControl = CreateFractionControl(numerator, denominator, baseFontSize, textScaleFactor);
                    mathElements.Add(fractionControl);
                }
                else if (match.Groups[5].Success && match.Groups[6].Success)
                {
                    // Fraction match: [fractionString:numerator:N,denominator:D]
                    string numerator = match.Groups[5].Value.Trim();
                    string denominator = match.Groups[6].Value.Trim();
                    
                    // Create fraction control
                    var fractionControl = CreateFractionControl(numerator, denominator, baseFontSize, textScaleFactor);
                    mathElements.Add(fractionControl);
                }
                else if (match.Groups[7].Success)
                {
                    // Matrix reference
                    string reference = match.Groups[7].Value;
                    
                    // An unresolved reference yields the unavailable fallback rather than dropping
                    // the token.
                    if (matrixPreparation.Values.TryGetValue(reference, out var mapping))
                    {
                        var matrixControl = CreateMatrixControl(mapping, baseFontSize, textScaleFactor);
                        mathElements.Add(matrixControl);
                    }
                    else
                    {
                        var fallback = CreateMatrixUnavailableFallback(baseFontSize, textScaleFactor);
                        mathElements.Add(fallback);
                    }
                }
                else if (match.Groups[8].Success)
                {
                    // Math expression match
                    string expression = match.Groups[8].Value.Trim();
                    
                    // Create math expression control
                    var mathControl = CreateMathExpressionControl(expression, baseFontSize, textScaleFactor);
                    // A null result means the expression gave no elements, e.g. a tag whose
                    // content is only spaces or characters the math pattern does not recognise;
                    // such a tag adds nothing.
                    if (mathControl != null)
                    {
                        mathElements.Add(mathControl);
                    }
                }
                else if (match.Groups[9].Success)
                {
                    // Bold text match: **text**
                    string boldText = match.Groups[9].Value;
                    // Bold content is parsed at the same sizes, so tags nested inside still apply;
                    // weight 700 is then set on every resulting run, including script runs.
                    var (boldTextRuns, boldImages, boldMathElements) = ParseTextRunsImagesAndMath(boldText, baseFontSize, textScaleFactor, alignment, matrixPreparation);

                    foreach (var boldRun in boldTextRuns)
                    {
                        boldRun.FontWeight =  new Windows.UI.Text.FontWeight{Weight = 700};
                        textRuns.Add(boldRun);
                    }

                    images.AddRange(boldImages);
                    mathElements.AddRange(boldMathElements);
                }
                else if (match.Groups[10].Success)
                {
                    // Italic text match: _text_
                    string italicText = match.Groups[10].Value;
                    var (italicTextRuns, italicImages, italicMathElements) = ParseTextRunsImagesAndMath(italicText, baseFontSize, textScaleFactor, alignment, matrixPreparation);

                    foreach (var italicRun in italicTextRuns)
                    {
                        italicRun.FontStyle = Windows.UI.Text.FontStyle.Italic;
                        textRuns.Add(italicRun);
                    }

                    images.AddRange(italicImages);
                    mathElements.AddRange(italicMathElements);
                }
                else if (match.Groups[11].Success)
                {
                    // Superscript text match: <sup>text</sup>
                    string superscriptText = match.Groups[11].Value;
                    // Use reduced size for superscript
                    double superscriptFontSize = ScriptDisplayConstants.BoundedScriptSize(baseFontSize * textScaleFactor);
                    // Script text is not parsed further. The run carries its variant in
                    // _runVariants and becomes a shifted TextBlock when added to a paragraph; at
                    // base 21 and scale 1 its size is 14.91.
                    textRuns.Add(CreateRun(superscriptText, superscriptFontSize,
                        typographyVariant: FontVariants.Superscript));
                }
                else if (match.Groups[12].Success)
                {
                    // Subscript text match: <sub>text</sub>
                    string subscriptText = match.Groups[12].Value;
                    // Use reduced size for subscript
                    double subscriptFontSize = ScriptDisplayConstants.BoundedScriptSize(baseFontSize * textScaleFactor);
                    // Sized like superscript: base 21 at scale 2 gives min(max(29.82, 8), 45) =
                    // 29.82.
                    textRuns.Add(CreateRun(subscriptText, subscriptFontSize,
                        typographyVariant: FontVariants.Subscript));
                }
                else if (match.Groups[13].Success && match.Groups[14].Success)
                {
                    // Size tag match: <size:NUMBER>text</size>
                    string sizeValue = match.Groups[13].Value;
                    // The number is parsed with the current culture and replaces baseFontSize for
                    // the inner content. If parsing fails, the inner text becomes one plain Run
                    // with its tags kept as literal text, so <size:big>**x**</size> shows **x**.
                    string sizedText = match.Groups[14].Value;
                    
                    // Parse the size value
                    if (double.TryParse(sizeValue, out double explicitBaseFontSize))
                    {
                        // Recursively parse the sized text content
                        var (sizedTextRuns, sizedImages, sizedMathElements) = ParseTextRunsImagesAndMath(sizedText, explicitBaseFontSize, textScaleFactor, alignment, matrixPreparation);
                        
                        // Add the parsed runs and elements
                        textRuns.AddRange(sizedTextRuns);
                        images.AddRange(sizedImages);
                        mathElements.AddRange(sizedMathElements);
                    }
                    else
                    {
                        // If size value cannot be parsed, add the sized text as is
                        textRuns.Add(CreateRun(sizedText, baseFontSize * textScaleFactor));
                    }
                }
                else if (match.Groups[15].Success && match.Groups[16].Success)
                {
                    // Color tag match: <color:#FF0000>text</color>
                    string hexColor = match.Groups[15].Value;
                    string text1 = match.Groups[16].Value;
                    
                    // Recursively parse the text content without alignment tags
                    var (coloredTextRuns, coloredImages, coloredMathElements) = ParseTextRunsImagesAndMath(text1, baseFontSize, textScaleFactor, alignment, matrixPreparation);
                    
                    // Apply color to all text runs
                    foreach (var run in coloredTextRuns)
                    {
                        // The color pattern already requires six hex digits, so this parse
                        // succeeds; each run gets its own brush.
                        var color = ParseHexColor(hexColor);
                        if (color != null)
                        {
                            run.Foreground = new SolidColorBrush(color.Value);
                        }
                        textRuns.Add(run);
                    }
                    
                    // Add images and math elements (colors don't apply to images/math)
                    images.AddRange(coloredImages);
                    mathElements.AddRange(coloredMathElements);
                }
                // Note: Alignment tags are now handled at paragraph level, not in inline parsing

                lastIndex = match.Index + match.Length;
            }

            // Add remaining text
            if (lastIndex < text.Length)
            {
                var remainingText = text.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    textRuns.Add(CreateRun(remainingText, baseFontSize * textScaleFactor));
                }
            }

            return (textRuns, images, mathElements);
        }

        /// <summary>
        /// Creates a Run with the specified properties.
        /// </summary>
        private static Run CreateRun(string text, double fontSize,
            FontWeight? fontWeight = null, FontStyle? fontStyle = null,
            FontVariants? typographyVariant = null, SolidColorBrush? foreground = null)
        {
            // Weight, style and color are set only when given, leaving the Run's defaults
            // otherwise. The variant is not set on the Run itself; it goes into _runVariants keyed
            // by this Run object and lives only as long as the Run does.
            var run = new Run
            {
                Text = text,
                FontSize = fontSize
            };

            if (fontWeight.HasValue)
                run.FontWeight = fontWeight.Value;

            if (fontStyle.HasValue)
                run.FontStyle = fontStyle.Value;

            if (typographyVariant.HasValue)
                _runVariants.AddOrUpdate(run, typographyVariant.Value);

            if (foreground != null)
                run.Foreground = foreground;

            return run;
        }

        /// <summary>
        /// Splits run text on real newlines and the \x07 placeholder, inserting a LineBreak for
        /// each. Empty pieces add no Run but their breaks remain, so a\x07\x07b gives Run a,
        /// LineBreak, LineBreak, Run b. Each piece is a new Run copying size, weight, style,
        /// foreground and script variant, and script pieces become shifted inlines through
        /// AddSingleRunInline.
        /// </summary>
        private static void AddRunToParagraph(Paragraph paragraph, Run run)
        {
            // Check if text contains literal \n characters (from markup)
            if (run.Text.Contains("\n") || run.Text.Contains("\x07"))
            {
                // Split by either actual newline \n or assigned \x07 and create a LineBreak inline for each separator
                string[] lines = run.Text.Replace("\x07", "\n").Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    // Add the text if it's not empty
                    if (!string.IsNullOrEmpty(lines[i]))
                    {
                        // Create new run with the same formatting
                        var newRun = new Run
                        {
                            Text = lines[i],
                            FontSize = run.FontSize,
                            FontWeight = run.FontWeight,
                            FontStyle = run.FontStyle
                        };
                        
                        // Preserve foreground color if it was set (for color tags)
                        if (run.Foreground != null)
                        {
                            newRun.Foreground = run.Foreground;
                        }
                        
                        // Preserve superscript/subscript formatting
                        var variant = GetRunVariant(run);
                        if (variant != FontVariants.Normal)
                        {
                            _runVariants.AddOrUpdate(newRun, variant);
                        }
                        
                        AddSingleRunInline(paragraph, newRun);
                    }
                    
                    // Add LineBreak between lines (except after the last line)
                    if (i < lines.Length - 1)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }
                }
            }
            else
            {
                AddSingleRunInline(paragraph, run);
            }
        }

        /// <summary>
        /// Fixed-size inline scripts do not scale when TextScaleFactor changes. Update the retained
        /// control with the BoundedScriptSize and baseline transform instead.
        /// </summary>
        public static bool TryUpdateScriptInlineScale(InlineUIContainer container, double scaledBaseFontSize)
        {
            if (container == null)
            {
                return false;
            }

            // Only TextBlocks made by CreateScriptInline carry ScriptInlineMetadata in Tag; any
            // other container returns false so the caller tries its other cases. A null container
            // also returns false.
            if (container.Child is not TextBlock textBlock || textBlock.Tag is not ScriptInlineMetadata metadata)
            {
                return false;
            }

            // Size and shift are recomputed from the new base: at 31.5 (21 × 1.5) the size is
            // 22.37 and a superscript rises 31.5 × (0.12 + 0.15 × 1.5^1.3) ≈ 11.8. A negative Y
            // moves superscripts up and a positive Y moves subscripts down.
            double boundedScale = ScriptDisplayConstants.BoundedScriptSize(scaledBaseFontSize);
            textBlock.FontSize = boundedScale;

            double scriptHeight = metadata.Variant == FontVariants.Superscript
                ? ScriptDisplayConstants.CalculateSuperscriptOffset(scaledBaseFontSize)
                : ScriptDisplayConstants.CalculateSubscriptDepth(scaledBaseFontSize);
            double translateY = metadata.Variant == FontVariants.Superscript
                ? -scriptHeight
                : scriptHeight;

            // An existing TranslateTransform is updated in place rather than replaced.
            if (textBlock.RenderTransform is TranslateTransform translateTransform)
            {
                translateTransform.Y = translateY;
            }
            else
            {
                textBlock.RenderTransform = new TranslateTransform { Y = translateY };
            }

            return true;
        }

        /// <summary>
        /// Runs with no recorded variant count as Normal.
        /// </summary>
        private static FontVariants GetRunVariant(Run run) =>
            _runVariants.TryGetValue(run, out var variant) ? (FontVariants)variant : FontVariants.Normal;

        private static void AddSingleRunInline(Paragraph paragraph, Run run)
        {
            var variant = GetRunVariant(run);
            // Scripts become shifted TextBlocks; every other run, bold, italic and colored ones
            // included, is added as it is.
            if (variant == FontVariants.Superscript || variant == FontVariants.Subscript)
            {
                paragraph.Inlines.Add(CreateScriptInline(run, variant));
                return;
            }

            paragraph.Inlines.Add(run);
        }

        private static Inline CreateScriptInline(Run sourceRun, FontVariants scriptVariant)
        {
            // The base size is inferred back from the script size: 14.91 / 0.71 = 21, giving a
            // superscript rise of 21 × (0.12 + 0.15) = 5.67 or a subscript drop of 21 × (0.14 +
            // 0.16) = 6.3. A script held at the 8 minimum is taken as base 11.27, not its original
            // base.
            double contextualBaseSize = ScriptDisplayConstants.EstimateBaseSizeFromScriptSize(sourceRun.FontSize);
            double scriptHeight = scriptVariant == FontVariants.Superscript
                ? ScriptDisplayConstants.CalculateSuperscriptOffset(contextualBaseSize)
                : ScriptDisplayConstants.CalculateSubscriptDepth(contextualBaseSize);

            // The TextBlock copies text, size, weight, style and family from the run, and its
            // RenderTransform moves it up or down without changing how the line is laid out.
            var scriptTextBlock = new TextBlock
            {
                Text = sourceRun.Text,
                FontSize = sourceRun.FontSize,
                FontWeight = sourceRun.FontWeight,
                FontStyle = sourceRun.FontStyle,
                FontFamily = sourceRun.FontFamily,
                // Zero padding and margin keep the script glyphs tight to the surrounding text.
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Tag = new ScriptInlineMetadata { Variant = scriptVariant }
            };

            if (sourceRun.Foreground != null)
            {
                scriptTextBlock.Foreground = sourceRun.Foreground;
            }

            scriptTextBlock.RenderTransform = new TranslateTransform
            {
                Y = scriptVariant == FontVariants.Superscript ? -scriptHeight : scriptHeight
            };

            return new InlineUIContainer { Child = scriptTextBlock };
        }
        
        /// <summary>
        /// Checks if an element is related to image display (including missing image placeholders).
        /// </summary>
        private static bool IsImageRelatedElement(FrameworkElement element)
        {
            // Recurses through StackPanel, Grid and Border children. The placeholder is recognised
            // by its Missing Image text, compared ignoring case; any other element type returns
            // false.
            if (element is Microsoft.UI.Xaml.Controls.Image)
                return true;
                
            // Check if it's a TextBlock that shows "Missing Image"
            if (element is TextBlock textBlock)
                return string.Equals(textBlock.Text, "Missing Image", StringComparison.OrdinalIgnoreCase);
                
            // Check if it's a StackPanel containing image-related elements
            if (element is StackPanel stackPanel)
            {
                return stackPanel.Children.OfType<FrameworkElement>().Any(IsImageRelatedElement);
            }
            
            // Check if it's a Grid containing image-related elements
            if (element is Microsoft.UI.Xaml.Controls.Grid grid)
            {
                return grid.Children.OfType<FrameworkElement>().Any(IsImageRelatedElement);
            }
            
            // Check if it's a Border containing image-related elements
            if (element is Microsoft.UI.Xaml.Controls.Border border && border.Child is FrameworkElement child)
            {
                return IsImageRelatedElement(child);
            }
            
            return false;
        }

        /// <summary>
        /// Parses a hex color string and returns a Color object.
        /// </summary>
        /// <param name="hexColor">Hex color string in #RRGGBB form (the # is optional)</param>
        /// <returns>Color object or null if parsing fails</returns>
        private static Color? ParseHexColor(string hexColor)
        {
            // Example: #FF8000 gives opaque (255, 128, 0). Any length other than six after leading
            // # characters are trimmed returns null, and non-hex digits make Convert.ToByte throw,
            // which is caught and also returns null. Alpha is always 255.
            try
            {
                // Remove # if present
                string hex = hexColor.TrimStart('#');
                
                // 6-character hexadecimal support
                if (hex.Length == 6)
                {
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    return Color.FromArgb(255, r, g, b);
                }
            }
            catch (Exception)
            {
                // Color parsing failed, return null to use default
            }
            
            return null;
        }

        /// <summary>
        /// Determines text alignment from markup tags (iOS-matching).
        /// </summary>
        public static Microsoft.UI.Xaml.TextAlignment GetTextAlignment(string markupText)
        {
            // Tags are looked for anywhere in the text, opening or closing, in both <tag> and
            // [tag] forms, and the first kind found in the order center, right, left decides. Null
            // or empty text and text without tags give Left.
            if (string.IsNullOrEmpty(markupText))
                return Microsoft.UI.Xaml.TextAlignment.Left;

            // Check for center alignment tags
            if (Regex.IsMatch(markupText, @"</?center>|\[/??center\]", RegexOptions.IgnoreCase))
            {
                return Microsoft.UI.Xaml.TextAlignment.Center;
            }

            // Check for right alignment tags
            if (Regex.IsMatch(markupText, @"</?right>|\[/??right\]", RegexOptions.IgnoreCase))
            {
                return Microsoft.UI.Xaml.TextAlignment.Right;
            }

            // Check for left alignment tags
            if (Regex.IsMatch(markupText, @"</?left>|\[/??left\]", RegexOptions.IgnoreCase))
            {
                return Microsoft.UI.Xaml.TextAlignment.Left;
            }

            // Default to left alignment
            return Microsoft.UI.Xaml.TextAlignment.Left;
        }

        /// <summary>
        /// Determines image alignment from alignment tags in the markup.
        /// </summary>
        private static Microsoft.UI.Xaml.TextAlignment GetImageAlignment(string markupText, Microsoft.UI.Xaml.TextAlignment paragraphAlignment)
        {
            // Checks left, then right, then center, the reverse of GetTextAlignment's order.
            // ParseMarkup strips these tags before the text reaches ParseTextRunsImagesAndMath, so
            // on that path the passed alignment is normally the result.
            if (Regex.IsMatch(markupText, @"</?left>|\[/??left\]", RegexOptions.IgnoreCase))
            {
                return Microsoft.UI.Xaml.TextAlignment.Left;
            }

            if (Regex.IsMatch(markupText, @"</?right>|\[/??right\]", RegexOptions.IgnoreCase))
            {
                return Microsoft.UI.Xaml.TextAlignment.Right;
            }

            if (Regex.IsMatch(markupText, @"</?center>|\[/??center\]", RegexOptions.IgnoreCase))
            {
                return Microsoft.UI.Xaml.TextAlignment.Center;
            }

            // With no tag in the text, the image follows the alignment passed in
            return paragraphAlignment;
        }

        /// <summary>
        /// Merges standalone italic caption lines that follow images into image parameters.
        /// </summary>
        private static string MergeImageCaptions(string text)
        {
            // Match image marker followed by newlines and a centered/standard italic text caption line
            // Group 1: The image marker [image:name] or [image:name,params]
            // Group 2: The extracted standalone bold/italic caption text
            string pattern = @"(\[image:[^\]]+\])\s*\n+\s*(?:<center>\s*)?(?:<color:[^>]+>\s*)?(?:<size:\d+>\s*)?\s*(?:_|\*|<i>)([^_*<]+?)(?:_|\*|</i>)\s*(?:</size>)?\s*(?:</color>)?\s*(?:</center>)?";
            
            // Example: [image:cat]\n\n<center>_A cat_</center> becomes [image:cat,caption:_A
            // cat_]. Only real newlines count between image and caption, and by this point single
            // breaks are \x07, so a caption must follow a blank line. Surrounding center, color
            // and size tags are consumed, and the caption may not contain _, * or <.
            return Regex.Replace(text, pattern, m =>
            {
                string imageMarker = m.Groups[1].Value;
                string captionText = m.Groups[2].Value.Trim();
                
                // Remove the closing bracket ] from the image marker, append ,caption:_text_], and put it back
                return imageMarker.TrimEnd(']') + ",caption:_" + captionText + "_]";
            }, RegexOptions.Singleline);
        }

        /// <summary>
        /// Ensures separate top-level image blocks remain separate paragraphs instead of collapsing into
        /// in-line <l> rendering when a preceding newline is escaped as \\n.
        /// </summary>
        internal static string NormalizeStandaloneImageParagraphs(string text)
        {
            // Example: Text\n[image:a]\nMore becomes Text\n\n[image:a]\n\nMore. The first pass
            // turns a lone newline, real or the two-character \n, before an image-only line into a
            // blank line; the second does the same after such a line when the next line is not
            // already blank. Lines with text beside the image are left alone.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Promote standalone single-image lines that are currently connected to the previous line
            // via a single real or escaped newline into a full blank-line paragraph break (\n\n).
            var normalized = Regex.Replace(
                text,
                @"(?<!\n)(?<!\\n)(?:\r?\n|\\n)(?=[ \t]*\[image:[^\]\r\n]+\][ \t]*(?:\r?\n|\\n|$))",
                "\n\n",
                RegexOptions.IgnoreCase);

            // Likewise break the paragraph after a standalone image line that is followed by a single newline.
            normalized = Regex.Replace(
                normalized,
                @"(?m)(^[ \t]*\[image:[^\]\r\n]+\][ \t]*)(?:\r?\n|\\n)(?![ \t]*(?:\r?\n|\\n))",
                "$1\n\n",
                RegexOptions.IgnoreCase);

            return normalized;
        }

        /// <summary>
        /// Removes image tags from text.
        /// </summary>
        private static string HandleImageTags(string text)
        {
            // Removes each tag with its parameters, which include any caption merged into it.
            return Regex.Replace(text, @"\[image:[^\]]+\]", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Creates an Image element with optional caption text in a StackPanel.
        /// Matches iOS/Android structure: image + separate caption that inherits parameter alignment.
        /// </summary>
        private static FrameworkElement CreateImageWithCaption(
            string imageName,
            string imageParams,
            string? captionText,
            Microsoft.UI.Xaml.TextAlignment alignment,
            double baseFontSize,
            double textScaleFactor)
        {
            // Always create the raw image/placeholder first
            var imageElement = CreateImageOrPlaceholder(imageName, imageParams, alignment);

            // If no caption or it's a missing placeholder, return the raw element
            if (string.IsNullOrWhiteSpace(captionText) || imageElement is TextBlock)
                return imageElement;

            // Create container StackPanel to hold image and joined caption - match iOS structure
            var container = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical,
                HorizontalAlignment = alignment switch
                {
                    Microsoft.UI.Xaml.TextAlignment.Center => HorizontalAlignment.Center,
                    Microsoft.UI.Xaml.TextAlignment.Left => HorizontalAlignment.Left,
                    Microsoft.UI.Xaml.TextAlignment.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                }
            };

            // Add image first
            container.Children.Add(imageElement);

            // Create styled caption with LineBreak support
            var captionParts = captionText.Split(new[] { "\\n", "\n" }, StringSplitOptions.None);
            
            // The caption is split on both the two-character \n and a real newline, each part
            // trimmed and separated by a LineBreak, so Fig. 1\nSide view gives two centred gray
            // italic lines at 14 × textScaleFactor. RescaleRichTextBlockInPlace later resizes this
            // TextBlock through the StackPanel.
            var captionTextBlock = new TextBlock
            {
                FontSize = 14 * textScaleFactor,
                FontStyle = FontStyle.Italic,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, // Caption below the image, centered
                Margin = new Thickness(0, 4, 0, 0), // Add separation after picture for caption
                TextWrapping = TextWrapping.Wrap
            };

            for (int i = 0; i < captionParts.Length; i++)
            {
                if (i > 0)
                {
                    captionTextBlock.Inlines.Add(new LineBreak());
                }
                captionTextBlock.Inlines.Add(new Run { Text = captionParts[i].Trim() });
            }

            container.Children.Add(captionTextBlock);

            return container;
        }

        /// <summary>
        /// Creates an Image element or missing indicator TextBlock.
        /// </summary>
        private static FrameworkElement CreateImageOrPlaceholder(string imageName, string imageParams, Microsoft.UI.Xaml.TextAlignment alignment)
        {
            // First, try to find the image file (this determines if we should display the image at all)
            string imageUri = string.Empty;
            
            // A path comes back even when nothing was found (the expected bundled location), so
            // existence is checked separately below.
            imageUri = FindImageUri(imageName);

            bool isEncrypted = IsEncryptedImageUri(imageUri);
            string encryptedLogicalPath = isEncrypted ? ExtractEncryptedLogicalPath(imageUri) : string.Empty;
            // Plain paths are checked on disk and encrypted ones through SecureContentManager; if
            // neither exists the tag is reported as not_found and the placeholder is returned.
            bool fileExists = !isEncrypted && !string.IsNullOrWhiteSpace(imageUri) && File.Exists(imageUri);
            bool encryptedExists = isEncrypted && !string.IsNullOrWhiteSpace(encryptedLogicalPath) && SecureContentManager.EncryptedFileExists(encryptedLogicalPath);

            // Only show "Missing Image" if the actual image file is not found
            if (!fileExists && !encryptedExists)
            {
                FlagMissingImage(imageName, "not_found");
                return CreateMissingImagePlaceholder();
            }

            Microsoft.UI.Xaml.Media.ImageSource imageSource;
            if (isEncrypted)
            {
                // Decryption makes the caller wait until bytes are available or come from cache;
                // the BitmapImage is returned at once and filled asynchronously, so the picture
                // can appear after layout.
                var encryptedBytes = TryGetEncryptedImageBytes(encryptedLogicalPath);
                if (encryptedBytes == null || encryptedBytes.Length == 0)
                {
                    // Decryption returned nothing — reported separately from a file that is not found.
                    FlagMissingImage(imageName, "decode_failed");
                    return CreateMissingImagePlaceholder();
                }

                var bitmapImage = new BitmapImage();
                // The task is discarded; if decoding fails the bitmap simply stays empty.
                _ = ApplyEncryptedBytesToBitmapAsync(bitmapImage, encryptedBytes);
                imageSource = bitmapImage;
            }
            else
            {
                // A plain file is loaded through a URI made from its absolute path.
                imageSource = new BitmapImage(new Uri(imageUri));
            }

            // Create image element
            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = imageSource,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = alignment switch
                {
                    Microsoft.UI.Xaml.TextAlignment.Center => HorizontalAlignment.Center,
                    Microsoft.UI.Xaml.TextAlignment.Left => HorizontalAlignment.Left,
                    Microsoft.UI.Xaml.TextAlignment.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                }
            };

            // Parse image parameters (e.g., "w=300,h=200" or "ipad=0.65")
            var (parsedWidth, parsedHeight, parsedMargin, parsedWidthRatio) = ParseImageParameters(imageParams);
            // Width is a share of the window-based content width: a ratio is used directly, an
            // absolute w is divided by that width, otherwise 0.3. At width 840: w=300 gives 0.357
            // and 300 px; no w gives 252 px; w=0.5 with a 600 override gives min(420, 598) = 420
            // and MaxWidth 600.
            double screenWidth = GetActualContentWidth();
            double pageWidthLimit = _availableImageWidthOverride ?? screenWidth;
            image.MaxWidth = pageWidthLimit;
            double resolvedWidth = parsedWidthRatio.HasValue
                ? Math.Clamp(parsedWidthRatio.Value, 0d, 1d)
                : parsedWidth.HasValue
                    ? Math.Clamp(parsedWidth.Value / Math.Max(1d, screenWidth), 0d, 1d)
                    : 0.3d;
            // Subtracting 2 keeps the width just under the page limit; a limit below 2 yields
            // width 0.
            double finalWidth = Math.Min(screenWidth * resolvedWidth, Math.Max(0d, pageWidthLimit - 2));
            // The ratio stays on Tag so ApplyImageToFitAvailableWidth can recompute the width from
            // the current content width later.
            image.Tag = new ImageSizingMetadata { WidthRatio = resolvedWidth };
            image.Width = finalWidth;

            // Height is applied as given, and with Stretch.Uniform the picture keeps its aspect
            // ratio inside both bounds.
            if (parsedHeight.HasValue)
            {
                image.Height = parsedHeight.Value;
            }

            if (parsedMargin.HasValue)
            {
                image.Margin = parsedMargin.Value;
            }

            return image;
        }

        /// <summary>
        /// Creates a missing image placeholder matching Android/iOS pattern.
        /// </summary>
        private static FrameworkElement CreateMissingImagePlaceholder()
        {
            // The text must stay Missing Image because IsImageRelatedElement identifies the
            // placeholder by it, and CreateImageWithCaption returns it without a caption because
            // it is a TextBlock.
            return new TextBlock
            {
                Text = "Missing Image",
                FontFamily = new FontFamily(DefaultFontFamily),
                FontSize = 22,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 10)
            };
        }

        private static bool IsEncryptedImageUri(string? value)
        {
            // The prefix check ignores case; null or whitespace values are not encrypted URIs.
            return !string.IsNullOrWhiteSpace(value)
                && value.StartsWith(EncryptedImageUriPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildEncryptedImageUri(string logicalPath)
        {
            // A blank logical path yields the empty string, which IsEncryptedImageUri rejects.
            return string.IsNullOrWhiteSpace(logicalPath) ? string.Empty : $"{EncryptedImageUriPrefix}{logicalPath}";
        }

        private static string ExtractEncryptedLogicalPath(string value)
        {
            return IsEncryptedImageUri(value)
                ? value[EncryptedImageUriPrefix.Length..]
                : string.Empty;
        }

        /// <summary>
        /// Cache first, then decryption. Null or empty results and exceptions return null and are
        /// not cached, so a failed decrypt is tried again on the next render; successful bytes stay
        /// until the caches are cleared.
        /// </summary>
        private static byte[]? TryGetEncryptedImageBytes(string logicalPath)
        {
            if (string.IsNullOrWhiteSpace(logicalPath))
            {
                return null;
            }

            if (_encryptedImagePayloadCache.TryGetValue(logicalPath, out var cachedBytes))
            {
                return cachedBytes;
            }

            try
            {
                // GetAwaiter().GetResult() waits synchronously for the async decrypt, so the
                // calling thread, the UI thread when rendering, waits until it completes.
                var decryptedBytes = SecureContentManager.DecryptBytesAsync(logicalPath).GetAwaiter().GetResult();
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    return null;
                }

                // TryAdd keeps the copy stored first if two callers decrypt the same path at once.
                _encryptedImagePayloadCache.TryAdd(logicalPath, decryptedBytes);
                return decryptedBytes;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task ApplyEncryptedBytesToBitmapAsync(BitmapImage bitmap, byte[] imageBytes)
        {
            if (bitmap == null || imageBytes == null || imageBytes.Length == 0)
            {
                return;
            }

            try
            {
                // The stream is rewound to the start after writing so SetSourceAsync reads the
                // whole image.
                using var memoryStream = new InMemoryRandomAccessStream();
                await memoryStream.WriteAsync(imageBytes.AsBuffer());
                memoryStream.Seek(0);
                await bitmap.SetSourceAsync(memoryStream);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses image parameters from Android-compatible parameter string.
        /// Supports comma-separated parameters like "w=300,h=200,ipad=0.65,mac=0.33".
        /// </summary>
        private static (double? Width, double? Height, Thickness? Margin, double? WidthRatio) ParseImageParameters(string paramsStr)
        {
            // Example: w=300,h=200,ipad=0.65 gives width 300 and height 200, with ipad ignored
            // because a width is already set; ipad=0.65,mac=0.33 gives ratio 0.65. Pairs without
            // exactly one = are skipped, keys are compared lower-cased, and unparseable values are
            // ignored.
            double? parsedWidth = null;
            double? parsedHeight = null;
            Thickness? parsedMargin = null;
            double? parsedWidthRatio = null;

            if (!string.IsNullOrEmpty(paramsStr))
            {
                // Parse comma-separated parameters
                foreach (var param in paramsStr.Split(','))
                {
                    var paramPair = param.Trim().Split('=');
                    if (paramPair.Length == 2)
                    {
                        string key = paramPair[0].Trim().ToLower();
                        string valueStr = paramPair[1].Trim();

                        // Skip iOS/iPad specific calculations
                        if (IsIOSIPadParameter(key, valueStr)) continue;

                        // Try to evaluate numeric value
                        if (TryEvaluateNumericParameter(valueStr, out double value))
                        {
                            switch (key)
                            {
                                case "w":
                                    // Values in (0, 1] are ratios and anything else an absolute
                                    // width: w=1 means full width, w=1.5 means 1.5 pixels, and 0
                                    // or a negative number ends up clamped to 0 width.
                                    if (value > 0 && value <= 1) parsedWidthRatio = value;
                                    else parsedWidth = value;
                                    break;
                                case "h":
                                    parsedHeight = value;
                                    break;
                                case "ipad":
                                    // Used only when no width has been set yet.
                                    if (!parsedWidth.HasValue && !parsedWidthRatio.HasValue)
                                    {
                                        if (value > 0 && value <= 1) parsedWidthRatio = value;
                                        else parsedWidth = value;
                                    }
                                    break;
                                case "mac":
                                    if (!parsedWidth.HasValue && !parsedWidthRatio.HasValue)
                                    {
                                        if (value > 0 && value <= 1) parsedWidthRatio = value;
                                        else parsedWidth = value;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }

            return (parsedWidth, parsedHeight, parsedMargin, parsedWidthRatio);
        }

        private static bool IsIOSIPadParameter(string key, string valueStr)
        {
            // Only w and ipad values containing calculatedScreenWidth, compared case-sensitively,
            // are skipped; the same token in mac or h goes on to TryEvaluateNumericParameter.
            return (key == "w" && valueStr.Contains("calculatedScreenWidth")) ||
                   (key == "ipad" && valueStr.Contains("calculatedScreenWidth"));
        }

        private static bool TryEvaluateNumericParameter(string rawValue, out double result)
        {
            // Plain numbers parse with the invariant culture. Otherwise calculatedScreenWidth in
            // any case is replaced by the content width, whitespace removed, and the expression
            // computed: at width 840, calculatedScreenWidth * 0.5 becomes 840*0.5 = 420. Blank
            // input, disallowed characters or a compute error return false with result 0.
            result = 0;
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            if (double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double directValue))
            {
                result = directValue;
                return true;
            }

            double screenWidth = GetActualContentWidth();
            string expression = Regex.Replace(rawValue, @"(?i)calculatedscreenwidth", screenWidth.ToString(CultureInfo.InvariantCulture));
            expression = Regex.Replace(expression, @"\s+", "");

            // Only digits, dots, + - * / and parentheses pass, so DataTable.Compute sees plain
            // arithmetic and no column names or functions.
            if (!Regex.IsMatch(expression, @"^[0-9\.\+\-\*\/\(\)]+$"))
            {
                return false;
            }

            try
            {
                var table = new DataTable();
                var computed = table.Compute(expression, null);
                if (computed != null && double.TryParse(Convert.ToString(computed, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double resultValue))
                {
                    result = resultValue;
                    return true;
                }
            }
            catch
            {
                // Ignore invalid expression evaluation failures
            }

            return false;
        }

        /// <summary>
        /// Gets the actual content width based on the current window size.
        /// </summary>
        private static double GetActualContentWidth()
        {
            // Use cached calculation for performance, recalculate on demand
            if (!_cachedContentWidth.HasValue)
            {
                // Computed once and reused; a window resize is not noticed until
                // InvalidateContentWidthCache.
                _cachedContentWidth = CalculateActualContentWidth();
            }
            return _cachedContentWidth.Value;
        }

        /// <summary>
        /// Calculates the content width from the current window width minus navigation and margins.
        /// </summary>
        private static double CalculateActualContentWidth()
        {
            try
            {
                // Get window width details first.
                var window = App.CurrentWindow;
                if (window != null)
                {
                    // The window's own bounds stand in for the Win32 AppWindow lookup, which Uno
                    // does not implement.
                    if (window.Bounds.Width > 0)
                    {
                        double totalWindowWidth = window.Bounds.Width;
                        
                        // Navigation Menu = 220, Scroll bar allowance = 2, Padding = 15x2, Margin = 17 => 269
                        double leftAndRightMargin = 220 + 2 + 30 + 17;
                        
                        double calculatedWidth = totalWindowWidth - leftAndRightMargin;
                        // Example: a 1200-wide window gives 1200 - 269 = 931; a 600-wide window
                        // gives 331, raised to the 400 minimum. With no window, a zero width or an
                        // exception, 840 is used.
                        return Math.Max(400, calculatedWidth);
                    }

                }
            }
            catch (Exception)
            {
                // Fallback parameters
            }

            // Default content width.
            return 840;
        }

        /// <summary>
        /// Invalidates cached content width for recalculation after window size changes.
        /// </summary>
        public static void InvalidateContentWidthCache()
        {
            // The width is computed again right away; if no window is available at that moment the
            // cache holds 840 until the next invalidation.
            _cachedContentWidth = null;
            // Recalculate for new window size
            GetActualContentWidth();
        }

        public static double GetCurrentContentWidthForImages()
        {
            return GetActualContentWidth();
        }

        /// <summary>
        /// Zero or negative host width returns 0. The pane gets the clamped guideline share on the
        /// left or the remainder on the right, minus padding: host 1000 with a clamped share of 0.6
        /// gives 570 on the left or 370 on the right at padding 30; negative results become 0.
        /// </summary>
        public static double GetQuestionPaneWidth(double hostWidth, double guidelinePercent, bool isQuestionOnLeft, double horizontalPadding = 30)
        {
            if (hostWidth <= 0)
            {
                return 0;
            }

            double clampedPercent = LandscapeLayoutPreferences.ClampGuideline(guidelinePercent);
            double paneRatio = isQuestionOnLeft ? clampedPercent : (1 - clampedPercent);
            double paneWidth = hostWidth * paneRatio;
            return Math.Max(0, paneWidth - horizontalPadding);
        }

        /// <summary>
        /// A stacked layout prefers the scroll viewer's measured width and falls back to the host
        /// width; a split layout prefers the pane width computed from the host and falls back to
        /// the scroll viewer. Padding is subtracted in each case, e.g. stacked with scroll viewer
        /// 800 gives 770, and 0 comes back when neither width is positive.
        /// </summary>
        public static double GetQuestionContentWidthForLayout(
            bool isSplitLayout,
            double hostWidth,
            double guidelinePercent,
            bool isQuestionOnLeft,
            double scrollViewerActualWidth,
            double horizontalPadding = 30)
        {
            if (!isSplitLayout)
            {
                if (scrollViewerActualWidth > 0)
                {
                    return Math.Max(0, scrollViewerActualWidth - horizontalPadding);
                }

                if (hostWidth > 0)
                {
                    return Math.Max(0, hostWidth - horizontalPadding);
                }

                return 0;
            }

            if (hostWidth > 0)
            {
                return GetQuestionPaneWidth(hostWidth, guidelinePercent, isQuestionOnLeft, horizontalPadding);
            }

            if (scrollViewerActualWidth > 0)
            {
                return Math.Max(0, scrollViewerActualWidth - horizontalPadding);
            }

            return 0;
        }

        public static void AdjustImagesToFitAvailableWidth(RichTextBlock target, double availableWidth)
        {
            // Forwards unchanged, so matrices are resized here as well as images.
            AdjustInlineContentToFitAvailableWidth(target, availableWidth);
        }

        public static void AdjustInlineContentToFitAvailableWidth(RichTextBlock target, double availableWidth)
        {
            // A null target or a zero or negative width leaves the block unchanged.
            if (target == null || availableWidth <= 0)
            {
                return;
            }

            foreach (var image in FindImagesInRichTextBlock(target))
            {
                ApplyImageToFitAvailableWidth(image, availableWidth);
            }

            foreach (var matrixControl in FindMatrixControlsInRichTextBlock(target))
            {
                // Each matrix receives the width through its own ApplySurfaceFit.
                matrixControl.ApplySurfaceFit(availableWidth);
            }
        }

        public static void AdjustImagesForSplitLayout(RichTextBlock target, double hostWidth, double guidelinePercent, bool isQuestionOnLeft, double horizontalPadding = 30)
        {
            // Sizes images against the question pane's computed width.
            var paneWidth = GetQuestionPaneWidth(hostWidth, guidelinePercent, isQuestionOnLeft, horizontalPadding);
            AdjustImagesToFitAvailableWidth(target, paneWidth);
        }

        public static void AdjustImagesForStackedLayout(RichTextBlock target)
        {
            // Uses the cached window-based content width, so a stale cache gives stale sizes until
            // InvalidateContentWidthCache runs.
            AdjustImagesToFitAvailableWidth(target, GetCurrentContentWidthForImages());
        }

        /// <summary>
        /// Images carrying a ratio are recomputed from the current content width; others keep their
        /// Width, or take all the space if Width is not positive. The result is capped at
        /// availableWidth - 2: ratio 0.3 at content width 840 gives 252, and with 200 available it
        /// becomes 198. Changes of one pixel or less are not applied.
        /// </summary>
        private static void ApplyImageToFitAvailableWidth(Microsoft.UI.Xaml.Controls.Image image, double availableWidth)
        {
            if (availableWidth <= 0)
            {
                return;
            }

            var safeMaxWidth = Math.Max(0, availableWidth - 2);

            double targetWidth;
            double? widthRatio = TryGetImageWidthRatio(image.Tag);
            if (widthRatio.HasValue)
            {
                targetWidth = GetCurrentContentWidthForImages() * Math.Clamp(widthRatio.Value, 0d, 1d);
            }
            else
            {
                targetWidth = image.Width > 0 ? image.Width : safeMaxWidth;
            }

            image.MaxWidth = availableWidth;
            var clampedWidth = Math.Min(targetWidth, safeMaxWidth);
            if (Math.Abs(image.Width - clampedWidth) > 1.0)
            {
                image.Width = clampedWidth;
            }
        }

        /// <summary>
        /// Walks each paragraph's InlineUIContainers and searches their child trees through
        /// VisualTreeHelper, yielding results lazily as the caller enumerates.
        /// </summary>
        private static IEnumerable<Microsoft.UI.Xaml.Controls.Image> FindImagesInRichTextBlock(RichTextBlock richTextBlock)
        {
            foreach (var block in richTextBlock.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    foreach (var inline in paragraph.Inlines)
                    {
                        if (inline is InlineUIContainer container)
                        {
                            foreach (var image in FindImageDescendants(container.Child))
                            {
                                yield return image;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null block yields nothing; blocks other than Paragraph are skipped.
        /// </summary>
        internal static IEnumerable<MatrixControl> FindMatrixControlsInRichTextBlock(RichTextBlock? richTextBlock)
        {
            if (richTextBlock == null)
            {
                yield break;
            }

            foreach (var block in richTextBlock.Blocks)
            {
                if (block is not Paragraph paragraph)
                {
                    continue;
                }

                foreach (var inline in paragraph.Inlines)
                {
                    if (inline is InlineUIContainer container)
                    {
                        foreach (var matrixControl in FindMatrixDescendants(container.Child))
                        {
                            yield return matrixControl;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first MatrixControl on a branch and does not look inside it; other elements
        /// are searched through all their visual children.
        /// </summary>
        private static IEnumerable<MatrixControl> FindMatrixDescendants(DependencyObject? root)
        {
            if (root is MatrixControl matrixControl)
            {
                yield return matrixControl;
                yield break;
            }

            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int index = 0; index < childCount; index++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
                foreach (var descendant in FindMatrixDescendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Unlike the matrix search, a found Image is yielded and its own children are still
        /// searched.
        /// </summary>
        private static IEnumerable<Microsoft.UI.Xaml.Controls.Image> FindImageDescendants(DependencyObject? root)
        {
            if (root is Microsoft.UI.Xaml.Controls.Image image)
            {
                yield return image;
            }

            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int index = 0; index < childCount; index++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
                foreach (var descendant in FindImageDescendants(child))
                {
                    yield return descendant;
                }
            }
        }

        private static double? TryGetImageWidthRatio(object? tagObj)
        {
            // Any Tag that is not ImageSizingMetadata means the image has no ratio.
            return tagObj is ImageSizingMetadata metadata ? metadata.WidthRatio : null;
        }

        /// <summary>
        /// Put on an Image's Tag by CreateImageOrPlaceholder to record the share of content width
        /// the image should take.
        /// </summary>
        private class ImageSizingMetadata
        {
            public double WidthRatio { get; set; }
        }

        /// <summary>
        /// Reduces a URL or path to a bare asset name. Percent escapes are decoded, and the first
        /// known extension found (png, jpg, jpeg, webp, in that order, any case) cuts the name at
        /// its last occurrence, keeping what follows the last slash: a%2Fb%2FCat.PNG?x=1 gives Cat.
        /// Without an extension, an absolute URI gives its file name, a relative path its last
        /// segment, and a plain name comes back decoded.
        /// </summary>
        private static string ExtractAssetNameFromFirebaseURL(string urlString)
        {
            var normalizedURLString = urlString?.Trim();
            if (string.IsNullOrEmpty(normalizedURLString))
                return urlString;

            var decodedURLString = Uri.UnescapeDataString(normalizedURLString);
            var lowercaseURLString = decodedURLString.ToLower();

            // Look for pattern: /path/to/AssetName.(png|jpg|jpeg|webp)
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp" })
            {
                var extIndex = lowercaseURLString.LastIndexOf(ext);
                if (extIndex != -1)
                {
                    var beforeExt = decodedURLString.Substring(0, extIndex);
                    // Find the last slash before the extension
                    var lastSlashIndex = beforeExt.LastIndexOf('/');
                    if (lastSlashIndex != -1)
                    {
                        return beforeExt.Substring(lastSlashIndex + 1);
                    }
                    return beforeExt;
                }
            }

            if (decodedURLString.Contains("/"))
            {
                var uri = new Uri(decodedURLString, UriKind.RelativeOrAbsolute);
                if (uri.IsAbsoluteUri)
                {
                    return Path.GetFileNameWithoutExtension(uri.LocalPath);
                }

                var relativeLastSlashIndex = decodedURLString.LastIndexOf('/');
                return decodedURLString.Substring(relativeLastSlashIndex + 1);
            }

            return decodedURLString;
        }

        private static string MapImageName(string imageName)
        {
            // Takes the resolver's first lookup name, falling back to the name as given.
            return AcademicImageNameResolver.GetLookupBaseNames(imageName).FirstOrDefault() ?? imageName;
        }

        /// <summary>
        /// Results are cached by the name exactly as written in the tag, including the default path
        /// returned when nothing is found, so a file added later is only seen after the cache is
        /// cleared. The search runs outside the lock, so two threads may search the same name at
        /// once; the first result stored is kept.
        /// </summary>
        private static string FindImageUri(string imageName)
        {
            // Check cache first
            lock (_imageUriCacheLock)
            {
                if (_imageUriCache.TryGetValue(imageName, out string? cachedUri))
                {
                    return cachedUri;
                }
            }

            // Cache miss - search file system
            string result = FindImageUriFromFileSystem(imageName);

            // Store result in cache
            lock (_imageUriCacheLock)
            {
                // Double-checked locking pattern
                if (!_imageUriCache.ContainsKey(imageName))
                {
                    _imageUriCache[imageName] = result;
                }
            }

            return result;
        }

        /// <summary>
        /// Searches the file system for an image file, first in the downloaded assets and then in the bundled assets.
        /// </summary>
        private static string FindImageUriFromFileSystem(string imageName)
        {
            // Search order: for each lookup name, a downloaded encrypted copy then a downloaded
            // plain file; then for each lookup name, a bundled encrypted copy then a bundled plain
            // file. Any downloaded match for any lookup name therefore beats every bundled match,
            // and an encrypted copy beats a plain one in the same root.
            string extractedName = ExtractAssetNameFromFirebaseURL(imageName);
            IReadOnlyList<string> lookupBaseNames = AcademicImageNameResolver.GetLookupBaseNames(extractedName);
            string mappedName = lookupBaseNames.FirstOrDefault() ?? extractedName;

            // Category folder names come from the resolver, and the same list is used for the
            // downloaded and the bundled root.
            string[] subjectDirs = AcademicImageNameResolver.AcademicImageCategoryFolders;

            // First, try paths relative to the downloaded Base Academic Assets directory
            var baseAssetsPath = CloudSyncPaths.GetBaseAcademicAssetsPath();

            foreach (string candidateBaseName in lookupBaseNames)
            {
                var encryptedDownloadedPath = FindEncryptedImageInBaseAssetsRoot(
                    baseAssetsPath,
                    subjectDirs,
                    candidateBaseName,
                    "downloaded");
                if (encryptedDownloadedPath != null)
                {
                    return BuildEncryptedImageUri(encryptedDownloadedPath);
                }

                var downloadedPath = FindImageInBaseAssetsRoot(baseAssetsPath, subjectDirs, candidateBaseName, "downloaded");
                if (downloadedPath != null)
                {
                    return downloadedPath;
                }
            }
            
            // Second, try paths relative to the install folder's fallback Base Academic Assets directory
            var installChildBasePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets");
            
            // If every bundled lookup fails, the method returns the bundled root joined with the
            // first lookup name plus .png; that path is cached like any result and then checked
            // with File.Exists by CreateImageOrPlaceholder.
            foreach (string candidateBaseName in lookupBaseNames)
            {
                var encryptedBundledPath = FindEncryptedImageInBaseAssetsRoot(
                    installChildBasePath,
                    subjectDirs,
                    candidateBaseName,
                    "bundled");
                if (encryptedBundledPath != null)
                {
                    return BuildEncryptedImageUri(encryptedBundledPath);
                }

                var childPath = FindImageInBaseAssetsRoot(installChildBasePath, subjectDirs, candidateBaseName, "bundled");
                if (childPath != null)
                {
                    return childPath;
                }
            }
            
            // Not found - return the expected bundled path for the canonical mapped name
            return Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets", $"{mappedName}.png");
        }

        /// <summary>
        /// Checks only files directly in each category folder, every supported extension in turn,
        /// through SecureContentManager rather than the file system; there is no recursive
        /// fallback. A null or blank root returns null.
        /// </summary>
        private static string? FindEncryptedImageInBaseAssetsRoot(
            string? baseAssetsPath,
            string[] subjectSubdirectories,
            string mappedImageName,
            string sourceLabel)
        {
            if (string.IsNullOrWhiteSpace(baseAssetsPath))
            {
                return null;
            }

            var extensions = AcademicImageNameResolver.SupportedExtensions;

            foreach (var subjectDir in subjectSubdirectories)
            {
                foreach (var ext in extensions)
                {
                    var candidatePath = Path.Combine(baseAssetsPath, subjectDir, $"{mappedImageName}{ext}");
                    if (SecureContentManager.EncryptedFileExists(candidatePath))
                    {
                        return candidatePath;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Category folders are searched first at their top level, then the whole root recursively,
        /// which also reaches deeper folders and files in the root itself. Any exception ends the
        /// search with null, as does a missing root.
        /// </summary>
        private static string? FindImageInBaseAssetsRoot(
            string baseAssetsPath,
            string[] subjectSubdirectories,
            string mappedImageName,
            string sourceLabel)
        {
            if (!Directory.Exists(baseAssetsPath))
            {
                return null;
            }

            try
            {
                foreach (var subjectDir in subjectSubdirectories)
                {
                    var subjectPath = Path.Combine(baseAssetsPath, subjectDir);
                    if (Directory.Exists(subjectPath))
                    {
                        var imageResult = SearchForImageInDirectory(subjectPath, mappedImageName, false);
                        if (imageResult != null)
                        {
                            return imageResult;
                        }
                    }
                }

                // Fall back to a recursive search under the root
                var searchResult = SearchForImageInDirectory(baseAssetsPath, mappedImageName, true);
                if (searchResult != null)
                {
                    return searchResult;
                }
            }
            catch (Exception)
            {
                // Silently handle errors in file system search
            }

            return null;
        }

        /// <summary>
        /// Searches within a specific directory for an image file by name with various extensions.
        /// Optimized with file extension filtering.
        /// </summary>
        private static string? SearchForImageInDirectory(string directoryPath, string imageName, bool searchAllSubdirectories = false)
        {
            // For each extension an exact file name is tried first; if none matches, every file
            // with each extension is listed and names without extension are compared lower-cased.
            // The first match in enumeration order is returned, and directory errors give null.
            if (!Directory.Exists(directoryPath))
                return null;

            var searchOption = searchAllSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            
            // Only check for supported image extensions to reduce file system queries
            var extensions = AcademicImageNameResolver.SupportedExtensions;

            try
            {
                // First, look for exact file name matches
                foreach (string extension in extensions)
                {
                    var exactFileName = $"{imageName}{extension}";
                    var exactPath = Directory.GetFiles(directoryPath, exactFileName, searchOption);
                    if (exactPath.Length > 0)
                    {
                        return exactPath[0]; // Return first match
                    }
                }

                // If no exact match, try case-insensitive search
                var searchName = imageName.ToLower();
                foreach (string extension in extensions)
                {
                    var pattern = $"*{extension}";
                    var candidateFiles = Directory.GetFiles(directoryPath, pattern, searchOption);
                    
                    foreach (string filePath in candidateFiles)
                    {
                        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath).ToLower();
                        if (fileNameWithoutExt == searchName)
                        {
                            return filePath;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle errors in directory access
            }

            return null;
        }

        /// <summary>
        /// Strips alignment tags from text for paragraph-level alignment.
        /// </summary>
        private static string StripAlignmentTags(string text)
        {
            // Both <tag> and [tag] forms of center, left and right, opening and closing and in any
            // case, are removed wherever they appear; ParseMarkup compares the result with its
            // input to tell whether a tag was present.
            if (string.IsNullOrEmpty(text))
                return text;

            // Remove center, left, and right alignment tags
            text = Regex.Replace(text, @"</?center>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?left>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?right>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[/?center\]", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[/?left\]", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[/?right\]", "", RegexOptions.IgnoreCase);

            return text;
        }

        /// <summary>
        /// Creates a FractionControl from numerator and denominator strings - matching iOS/Android implementation.
        /// </summary>
        private static FractionControl CreateFractionControl(string numerator, string denominator, double baseFontSize, double textScaleFactor)
        {
            // The fraction is centred with a margin of 4 on the left and right and 2 above and
            // below.
            try
            {
                var fractionControl = new FractionControl(numerator, denominator, baseFontSize, textScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 2, 4, 2)
                };
                
                return fractionControl;
            }
            catch (Exception)
            {
                // Return a simple fraction control with minimal styling
                return new FractionControl(numerator, denominator, baseFontSize, textScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }

        /// <summary>
        /// Creates a MathExpressionControl with parsed elements from a mathematical expression.
        /// </summary>
        private static FrameworkElement CreateMathExpressionControl(string expression, double baseFontSize, double textScaleFactor)
        {
            // Null comes back when parsing yields nothing, which the caller skips; on an exception
            // the raw expression is shown as a TextBlock at baseFontSize.
            try
            {
                var elements = ParseMathExpression(expression);
                
                if (elements.Count == 0)
                {
                    return null;
                }

                // The expression model gets the unscaled base size, while the scale factor goes
                // separately to the control.
                var mathElement = new MathExpression(elements, null, baseFontSize);
                var mathControl = new MathExpressionControl(mathElement, baseFontSize, textScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                return mathControl;
            }
            catch (Exception)
            {
                // Return a simple text control with minimal styling
                return new TextBlock
                {
                    Text = expression,
                    FontFamily = new FontFamily(DefaultFontFamily),
                    FontSize = baseFontSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }

        /// <summary>
        /// Parses a mathematical expression string into MathElement objects.
        /// </summary>
        private static List<MathElement> ParseMathExpression(string expression)
        {
            // Alternatives are tried in order at each position, so 1 2/3 is one mixed number
            // rather than 1 followed by 2/3, and 3/4 is a fraction before it could be read as
            // numbers. Example: 1 2/3 + x gives MixedNumber(1, 2, 3), Operator(+), Text(x).
            // Characters matched by no alternative, such as spaces, * or a lone /, are dropped.
            var elements = new List<MathElement>();
            
            try
            {
                // Combined regex captures mixed numbers, fractions, operators, numbers and text content
                var matchPattern = @"(\d+)\s+(\d+)/(\d+)|(\d+)/(\d+)|([+\-×÷=])|(\d+)|([a-zA-Z√()²³⁻]+)";
                var regex = new Regex(matchPattern, RegexOptions.IgnoreCase);
                var matches = regex.Matches(expression);

                foreach (Match match in matches)
                {
                    if (match.Groups[1].Success && match.Groups[2].Success && match.Groups[3].Success)
                    {
                        // Mixed number match (e.g., "1 2/3")
                        elements.Add(new MixedNumberElement(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value));
                    }
                    else if (match.Groups[4].Success && match.Groups[5].Success)
                    {
                        // Simple fraction match (e.g., "3/4")
                        elements.Add(new FractionElement(match.Groups[4].Value, match.Groups[5].Value));
                    }
                    else if (match.Groups[6].Success)
                    {
                        // Operator match (+, -, ×, ÷, etc.)
                        elements.Add(new OperatorElement(match.Groups[6].Value));
                    }
                    else if (match.Groups[7].Success)
                    {
                        // Number match (e.g., "100")
                        elements.Add(new AFOQTTBASPrep.Extensions.Math.TextElement(match.Groups[7].Value));
                    }
                    else if (match.Groups[8].Success)
                    {
                        // Variable or expression match (e.g., "x", "A", "√")
                        elements.Add(new AFOQTTBASPrep.Extensions.Math.TextElement(match.Groups[8].Value));
                    }
                }
            }
            catch (Exception)
            {
                // If parsing fails, add the expression as-is
                elements.Add(new AFOQTTBASPrep.Extensions.Math.TextElement(expression));
            }

            return elements;
        }

        /// <summary>
        /// Strips markup from text for exports and plain text.
        /// </summary>
        public static string StripMarkup(string markupText)
        {
            // Example: **Bold** and [fraction:1/2] gives Bold and 1/2. Images go first, fractions
            // and math tags become their contents, matrix tokens in the prepared text become
            // [Matrix], and only then are emphasis and angle-bracket tags stripped, each replaced
            // by whichever of its groups matched. Null or empty input returns the empty string.
            if (string.IsNullOrEmpty(markupText))
                return string.Empty;

            // Remove image tags
            markupText = HandleImageTags(markupText);
            
            // Remove fraction tags (convert to readable text)
            markupText = Regex.Replace(markupText, @"\[fraction:([^/\]]+)/([^\]]+)\]", "$1/$2", RegexOptions.IgnoreCase);
            markupText = Regex.Replace(markupText, @"\[fractionString:numerator:([^,\]]+),denominator:([^\]]+)\]", "$1/$2", RegexOptions.IgnoreCase);
            var contentWithoutMatrices = MatrixV1Contract
                .PrepareForRendering(markupText)
                .Text;
            markupText = Regex.Replace(
                contentWithoutMatrices,
                @"\[matrixV1Ref:[A-Za-z0-9]+\]",
                "[Matrix]",
                RegexOptions.CultureInvariant);
            
            // Remove math expression tags (convert to plain text)
            markupText = Regex.Replace(markupText, @"\[math:([^\]]+)\]", "$1", RegexOptions.IgnoreCase);

            // Remove all markup formatting tags, covering common tags.
            var tagPattern = @"\*\*([^*]+)\*\*|_([^_]+)_|<[^>]+>(.+?)</[^>]+>|<[^>]+>";

            return Regex.Replace(markupText, tagPattern, "$1$2$3", RegexOptions.Singleline);
        }

        /// <summary>
        /// Creates a WinUI MatrixControl with proper UI features matching iOS/Android.
        /// </summary>
        private static FrameworkElement CreateMatrixControl(
            MatrixV1Value matrixValue,
            double baseFontSize = DefaultBaseFontSize,
            double textScaleFactor = 1.0,
            FontWeight? fontWeight = null,
            FontStyle? fontStyle = null,
            SolidColorBrush? foreground = null)
        {
            // Weight, style and color from the matrix-aware path are handed to the control; any
            // exception while building it gives the unavailable fallback instead.
            try
            {
                var matrixControl = new MatrixControl(matrixValue, baseFontSize, textScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                matrixControl.ApplyInlineFormatting(fontWeight, fontStyle, foreground);

                return matrixControl;
            }
            catch (Exception)
            {
                return CreateMatrixUnavailableFallback(baseFontSize, textScaleFactor);
            }
        }

        private static FrameworkElement CreateMatrixUnavailableFallback(double baseFontSize, double textScaleFactor)
        {
            // Shares MatrixControl's localized text, so the fallback and the control show the same
            // message.
            string message = MatrixControl.GetLocalizedMatrixUnavailable();
            var fallback = new TextBlock
            {
                Text = message,
                FontSize = baseFontSize * textScaleFactor,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The automation name lets assistive technology announce the message.
            AutomationProperties.SetName(fallback, message);
            return fallback;
        }

        /// <summary>
        /// Clears the image URI cache and image payload cache.
        /// </summary>
        public static void ClearImageUriCache()
        {
            // Empties the same two caches as ClearImageCache.
            lock (_imageUriCacheLock)
            {
                _imageUriCache.Clear();
            }
            _encryptedImagePayloadCache.Clear();
        }

        /// <summary>
        /// Returns the number of cached image URIs and their keys.
        /// </summary>
        public static (int Count, string[] Keys) GetImageUriCacheStats()
        {
            // The snapshot is taken under the lock so Count and Keys agree.
            lock (_imageUriCacheLock)
            {
                return (_imageUriCache.Count, _imageUriCache.Keys.ToArray());
            }
        }

        /// <summary>
        /// Plain URIs need nothing more, since their path is already cached; for encrypted ones the
        /// decrypt runs now so a later render finds the bytes in the payload cache.
        /// </summary>
        private static void WarmEncryptedImagePayloadCache(string imageUri)
        {
            if (!IsEncryptedImageUri(imageUri))
            {
                return;
            }

            TryGetEncryptedImageBytes(ExtractEncryptedLogicalPath(imageUri));
        }

        /// <summary>
        /// Resolves and caches the given image names in the background.
        /// </summary>
        public static async Task PreloadSpecificImageUrisAsync(string[] imageNames)
        {
            // Resolves each name on a pool thread, filling the URI cache and, for encrypted
            // assets, the payload cache; a failure for one name does not stop the rest. Null or
            // empty arrays return at once.
            if (imageNames == null || imageNames.Length == 0)
            {
                return;
            }

            await Task.Run(() =>
            {
                foreach (var imageName in imageNames)
                {
                    try
                    {
                        WarmEncryptedImagePayloadCache(FindImageUri(imageName));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Collects the images referenced by the given questions and preloads them in the background.
        /// </summary>
        public static async Task PreloadImagesFromQuestionsAsync(IEnumerable<TestQuestion> questions)
        {
            // Collects distinct image names from each question's text, answers and explanation on
            // a pool thread, then waits there for PreloadSpecificImageUrisAsync, whose work runs
            // on another pool thread. A question that throws, for instance with null Answers, is
            // skipped, and a null collection returns at once.
            if (questions == null)
            {
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    var imageNames = new HashSet<string>();
                    // Captures the name up to the first comma and trims it, as the render path
                    // does, so a preloaded name becomes the same cache key FindImageUri sees when
                    // rendering.
                    var imageRegex = new Regex(@"\[image:([^,\]]+)(?:,[^\]]*)?\]", RegexOptions.IgnoreCase);

                    foreach (var question in questions)
                    {
                        try
                        {
                            ExtractImageNames(imageRegex, question.QuestionText, imageNames);
                            foreach (string answer in question.Answers)
                            {
                                ExtractImageNames(imageRegex, answer, imageNames);
                            }
                            if (!string.IsNullOrEmpty(question.Explanation))
                            {
                                ExtractImageNames(imageRegex, question.Explanation, imageNames);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (imageNames.Count > 0)
                    {
                        PreloadSpecificImageUrisAsync(imageNames.ToArray()).Wait();
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// The HashSet uses the default case-sensitive comparer, so Cat and cat are kept as two
        /// names; null or empty text adds nothing.
        /// </summary>
        private static void ExtractImageNames(Regex regex, string text, HashSet<string> targetSet)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            foreach (Match match in regex.Matches(text))
            {
                if (match.Groups[1].Success)
                {
                    targetSet.Add(match.Groups[1].Value.Trim());
                }
            }
        }

        /// <summary>
        /// Tag on script TextBlocks; TryUpdateScriptInlineScale uses it to find them and to know
        /// which direction to shift.
        /// </summary>
        private sealed class ScriptInlineMetadata
        {
            public FontVariants Variant { get; set; }
        }

        /// <summary>
        /// Absolute indices into the text being walked: Start at the opening tag or delimiter,
        /// InnerStart just after it, End just past the closing one. For &lt;sup&gt;X&lt;/sup&gt; at
        /// 0: InnerStart 5, InnerLength 1, End 12.
        /// </summary>
        private sealed class MatrixStyleWrapper
        {
            public int Start { get; init; }

            public int InnerStart { get; init; }

            public int InnerLength { get; init; }

            public int End { get; init; }

            public string Kind { get; init; } = string.Empty;

            public string Value { get; init; } = string.Empty;
        }

        /// <summary>
        /// Immutable formatting carried down nested wrappers. With returns a copy in which a null
        /// argument keeps the current value, so an inner wrapper can add or replace a setting but
        /// not clear one.
        /// </summary>
        private sealed class MatrixInlineFormatting
        {
            public FontWeight? FontWeight { get; init; }

            public FontStyle? FontStyle { get; init; }

            public SolidColorBrush? Foreground { get; init; }

            public MatrixInlineFormatting With(
                FontWeight? fontWeight = null,
                FontStyle? fontStyle = null,
                SolidColorBrush? foreground = null)
            {
                return new MatrixInlineFormatting
                {
                    FontWeight = fontWeight ?? FontWeight,
                    FontStyle = fontStyle ?? FontStyle,
                    Foreground = foreground ?? Foreground,
                };
            }
        }

        /// <summary>
        /// Sizes and baseline shifts for raised and lowered script text, with shifts growing faster
        /// than the base. At base 21 the size is 14.91, superscript rises 21 × (0.12 + 0.15) = 5.67
        /// and subscript drops 21 × (0.14 + 0.16) = 6.3; at base 42 superscript rises 42 × (0.12 +
        /// 0.15 × 2^1.3) ≈ 20.5.
        /// </summary>
        private static class ScriptDisplayConstants
        {
            private const double ReferenceBaseSize = 21.0;
            private const double SuperscriptBaseMultiplier = 0.12;
            private const double SuperscriptExponentialCoefficient = 0.15;
            private const double SuperscriptExponentialPower = 1.3;
            private const int MinimumSuperscriptOffset = 3;

            private const double SubscriptBaseMultiplier = 0.14;
            private const double SubscriptExponentialCoefficient = 0.16;
            private const double SubscriptExponentialPower = 1.25;
            private const int MinimumSubscriptDepth = 3;

            private const double ScriptSizeRatio = 0.71;
            private const double MinimumScriptSize = 8.0;
            private const double MaximumScriptSize = 45.0;

            /// <summary>
            /// Clamped to 8–45: base 8 gives 5.68, raised to 8, and base 70 gives 49.7, lowered to
            /// 45.
            /// </summary>
            public static double BoundedScriptSize(double baseSize)
            {
                return Math.Min(Math.Max(baseSize * ScriptSizeRatio, MinimumScriptSize), MaximumScriptSize);
            }

            public static double EstimateBaseSizeFromScriptSize(double scriptSize)
            {
                // Reverses the ratio only, not the clamp: a script at 45 is taken as base 63.4
                // whatever base produced it.
                return scriptSize / ScriptSizeRatio;
            }

            public static double CalculateSuperscriptOffset(double baseFontSize)
            {
                double ratio = baseFontSize / ReferenceBaseSize;
                double exponentialComponent = SuperscriptExponentialCoefficient * Math.Pow(ratio, SuperscriptExponentialPower);
                double calculatedOffset = baseFontSize * (SuperscriptBaseMultiplier + exponentialComponent);
                // The 3-pixel floor matters only at small bases: base 8 gives 8 × (0.12 + 0.15 ×
                // 0.381^1.3) ≈ 1.3, raised to 3.
                return Math.Max(MinimumSuperscriptOffset, calculatedOffset);
            }

            public static double CalculateSubscriptDepth(double baseFontSize)
            {
                double ratio = baseFontSize / ReferenceBaseSize;
                double exponentialComponent = SubscriptExponentialCoefficient * Math.Pow(ratio, SubscriptExponentialPower);
                double calculatedDepth = baseFontSize * (SubscriptBaseMultiplier + exponentialComponent);
                // Same formula with the subscript constants, and the 3-pixel floor likewise
                // applies only at small bases.
                return Math.Max(MinimumSubscriptDepth, calculatedDepth);
            }
        }
    }
}
