/*
 * Wraps a fractional score with the matched activity IDs and an elapsed time. Display text is
 * fixed to two decimals, while NumericValue keeps full precision.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core;

public class ActivityDoubleCalculation : Calculation
{
    public ActivityDoubleCalculation(double score, ImmutableArray<int> matchedIds, long elapsedTime)
    {
        Score = score;
        MatchedIds = matchedIds;
        ElapsedTime = elapsedTime;
    }

    private double Score { get; }
    public ImmutableArray<int> MatchedIds { get; }
    /// <summary>
    /// Pads to two decimals, so 1.5 shows as "1.50" and 7 as "7.00".
    /// </summary>
    public override string DisplayString => String.Format("{0:0.00}", Score);
    public override double NumericValue => Score;
    public override (string minimum, string maximum) DisplayStringRange => (0.0.ToString(), "∞");
    public override (double minimum, double maximum) NumericValueRange => (0, Double.PositiveInfinity);

    public override string FormatNumericValue(double value)
    {
        // Unlike DisplayString, this does not pad, so 1.5 stays "1.5" rather than "1.50".
        return value.ToString();
    }

    public override long ElapsedTime { get; }
}
