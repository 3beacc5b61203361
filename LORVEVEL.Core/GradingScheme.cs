/*
 * Maps a numeric score to a Grade using an ordered list of thresholds. The first threshold the
 * score falls below, or equals when inclusive, supplies the grade; a score past every threshold
 * gets the highest grade. Factory methods build common layouts and check that thresholds rise
 * strictly, since the first-match search depends on that order.
 */
using System.Collections.Immutable;

namespace LORVEVEL.Core;

public class GradingScheme(ImmutableArray<GradingScheme.Threshold> thresholds, Grade highestGrade)
{
    private readonly ImmutableArray<Threshold> thresholds = thresholds;
    private readonly Grade highestGrade = highestGrade;

    public Grade Grade(double score)
    {
        // Scans in array order, so thresholds must ascend. With TwoGradeIncreasing(10, true), a
        // score of 10 matches (equal and inclusive) and gets Fail, while 10.5 matches nothing and
        // falls through.
        var matchingThreshold = thresholds.FirstOrDefault(t =>
            score < t.Value || (t.Inclusive && score == t.Value)
        );

        // Threshold is a class, so FirstOrDefault yields null when nothing matches and the highest
        // grade is used. With no thresholds at all, every score gets that grade.
        return matchingThreshold?.Grade ?? highestGrade;
    }
    
    public ImmutableArray<Threshold> Thresholds => thresholds;
    public Grade HighestGrade => highestGrade;

    public class Threshold(double value, bool inclusive, Grade grade)
    {
        public readonly double Value = value;
        public readonly bool Inclusive = inclusive;
        public readonly Grade Grade = grade;
    }

    public static GradingScheme TwoGradeIncreasing(double threshold, bool inclusive)
    {
        return new GradingScheme(
            [new Threshold(threshold, inclusive, LORVEVEL.Core.Grade.Fail)],
            LORVEVEL.Core.Grade.Pass);
    }

    public static GradingScheme NoGrade()
    {
        // Scores of 0 or below hit the one inclusive threshold, and all other scores fall to the
        // fallback. Both give None, so every score grades None.
        return new GradingScheme(
            [new Threshold(0, true, LORVEVEL.Core.Grade.None)],
            LORVEVEL.Core.Grade.None);
    }

    // [Fail] < [threshold1] [Borderline] < [threshold2] [Pass]
    public static GradingScheme ThreeGradeIncreasing(double threshold1, bool inclusive1, double threshold2, bool inclusive2)
    {
        // Thresholds must rise strictly. For example, 5 and 8 give Fail below 5, Borderline
        // between 5 and 8, and Pass above 8; the inclusive flags decide which band the exact
        // values 5 and 8 land in.
        if (threshold2 <= threshold1) throw new ArgumentException("threshold2 <= threshold1");

        return new GradingScheme(
            [
                new Threshold(threshold1, inclusive1, LORVEVEL.Core.Grade.Fail),
                new Threshold(threshold2, inclusive2, LORVEVEL.Core.Grade.Borderline)
            ],
            LORVEVEL.Core.Grade.Pass);
    }

    public static GradingScheme TwoGradeDecreasing(double threshold, bool inclusive)
    {
        // Reverses the two-grade case: scores below the threshold Pass and higher scores Fail, so
        // lower is better.
        return new GradingScheme(
            [new Threshold(threshold, inclusive, LORVEVEL.Core.Grade.Pass)],
            LORVEVEL.Core.Grade.Fail);
    }

    public static GradingScheme ThreeGradeDecreasing(
        double threshold1,
        bool inclusive1,
        double threshold2,
        bool inclusive2)
    {
        if (threshold2 <= threshold1) throw new ArgumentException("threshold2 <= threshold1");

        return new GradingScheme(
            [
                new Threshold(threshold1, inclusive1, LORVEVEL.Core.Grade.Pass),
                new Threshold(threshold2, inclusive2, LORVEVEL.Core.Grade.Borderline)
            ],
            LORVEVEL.Core.Grade.Fail);
    }

    public static GradingScheme IdealFourValues(
        double threshold1,
        bool inclusive1,
        double threshold2,
        bool inclusive2,
        double threshold3, 
        bool inclusive3
    )
    {
        if (threshold2 <= threshold1) throw new ArgumentException("threshold2 <= threshold1");
        if (threshold3 <= threshold2) throw new ArgumentException("threshold3 <= threshold2");

        // Scores below threshold1 Fail, those up to threshold3 Pass, and those beyond threshold3
        // Fail, giving an ideal band in the middle.
        return new GradingScheme(
            [
                new Threshold(threshold1, inclusive1, LORVEVEL.Core.Grade.Fail),
                new Threshold(threshold2, inclusive2, LORVEVEL.Core.Grade.Pass),
                new Threshold(threshold3, inclusive3, LORVEVEL.Core.Grade.Pass)
            ],
            LORVEVEL.Core.Grade.Fail
        );
    }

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
        bool inclusive5
    )
    {
        if (threshold2 <= threshold1) throw new ArgumentException("threshold2 <= threshold1");
        if (threshold3 <= threshold2) throw new ArgumentException("threshold3 <= threshold2");
        if (threshold4 <= threshold3) throw new ArgumentException("threshold4 <= threshold3");
        if (threshold5 <= threshold4) throw new ArgumentException("threshold5 <= threshold4");

        // Grades form a symmetric band: Fail, Borderline, Pass, Pass, Borderline, then Fail above
        // threshold5. Scores that are too low and too high both drop back down.
        return new GradingScheme(
            [
                new Threshold(threshold1, inclusive1, LORVEVEL.Core.Grade.Fail),
                new Threshold(threshold2, inclusive2, LORVEVEL.Core.Grade.Borderline),
                new Threshold(threshold3, inclusive3, LORVEVEL.Core.Grade.Pass),
                new Threshold(threshold4, inclusive4, LORVEVEL.Core.Grade.Pass),
                new Threshold(threshold5, inclusive5, LORVEVEL.Core.Grade.Borderline)
            ],
            LORVEVEL.Core.Grade.Fail
        );
    }
}
