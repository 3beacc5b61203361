/*
 * Holds a score as a fraction from 0 to 1, together with the matched activity IDs and an elapsed
 * time. The score, its range and any other value are all rendered as percentage text through one
 * shared formatter.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core;

public class ActivityPercentageCalculation : Calculation
{
    public ActivityPercentageCalculation(double score, ImmutableArray<int> matchedIds, long elapsedTime)
    {
        Score = score;
        MatchedIds = matchedIds;
        ElapsedTime = elapsedTime;
    }

    private double Score { get; }
    public ImmutableArray<int> MatchedIds { get; }
    public override string DisplayString => FormatScore(Score);
    public override double NumericValue => Score;
    public override (string minimum, string maximum) DisplayStringRange => (FormatScore(0), FormatScore(1));
    public override (double minimum, double maximum) NumericValueRange => (0, 1);
    public override long ElapsedTime { get; }

    public override string FormatNumericValue(double value)
    {
        return FormatScore(value);
    }

    private string FormatScore(double score)
    {
        // Scales by 100, rounds to two places and appends a percent sign, so 0.5 becomes "50.00%"
        // and the range end 1 becomes "100.00%".
        return Math.Round(score * 100, 2).ToString("0.00") + "%";
    }
}
