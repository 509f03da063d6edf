using System;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Generates Instrument Comprehension questions: a random heading, bank and pitch shown on the
/// compass and attitude images, and four distinct aircraft options of which exactly one matches.
/// </summary>
public sealed class InstrumentComprehensionQuestionService
{
    private const int OptionCount = 4;

    private readonly Random _random = new();

    public List<InstrumentComprehensionQuestion> GenerateQuestions(int count)
    {
        var questions = new List<InstrumentComprehensionQuestion>();
        for (int i = 0; i < count; i++)
        {
            questions.Add(GenerateQuestion());
        }

        return questions;
    }

    private InstrumentComprehensionQuestion GenerateQuestion()
    {
        var direction = RandomValue<InstrumentDirection>();
        var bank = RandomValue<InstrumentAngleOfBank>();
        var pitch = RandomValue<InstrumentPitch>();

        var correct = new InstrumentOption { Direction = direction, AngleOfBank = bank, Pitch = pitch };
        var options = new List<InstrumentOption> { correct };

        // Each wrong option changes one reading of the correct one, so an option can only be ruled
        // out by reading that instrument.
        while (options.Count < OptionCount)
        {
            var candidate = _random.Next(3) switch
            {
                0 => new InstrumentOption { Direction = RandomValue<InstrumentDirection>(), AngleOfBank = bank, Pitch = pitch },
                1 => new InstrumentOption { Direction = direction, AngleOfBank = RandomValue<InstrumentAngleOfBank>(), Pitch = pitch },
                _ => new InstrumentOption { Direction = direction, AngleOfBank = bank, Pitch = RandomValue<InstrumentPitch>() }
            };

            if (!options.Any(o => o.Direction == candidate.Direction && o.AngleOfBank == candidate.AngleOfBank && o.Pitch == candidate.Pitch))
            {
                options.Add(candidate);
            }
        }

        var shuffled = options.OrderBy(_ => _random.Next()).ToList();
        return new InstrumentComprehensionQuestion
        {
            Direction = direction,
            AngleOfBank = bank,
            Pitch = pitch,
            Options = shuffled,
            CorrectOptionIndex = shuffled.IndexOf(correct)
        };
    }

    private T RandomValue<T>() where T : struct, Enum
    {
        var values = Enum.GetValues<T>();
        return values[_random.Next(values.Length)];
    }
}
