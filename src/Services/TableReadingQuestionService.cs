/*
 * Generates multiple-choice table-reading questions. Each question gets its own grid of odd width
 * and height holding the numbers 1 through width×height once each, in random order, addressed by
 * X/Y coordinates centered on zero. GenerateQuestions normalizes the dimensions. For each
 * question, CreateReferenceData assigns values to coordinates, one coordinate becomes the target
 * and three other cells supply wrong answers. BuildGridData then lays the coordinate list out as
 * column arrays. One Random instance drives every step.
 */
using AFOQTTBASPrep.Models;
using System.Linq;

namespace AFOQTTBASPrep.Services
{
    public sealed class TableReadingQuestionService
    {
        private readonly Random random = new();

        /// <summary>
        /// With the defaults the grid is 11×11 with coordinates -5..5 on both axes; a questionCount
        /// of zero returns an empty list.
        /// </summary>
        public List<TableReadingQuestion> GenerateQuestions(int questionCount, int numberedColumns = 11, int numberedRows = 11)
        {
            numberedColumns = NormalizeOddDimension(numberedColumns, 11);
            numberedRows = NormalizeOddDimension(numberedRows, 11);

            var questions = new List<TableReadingQuestion>(questionCount);

            for (var i = 0; i < questionCount; i++)
                questions.Add(GenerateOneQuestion(numberedColumns, numberedRows));

            return questions;
        }

        private TableReadingQuestion GenerateOneQuestion(int numberedColumns, int numberedRows)
        {
            var references = CreateReferenceData(numberedColumns, numberedRows);
            // The target cell is picked uniformly from all cells.
            var correctReferenceIndex = random.Next(references.Count);
            var correctReference = references[correctReferenceIndex];

            // Seeded with the target index so the loop cannot pick it. Grid values are unique, so
            // the three wrong answers differ from each other and from the correct one. The loop
            // needs at least four cells, and the smallest grid, 5×5, has 25.
            var wrongReferenceIndices = new HashSet<int> { correctReferenceIndex };
            var answerOptions = new List<int>(capacity: 3);

            while (answerOptions.Count < 3)
            {
                var candidateIndex = random.Next(references.Count);
                if (wrongReferenceIndices.Add(candidateIndex))
                    answerOptions.Add(references[candidateIndex].Value);
            }

            var finalAnswerOptions = new int[4];
            // The correct answer goes in a random slot and the wrong answers fill the rest in
            // order; with correctAnswerIndex 2 the options are [w0, w1, correct, w2].
            var correctAnswerIndex = random.Next(finalAnswerOptions.Length);
            var answerOptionIndex = 0;

            for (var i = 0; i < finalAnswerOptions.Length; i++)
            {
                if (i == correctAnswerIndex)
                    finalAnswerOptions[i] = correctReference.Value;
                else
                    finalAnswerOptions[i] = answerOptions[answerOptionIndex++];
            }

            return new TableReadingQuestion
            {
                GridData = BuildGridData(references, numberedColumns, numberedRows),
                CoordinateX = correctReference.X,
                CoordinateY = correctReference.Y,
                AnswerOptions = finalAnswerOptions,
                CorrectAnswerIndex = correctAnswerIndex
            };
        }

        private List<(int X, int Y, int Value)> CreateReferenceData(int numberedColumns, int numberedRows)
        {
            var gridCellCount = numberedColumns * numberedRows;

            // Ordering by a random key shuffles 1..N, so each value appears exactly once; 11×11
            // gives 121 values.
            var shuffledValues = Enumerable.Range(1, gridCellCount)
                .OrderBy(_ => random.Next())
                .ToList();

            var references = new List<(int X, int Y, int Value)>(gridCellCount);

            // Integer halving of an odd size gives the coordinate bound: 11 / 2 = 5, so X runs
            // from -5 to 5, which is 11 positions.
            var maxAbsoluteCoordinateX = numberedColumns / 2;
            var maxAbsoluteCoordinateY = numberedRows / 2;

            var shuffledValueIndex = 0;

            for (var coordinateX = -maxAbsoluteCoordinateX; coordinateX <= maxAbsoluteCoordinateX; coordinateX++)
            {
                // Y counts down, so each column's cells are listed from top to bottom as they take
                // shuffled values.
                for (var coordinateY = maxAbsoluteCoordinateY; coordinateY >= -maxAbsoluteCoordinateY; coordinateY--)
                {
                    references.Add((coordinateX, coordinateY, shuffledValues[shuffledValueIndex++]));
                }
            }

            return references;
        }

        private static int[][] BuildGridData(List<(int X, int Y, int Value)> references, int numberedColumns, int numberedRows)
        {
            // Jagged array indexed [column][row].
            var gridData = new int[numberedColumns][];

            for (var columnIndex = 0; columnIndex < numberedColumns; columnIndex++)
                gridData[columnIndex] = new int[numberedRows];

            var maxAbsoluteCoordinateX = numberedColumns / 2;
            var maxAbsoluteCoordinateY = numberedRows / 2;

            foreach (var reference in references)
            {
                // Shifts coordinates to zero-based indices: X = -5 maps to column 0, Y = 5 maps to
                // row 0, so the top row holds the highest Y, and (0, 0) lands at [5][5].
                var columnIndex = reference.X + maxAbsoluteCoordinateX;
                var rowIndex = maxAbsoluteCoordinateY - reference.Y;

                if (columnIndex < 0 || columnIndex >= numberedColumns || rowIndex < 0 || rowIndex >= numberedRows)
                    continue;

                gridData[columnIndex][rowIndex] = reference.Value;
            }

            return gridData;
        }

        /// <summary>
        /// A value of zero or below takes the fallback. The result is clamped to 5..35 and reduced
        /// by one if even, so 12 gives 11, 4 gives 5 and 0 gives 11. The result is always odd,
        /// which gives the grid a center cell at coordinate 0.
        /// </summary>
        private static int NormalizeOddDimension(int value, int fallback)
        {
            var normalized = value <= 0 ? fallback : value;
            if (normalized < 5)
                normalized = 5;

            if (normalized > 35)
                normalized = 35;

            return normalized % 2 == 0 ? normalized - 1 : normalized;
        }
    }
}
