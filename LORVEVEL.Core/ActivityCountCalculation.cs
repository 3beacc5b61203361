/*
 * Wraps a whole-number score with the matched activity IDs and an elapsed time. The score is shown
 * as plain text and exposed as a double whose range runs from zero with no upper bound.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core;

public class ActivityCountCalculation : Calculation
{
    public ActivityCountCalculation(int score, ImmutableArray<int> matchedIds, long elapsedTime)
    {
        Score = score;
        MatchedIds = matchedIds;
        ElapsedTime = elapsedTime;
    }

    private int Score { get; }
    public ImmutableArray<int> MatchedIds { get; }
    public override string DisplayString => Score.ToString();
    public override double NumericValue => Score;
    public override (string minimum, string maximum) DisplayStringRange => ("0", "∞");
    public override (double minimum, double maximum) NumericValueRange => (0, Double.PositiveInfinity);

    public override string FormatNumericValue(double value)
    {
        // Uses default formatting with no padding, so 3 prints as "3" and a fractional value such
        // as 2.5 keeps its fraction.
        return value.ToString();
    }

    public override long ElapsedTime { get; }
}
