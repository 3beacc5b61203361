using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// Holds an integer count; the display is the plain integer and the range runs from zero with no
/// upper bound.
/// </summary>
public class ActivityCountCalculation : Calculation
{
    public override string DisplayString =>
        Score.ToString();
    
    public override double NumericValue =>
        Score;
    
    public override (string min, string max) DisplayStringRange =>
        ("0", "∞");
    
    public override (double min, double max) NumericValueRange =>
        (0, double.PositiveInfinity);

    public override string FormatNumericValue(double value) =>
        value.ToString();

    public override long ElapsedTime { get; }

    private int Score { get; }
    
    public ImmutableArray<int> MatchedIds { get; }
    
    /// <summary>
    /// MatchedIds is stored as given; it is not checked against the score.
    /// </summary>
    public ActivityCountCalculation(
        int score, 
        ImmutableArray<int> matchedIds, 
        long elapsedTime)
    {
        Score = score;
        MatchedIds = matchedIds;
        ElapsedTime = elapsedTime;
    }
}
