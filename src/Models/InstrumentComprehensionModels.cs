/*
 * Describes instrument comprehension quiz items. Each answer option combines a heading, an angle
 * of bank and a pitch, and turns them into a display label and an aircraft image base name. A
 * question holds the attitude the instruments show, its answer options and the position of the
 * correct option, and builds base names for the attitude and compass images. Each class keeps its
 * own copies of the mapping helpers, so the bank, pitch and heading encodings match only while
 * both copies are edited together.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

public sealed class InstrumentOption
{
    public InstrumentDirection Direction { get; init; }
    public InstrumentAngleOfBank AngleOfBank { get; init; }
    public InstrumentPitch Pitch { get; init; }

    /// <summary>
    /// For example, NE, ThirtyRight and Ten give "Heading 045 | Bank 30R | Pitch +10".
    /// </summary>
    public string Label => $"Heading {ToHeading(Direction)} | Bank {ToBank(AngleOfBank)} | Pitch {ToPitch(Pitch)}";
    /// <summary>
    /// With the same example this gives "f35_model_image_045_-30_10". Image names write bank as a
    /// signed number and pitch without a plus sign, which differs from the label.
    /// </summary>
    public string F35ImageBaseName =>
        $"f35_model_image_{ToHeading(Direction)}_{ToAobImageString(AngleOfBank)}_{ToPitchImageString(Pitch)}";

    /// <summary>
    /// Left banks map to positive numbers and right banks to negative ones. Any value not listed,
    /// such as an undefined cast, falls back to "00", the same as level flight.
    /// </summary>
    private static string ToAobImageString(InstrumentAngleOfBank bank)
    {
        return bank switch
        {
            InstrumentAngleOfBank.SixtyLeft => "60",
            InstrumentAngleOfBank.FortyFiveLeft => "45",
            InstrumentAngleOfBank.ThirtyLeft => "30",
            InstrumentAngleOfBank.Zero => "00",
            InstrumentAngleOfBank.ThirtyRight => "-30",
            InstrumentAngleOfBank.FortyFiveRight => "-45",
            InstrumentAngleOfBank.SixtyRight => "-60",
            _ => "00"
        };
    }

    /// <summary>
    /// Climbs have no plus sign and level is "00", so the strings match image file names rather
    /// than the label.
    /// </summary>
    private static string ToPitchImageString(InstrumentPitch pitch)
    {
        return pitch switch
        {
            InstrumentPitch.NegativeThirty => "-30",
            InstrumentPitch.NegativeTwenty => "-20",
            InstrumentPitch.NegativeTen => "-10",
            InstrumentPitch.Zero => "00",
            InstrumentPitch.Ten => "10",
            InstrumentPitch.Twenty => "20",
            InstrumentPitch.Thirty => "30",
            _ => "00"
        };
    }
    
    /// <summary>
    /// North is written "360", not "000". Other headings are padded to three digits. Unlisted
    /// values fall back to "360".
    /// </summary>
    private static string ToHeading(InstrumentDirection direction) => direction switch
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
    /// The label shows bank as a magnitude with an L or R side, and "00" for wings level or an
    /// unlisted value.
    /// </summary>
    private static string ToBank(InstrumentAngleOfBank bank) => bank switch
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
    /// The label marks climbs with "+" and level with a single "0".
    /// </summary>
    private static string ToPitch(InstrumentPitch pitch) => pitch switch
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
public sealed class InstrumentComprehensionQuestion
{
    public InstrumentDirection Direction { get; init; }
    public InstrumentAngleOfBank AngleOfBank { get; init; }
    public InstrumentPitch Pitch { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<InstrumentOption> Options { get; init; } = Array.Empty<InstrumentOption>();

    /// <summary>
    /// A position in Options, 0 when unset. Nothing here checks it against the number of options.
    /// </summary>
    public int CorrectOptionIndex { get; init; }

    /// <summary>
    /// For example, FortyFiveLeft and NegativeTwenty give "ic_attitude_45_-20".
    /// </summary>
    public string AttitudeImageBaseName => $"ic_attitude_{ToAobImageString(AngleOfBank)}_{ToPitchImageString(Pitch)}";
    /// <summary>
    /// For example, SW gives "ic_compass_225".
    /// </summary>
    public string CompassImageBaseName => $"ic_compass_{ToHeadingImageString(Direction)}";

    private static string ToHeadingImageString(InstrumentDirection direction) => direction switch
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
    /// Uses the same bank encoding as InstrumentOption, so attitude and aircraft image names agree
    /// for the same bank.
    /// </summary>
    private static string ToAobImageString(InstrumentAngleOfBank bank)
    {
        return bank switch
        {
            InstrumentAngleOfBank.SixtyLeft => "60",
            InstrumentAngleOfBank.FortyFiveLeft => "45",
            InstrumentAngleOfBank.ThirtyLeft => "30",
            InstrumentAngleOfBank.Zero => "00",
            InstrumentAngleOfBank.ThirtyRight => "-30",
            InstrumentAngleOfBank.FortyFiveRight => "-45",
            InstrumentAngleOfBank.SixtyRight => "-60",
            _ => "00"
        };
    }

    private static string ToPitchImageString(InstrumentPitch pitch)
    {
        return pitch switch
        {
            InstrumentPitch.NegativeThirty => "-30",
            InstrumentPitch.NegativeTwenty => "-20",
            InstrumentPitch.NegativeTen => "-10",
            InstrumentPitch.Zero => "00",
            InstrumentPitch.Ten => "10",
            InstrumentPitch.Twenty => "20",
            InstrumentPitch.Thirty => "30",
            _ => "00"
        };
    }
}
