using System.Collections.Immutable;

namespace LORVEVEL.Core;

/// <summary>
/// Thresholds are tried in order; the first one the score falls under gives the grade, and a score
/// above all of them gets highestGrade.
/// </summary>
public class GradingScheme
{
    private readonly ImmutableArray<Threshold> thresholds;
    private readonly Grade highestGrade;

    public GradingScheme(ImmutableArray<Threshold> thresholds, Grade highestGrade)
    {
        this.thresholds = thresholds;
        this.highestGrade = highestGrade;
    }

    /// <summary>
    /// For a Threshold(5, inclusive), a score of 5 gets that threshold's grade; if it is exclusive,
    /// 5 moves on to the next threshold.
    /// </summary>
    public Grade Grade(double score) =>
        thresholds.FirstOrDefault(t => score < t.Value || t.Inclusive && score == t.Value)?.Grade ?? highestGrade;

    public ImmutableArray<Threshold> Thresholds => thresholds;
    
    public Grade HighestGrade => highestGrade;

    /// <summary>
    /// Scores below the threshold fail and scores above it pass, e.g. with a threshold of 10, 9
    /// fails and 11 passes.
    /// </summary>
    public static GradingScheme TwoGradeIncreasing(double threshold, bool inclusive) =>
    new(
        ImmutableArray.Create<Threshold>(new Threshold(threshold, inclusive, Core.Grade.Fail)),
        Core.Grade.Pass);
    
    /// <summary>
    /// Every score grades as None, whichever threshold matches.
    /// </summary>
    public static GradingScheme NoGrade() =>
        new(
            ImmutableArray.Create<Threshold>(new Threshold(0, true, Core.Grade.None)),
            Core.Grade.None);
    
    public static GradingScheme ThreeGradeIncreasing(
        double threshold1, 
        bool inclusive1, 
        double threshold2, 
        bool inclusive2)
    {
        // The thresholds must rise strictly, or the second threshold could never be reached.
        if (threshold2 <= threshold1)
            throw new ArgumentException("threshold2 <= threshold1");
        
        return new(
            ImmutableArray.Create<Threshold>(
                new Threshold(threshold1, inclusive1, Core.Grade.Fail), 
                new Threshold(threshold2, inclusive2, Core.Grade.Borderline)),
            Core.Grade.Pass);
    }

    /// <summary>
    /// The reverse of increasing: low scores pass and high scores fail.
    /// </summary>
    public static GradingScheme TwoGradeDecreasing(double threshold, bool inclusive) =>
        new(
            ImmutableArray.Create<Threshold>(new Threshold(threshold, inclusive, Core.Grade.Pass)),
            Core.Grade.Fail);
    
    public static GradingScheme ThreeGradeDecreasing(
        double threshold1, 
        bool inclusive1, 
        double threshold2, 
        bool inclusive2)
    {
        if (threshold2 <= threshold1)
            throw new ArgumentException("threshold2 <= threshold1");
        
        return new(
            ImmutableArray.Create<Threshold>(
                new Threshold(threshold1, inclusive1, Core.Grade.Pass), 
                new Threshold(threshold2, inclusive2, Core.Grade.Borderline)),
            Core.Grade.Fail);
    }

    /// <summary>
    /// Fail below threshold1, Pass between threshold1 and threshold3, Fail above threshold3.
    /// </summary>
    public static GradingScheme IdealFourValues(
        double threshold1,
        bool inclusive1,
        double threshold2,
        bool inclusive2,
        double threshold3,
        bool inclusive3)
    {
        if (threshold2 <= threshold1)
            throw new ArgumentException("threshold2 <= threshold1");
        
        if (threshold3 <= threshold2)
            throw new ArgumentException("threshold3 <= threshold2");
        
        return new(
            ImmutableArray.Create<Threshold>(
                new Threshold(threshold1, inclusive1, Core.Grade.Fail), 
                new Threshold(threshold2, inclusive2, Core.Grade.Pass), 
                new Threshold(threshold3, inclusive3,Core.Grade.Pass)),
            Core.Grade.Fail);
    }

    /// <summary>
    /// The grades are symmetric around the middle band: Fail, Borderline, Pass, Pass, Borderline,
    /// with Fail above the last threshold.
    /// </summary>
    public static GradingScheme IdealSixValues(
        double threshold1,
        bool inclusive1,
        double threshold2,
        bool inclusive2,
        double threshold3,
        bool inclusive3,
        double threshold4,
        bool inclusive4,
        double threshold5,
        bool inclusive5)
    {
        if (threshold2 <= threshold1)
            throw new ArgumentException("threshold2 <= threshold1");
        
        if (threshold3 <= threshold2)
            throw new ArgumentException("threshold3 <= threshold2");

        if (threshold4 <= threshold3)
            throw new ArgumentException("threshold4 <= threshold3");

        if (threshold5 <= threshold4)
            throw new ArgumentException("threshold5 <= threshold4");

        return new(
            ImmutableArray.Create<Threshold>(
                new Threshold(threshold1, inclusive1, Core.Grade.Fail), 
                new Threshold(threshold2, inclusive2, Core.Grade.Borderline), 
                new Threshold(threshold3, inclusive3, Core.Grade.Pass),
                new Threshold(threshold4, inclusive4, Core.Grade.Pass),
                new Threshold(threshold5, inclusive5, Core.Grade.Borderline)),
            Core.Grade.Fail);
    }

    public class Threshold
    {
        public readonly double Value;
        public readonly bool Inclusive;
        public readonly Grade Grade;

        public Threshold(double value, bool inclusive, Grade grade)
        {
            this.Value = value;
            this.Inclusive = inclusive;
            this.Grade = grade;
        }
    }
}
