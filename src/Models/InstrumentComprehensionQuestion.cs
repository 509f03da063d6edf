/*
 * Turns a heading, bank and pitch into display text and image file names for Instrument
 * Comprehension. An answer choice gets a label and an F-35 image stem, and a question gets an
 * attitude image name and a compass image name. Every mapping is a switch from an enum value to a
 * fixed string, and unknown values fall back to 360, "00" or "0". Image names write left bank as a
 * positive number, right bank as a negative one, and positive pitch without a sign. The label
 * instead writes bank with an L or R suffix and climb pitch with a leading "+".
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

/// <summary>One selectable answer in Instrument Comprehension.</summary>
public sealed class InstrumentOption
{
    /// <summary>
    /// Goes through ToHeading into both Label and F35ImageBaseName, so the two always show the same
    /// three-digit heading.
    /// </summary>
    public InstrumentDirection Direction { get; init; }
    /// <summary>
    /// The same value reads differently by target: ThirtyLeft is "30L" in Label but "30" in the
    /// image stem, and ThirtyRight is "30R" in Label but "-30" in the image stem.
    /// </summary>
    public InstrumentAngleOfBank AngleOfBank { get; init; }
    /// <summary>
    /// Label shows Ten as "+10" and level as "0". The image stem shows Ten as "10" and level as
    /// "00".
    /// </summary>
    public InstrumentPitch Pitch { get; init; }

    /// <summary>Template label: Heading | Bank | Pitch.</summary>
    public string Label => $"Heading {ToHeading(Direction)} | Bank {ToBank(AngleOfBank)} | Pitch {ToPitch(Pitch)}";

    /// <summary>
    /// F-35 attitude image stem (no extension): heading (three digits), bank and pitch, e.g.
    /// <c>f35_model_image_090_30_-20</c>.
    /// </summary>
    public string F35ImageBaseName => $"f35_model_image_{ToHeading(Direction)}_{ToAobImageString(AngleOfBank)}_{ToPitchImageString(Pitch)}";

    /// <summary>Bank as used in image file names (left positive, right negative).</summary>
    static string ToAobImageString(InstrumentAngleOfBank bank) => bank switch
    {
        InstrumentAngleOfBank.SixtyLeft       => "60",
        InstrumentAngleOfBank.FortyFiveLeft   => "45",
        InstrumentAngleOfBank.ThirtyLeft      => "30",
        InstrumentAngleOfBank.Zero             => "00",
        InstrumentAngleOfBank.ThirtyRight     => "-30",
        InstrumentAngleOfBank.FortyFiveRight  => "-45",
        InstrumentAngleOfBank.SixtyRight       => "-60",
        _ => "00"
    };

    /// <summary>Pitch as used in image file names.</summary>
    static string ToPitchImageString(InstrumentPitch pitch) => pitch switch
    {
        InstrumentPitch.NegativeThirty  => "-30",
        InstrumentPitch.NegativeTwenty   => "-20",
        InstrumentPitch.NegativeTen      => "-10",
        InstrumentPitch.Zero             => "00",
        InstrumentPitch.Ten              => "10",
        InstrumentPitch.Twenty           => "20",
        InstrumentPitch.Thirty           => "30",
        _ => "00"
    };

    /// <summary>
    /// North maps to 360 rather than 000, and so does any unlisted value. For example, E,
    /// ThirtyRight and NegativeTwenty give the label "Heading 090 | Bank 30R | Pitch -20" and the
    /// stem "f35_model_image_090_-30_-20".
    /// </summary>
    static string ToHeading(InstrumentDirection direction) => direction switch
    {
        InstrumentDirection.N => "360",
        InstrumentDirection.NE => "045",
        InstrumentDirection.E => "090",
        InstrumentDirection.SE => "135",
        InstrumentDirection.S => "180",
        InstrumentDirection.SW => "225",
        InstrumentDirection.W => "270",
        InstrumentDirection.NW => "315",
        _ => "360"
    };

    /// <summary>
    /// Label-only bank text: the side is a suffix letter, and level is "00" with no side.
    /// </summary>
    static string ToBank(InstrumentAngleOfBank bank) => bank switch
    {
        InstrumentAngleOfBank.SixtyLeft => "60L",
        InstrumentAngleOfBank.FortyFiveLeft => "45L",
        InstrumentAngleOfBank.ThirtyLeft => "30L",
        InstrumentAngleOfBank.Zero => "00",
        InstrumentAngleOfBank.ThirtyRight => "30R",
        InstrumentAngleOfBank.FortyFiveRight => "45R",
        InstrumentAngleOfBank.SixtyRight => "60R",
        _ => "00"
    };

    /// <summary>
    /// Label-only pitch text: climbs carry an explicit "+", and level is a bare "0", unlike the
    /// "00" used in image names.
    /// </summary>
    static string ToPitch(InstrumentPitch pitch) => pitch switch
    {
        InstrumentPitch.NegativeThirty => "-30",
        InstrumentPitch.NegativeTwenty => "-20",
        InstrumentPitch.NegativeTen => "-10",
        InstrumentPitch.Zero => "0",
        InstrumentPitch.Ten => "+10",
        InstrumentPitch.Twenty => "+20",
        InstrumentPitch.Thirty => "+30",
        _ => "0"
    };
}

/// <summary>One presentation: attitude image + compass image + multiple-choice (single correct answer).</summary>
public sealed class InstrumentComprehensionQuestion
{
    /// <summary>
    /// Defaults to an empty array, so a question built without options still enumerates safely as
    /// zero choices.
    /// </summary>
    public IReadOnlyList<InstrumentOption> Options { get; init; } = System.Array.Empty<InstrumentOption>();
    /// <summary>
    /// Heading is used only for the compass image. The attitude image ignores it.
    /// </summary>
    public InstrumentDirection Direction { get; init; }
    public InstrumentAngleOfBank AngleOfBank { get; init; }
    public InstrumentPitch Pitch { get; init; }
    /// <summary>
    /// Zero-based position in Options of the single correct answer. It is 0 when not set.
    /// </summary>
    public int CorrectOptionIndex { get; init; }
    /// <summary>
    /// Built from bank and pitch only, with the same sign rules as the F-35 stem. For example,
    /// FortyFiveLeft with Ten gives "ic_attitude_45_10", and SixtyRight with Zero gives
    /// "ic_attitude_-60_00".
    /// </summary>
    public string AttitudeImageBaseName => $"ic_attitude_{ToAobImageString(AngleOfBank)}_{ToPitchImageString(Pitch)}";

    /// <summary>Compass image base filename without extension (heading only).</summary>
    public string CompassImageBaseName => $"ic_compass_{ToHeadingImageString(Direction)}";

    /// <summary>Heading as three digits for image file names.</summary>
    static string ToHeadingImageString(InstrumentDirection direction) => direction switch
    {
        InstrumentDirection.N => "360",
        InstrumentDirection.NE => "045",
        InstrumentDirection.E => "090",
        InstrumentDirection.SE => "135",
        InstrumentDirection.S => "180",
        InstrumentDirection.SW => "225",
        InstrumentDirection.W => "270",
        InstrumentDirection.NW => "315",
        _ => "360"
    };

    /// <summary>Bank as used in attitude image file names (left positive, right negative).</summary>
    static string ToAobImageString(InstrumentAngleOfBank bank) => bank switch
    {
        InstrumentAngleOfBank.SixtyLeft       => "60",
        InstrumentAngleOfBank.FortyFiveLeft    => "45",
        InstrumentAngleOfBank.ThirtyLeft       => "30",
        InstrumentAngleOfBank.Zero             => "00",
        InstrumentAngleOfBank.ThirtyRight      => "-30",
        InstrumentAngleOfBank.FortyFiveRight    => "-45",
        InstrumentAngleOfBank.SixtyRight       => "-60",
        _ => "00"
    };

    /// <summary>Pitch as used in attitude image file names.</summary>
    static string ToPitchImageString(InstrumentPitch pitch) => pitch switch
    {
        InstrumentPitch.NegativeThirty => "-30",
        InstrumentPitch.NegativeTwenty   => "-20",
        InstrumentPitch.NegativeTen      => "-10",
        InstrumentPitch.Zero             => "00",
        InstrumentPitch.Ten              => "10",
        InstrumentPitch.Twenty           => "20",
        InstrumentPitch.Thirty           => "30",
        _ => "00"
    };
}
