/*
 * Keeps, for each metric ID, the grading scheme used to grade that metric, preferring a scheme the
 * persistence service has saved for the ID over a built-in default. The in-memory list starts
 * unset, so LoadScheme must run first: it fills the list through SetMetricSchemes with the result
 * of getMetricSchemes, and the lookups and SetGradingScheme read that list directly.
 * SetGradingScheme updates the list and then persists the override. DeleteGradingScheme removes
 * the override and rebuilds the whole list, so that metric falls back to its default. Readers get
 * either one scheme or an immutable snapshot of all pairs.
 */
using System.Collections.Immutable;
using LORVEVEL.Core;
using LORVEVEL.Metrics;

namespace LORVEVEL.Services;

/// <summary>
/// Pairs each metric Guid with its current GradingScheme, holding the working copy in memory and
/// mirroring overrides to PersistenceService.
/// </summary>
public class GradingSchemeService
{
    /// <summary>
    /// Null from construction until SetMetricSchemes (normally through LoadScheme) assigns it. Any
    /// lookup or update before then throws a NullReferenceException. DeleteGradingScheme and
    /// SetMetricSchemes replace the whole list instead of editing it.
    /// </summary>
    private List<(Guid, GradingScheme)> metricSchemes;
    /// <summary>
    /// Returns the live list, not a copy, so writes through this property change the service's
    /// state. A reference taken here goes stale once DeleteGradingScheme or SetMetricSchemes swaps
    /// in a new list.
    /// </summary>
    public List<(Guid, GradingScheme)> MetricSchemes => metricSchemes;
    private readonly PersistenceService persistenceService;

    /// <summary>
    /// Only stores the persistence dependency and does not build the scheme list, which keeps
    /// construction free of storage reads until LoadScheme is called.
    /// </summary>
    public GradingSchemeService(PersistenceService persistenceService)
    {
        this.persistenceService = persistenceService;
    }
    
    /// <summary>
    /// Builds a fresh list on every call, with one ReadSavedGradingScheme call per metric. It does
    /// not touch metricSchemes; callers decide whether to install the result. The order of entries
    /// here is the order later returned by GetAllGradingSchemes.
    /// </summary>
    public List<(Guid, GradingScheme)> getMetricSchemes()
    {
        // Every entry follows the same rule: a non-null saved scheme wins, and only a null read
        // falls through the ?? to the factory default written beside it. Adding a metric means
        // adding one such line, or GetGradingScheme returns null for it and SetGradingScheme
        // silently ignores it.
        return new List<(Guid, GradingScheme)>
        {
            (MetricIds.Logic, persistenceService.ReadSavedGradingScheme(MetricIds.Logic) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.Leads, persistenceService.ReadSavedGradingScheme(MetricIds.Leads) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.Lags, persistenceService.ReadSavedGradingScheme(MetricIds.Lags) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.FSRelations, persistenceService.ReadSavedGradingScheme(MetricIds.FSRelations) ?? GradingScheme.TwoGradeIncreasing(0.9, false)),
            (MetricIds.HardConstraints, persistenceService.ReadSavedGradingScheme(MetricIds.HardConstraints) ?? GradingScheme.TwoGradeDecreasing(0.05, false)),
            (MetricIds.HighFloat, persistenceService.ReadSavedGradingScheme(MetricIds.HighFloat) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.NegativeFloat, persistenceService.ReadSavedGradingScheme(MetricIds.NegativeFloat) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.HighDuration, persistenceService.ReadSavedGradingScheme(MetricIds.HighDuration) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.InvalidActualDates, persistenceService.ReadSavedGradingScheme(MetricIds.InvalidActualDates) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.Resources, persistenceService.ReadSavedGradingScheme(MetricIds.Resources) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.MissedActivities, persistenceService.ReadSavedGradingScheme(MetricIds.MissedActivities) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.CriticalPathTest, persistenceService.ReadSavedGradingScheme(MetricIds.CriticalPathTest) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.CriticalPathLengthIndex, persistenceService.ReadSavedGradingScheme(MetricIds.CriticalPathLengthIndex) ?? GradingScheme.TwoGradeIncreasing(0.95, false)),
            (MetricIds.BEI, persistenceService.ReadSavedGradingScheme(MetricIds.BEI) ?? GradingScheme.ThreeGradeIncreasing(0.95, false, 1.0, false)),
            (MetricIds.DanglingLogic06A204b, persistenceService.ReadSavedGradingScheme(MetricIds.DanglingLogic06A204b) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.Lags06A205a, persistenceService.ReadSavedGradingScheme(MetricIds.Lags06A205a) ?? GradingScheme.TwoGradeDecreasing(0.1, true)),
            (MetricIds.HardConstraints06A209a, persistenceService.ReadSavedGradingScheme(MetricIds.HardConstraints06A209a) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.LOEActivitiesWithSuccessors06A210a, persistenceService.ReadSavedGradingScheme(MetricIds.LOEActivitiesWithSuccessors06A210a) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.FFOutOfSequenceActivities06A212a, persistenceService.ReadSavedGradingScheme(MetricIds.FFOutOfSequenceActivities06A212a) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.FSOutOfSequenceActivities06A212a, persistenceService.ReadSavedGradingScheme(MetricIds.FSOutOfSequenceActivities06A212a) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.SFOutOfSequenceActivities06A212a, persistenceService.ReadSavedGradingScheme(MetricIds.SFOutOfSequenceActivities06A212a) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.SSOutOfSequenceActivities06A212a, persistenceService.ReadSavedGradingScheme(MetricIds.SSOutOfSequenceActivities06A212a) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.MissingBaselineDates06A501a, persistenceService.ReadSavedGradingScheme(MetricIds.MissingBaselineDates06A501a) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.ModifiedActualStarts06A504a, persistenceService.ReadSavedGradingScheme(MetricIds.ModifiedActualStarts06A504a) ?? GradingScheme.TwoGradeDecreasing(0.1, true)),
            (MetricIds.ModifiedActualFinishes06A504b, persistenceService.ReadSavedGradingScheme(MetricIds.ModifiedActualFinishes06A504b) ?? GradingScheme.TwoGradeDecreasing(0.1, true)),
            (MetricIds.InvalidActualDates06A506a, persistenceService.ReadSavedGradingScheme(MetricIds.InvalidActualDates06A506a) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.ForecastDatesRidingStatusDate06A506c, persistenceService.ReadSavedGradingScheme(MetricIds.ForecastDatesRidingStatusDate06A506c) ?? GradingScheme.TwoGradeDecreasing(0.01, true)),
            (MetricIds.ConstrainedByDate, persistenceService.ReadSavedGradingScheme(MetricIds.ConstrainedByDate) ?? GradingScheme.ThreeGradeDecreasing(0.05, true, 0.1, true)),
            (MetricIds.TotalActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.TotalActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.CompleteActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.CompleteActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.DuplicateNames, persistenceService.ReadSavedGradingScheme(MetricIds.DuplicateNames) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.DurationGreaterThan20, persistenceService.ReadSavedGradingScheme(MetricIds.DurationGreaterThan20) ?? GradingScheme.ThreeGradeDecreasing(0.05, true, 0.1, true)),
            (MetricIds.DurationLessThan5, persistenceService.ReadSavedGradingScheme(MetricIds.DurationLessThan5) ?? GradingScheme.ThreeGradeDecreasing(0.25, true, 0.35, true)),
            (MetricIds.EffortActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.EffortActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.ErroneousRelationshipTypes, persistenceService.ReadSavedGradingScheme(MetricIds.ErroneousRelationshipTypes) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.FinishOnOrBeforeConstraints, persistenceService.ReadSavedGradingScheme(MetricIds.FinishOnOrBeforeConstraints) ?? GradingScheme.ThreeGradeDecreasing(0.05, true, 0.1, true)),
            (MetricIds.HighDurationBelrovel, persistenceService.ReadSavedGradingScheme(MetricIds.HighDurationBelrovel) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.HighFloatBelrovel, persistenceService.ReadSavedGradingScheme(MetricIds.HighFloatBelrovel) ?? GradingScheme.TwoGradeDecreasing(0.05, true)),
            (MetricIds.IncompleteCriticalActivities, persistenceService.ReadSavedGradingScheme(MetricIds.IncompleteCriticalActivities) ?? GradingScheme.NoGrade()),
            (MetricIds.InProgressActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.InProgressActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.LOEActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.LOEActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.MilestoneActivities, persistenceService.ReadSavedGradingScheme(MetricIds.MilestoneActivities) ?? GradingScheme.IdealSixValues(0.06, true, 0.1, true, 0.2, true, 0.3, true, 0.34, true)),
            (MetricIds.MissingPredecessors, persistenceService.ReadSavedGradingScheme(MetricIds.MissingPredecessors) ?? GradingScheme.ThreeGradeDecreasing(0.02, true, 0.06, true)),
            (MetricIds.MissingSuccessors, persistenceService.ReadSavedGradingScheme(MetricIds.MissingSuccessors) ?? GradingScheme.ThreeGradeDecreasing(0.02, true, 0.06, true)),
            (MetricIds.ModifiedOriginalDuration, persistenceService.ReadSavedGradingScheme(MetricIds.ModifiedOriginalDuration) ?? GradingScheme.NoGrade()),
            (MetricIds.ModifiedPredecessors, persistenceService.ReadSavedGradingScheme(MetricIds.ModifiedPredecessors) ?? GradingScheme.NoGrade()),
            (MetricIds.ModifiedRemainingDuration, persistenceService.ReadSavedGradingScheme(MetricIds.ModifiedRemainingDuration) ?? GradingScheme.NoGrade()),
            (MetricIds.ModifiedSuccessors, persistenceService.ReadSavedGradingScheme(MetricIds.ModifiedSuccessors) ?? GradingScheme.NoGrade()),
            (MetricIds.NoFinishToStartPred, persistenceService.ReadSavedGradingScheme(MetricIds.NoFinishToStartPred) ?? GradingScheme.ThreeGradeDecreasing(0.1, true, 0.2, true)),
            (MetricIds.NonLOEActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.NonLOEActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.NotStartedActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.NotStartedActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.FFOutOfSequence, persistenceService.ReadSavedGradingScheme(MetricIds.FFOutOfSequence) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.FSOutOfSequence, persistenceService.ReadSavedGradingScheme(MetricIds.FSOutOfSequence) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.SFOutOfSequence, persistenceService.ReadSavedGradingScheme(MetricIds.SFOutOfSequence) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.SSOutOfSequence, persistenceService.ReadSavedGradingScheme(MetricIds.SSOutOfSequence) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.PredecessorsCompleteNotStarted, persistenceService.ReadSavedGradingScheme(MetricIds.PredecessorsCompleteNotStarted) ?? GradingScheme.ThreeGradeDecreasing(0.1, true, 0.15, true)),
            (MetricIds.ShouldStartActivities, persistenceService.ReadSavedGradingScheme(MetricIds.ShouldStartActivities) ?? GradingScheme.NoGrade()),
            (MetricIds.StartOnOrBeforeConstraints, persistenceService.ReadSavedGradingScheme(MetricIds.StartOnOrBeforeConstraints) ?? GradingScheme.ThreeGradeDecreasing(0.05, true, 0.1, true)),
            (MetricIds.SuspiciousActualFinishes, persistenceService.ReadSavedGradingScheme(MetricIds.SuspiciousActualFinishes) ?? GradingScheme.NoGrade()),
            (MetricIds.SuspiciousActualStarts, persistenceService.ReadSavedGradingScheme(MetricIds.SuspiciousActualStarts) ?? GradingScheme.NoGrade()),
            (MetricIds.SuspiciousProjectPlannedStart, persistenceService.ReadSavedGradingScheme(MetricIds.SuspiciousProjectPlannedStart) ?? GradingScheme.TwoGradeDecreasing(0.0, true)),
            (MetricIds.TotalRelationshipCount, persistenceService.ReadSavedGradingScheme(MetricIds.TotalRelationshipCount) ?? GradingScheme.NoGrade()),
            (MetricIds.WBSActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.WBSActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.FractionalDurations, persistenceService.ReadSavedGradingScheme(MetricIds.FractionalDurations) ?? GradingScheme.NoGrade()),
            (MetricIds.RatioOfDetailToMilestones, persistenceService.ReadSavedGradingScheme(MetricIds.RatioOfDetailToMilestones) ?? GradingScheme.NoGrade()),
            (MetricIds.TotalAllActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.TotalAllActivityCount) ?? GradingScheme.NoGrade()),
            (MetricIds.TotalRemainingActivityCount, persistenceService.ReadSavedGradingScheme(MetricIds.TotalRemainingActivityCount) ?? GradingScheme.NoGrade())
        };
    }

    /// <summary>
    /// Answers from storage, not from the in-memory list, so the answer stays correct even before
    /// LoadScheme runs.
    /// </summary>
    public bool IsGradingSchemeModified(Guid metricGuid)
    {
        // Any saved entry counts as modified, even one whose values happen to equal the built-in
        // default, because only its presence is tested.
        return persistenceService.ReadSavedGradingScheme(metricGuid) != null;
    }

    /// <summary>
    /// Replaces the scheme for a metric that is already in the list and persists it as an override.
    /// LoadScheme must have run first.
    /// </summary>
    public void SetGradingScheme(Guid metricGuid, GradingScheme gradingScheme)
    {
        // The lookup uses the Guid only. With duplicate Guids, only the first matching entry is
        // replaced.
        var metricIndex = GetMetricIndex(metricGuid);
        // FindIndex returns -1 for an unknown Guid. The method then exits without changing memory
        // or storage, so callers get no signal that nothing happened.
        if (metricIndex < 0)
        {
            return;
        }
        
        // Writes through MetricSchemes, which is the same list as metricSchemes, so
        // GetGradingScheme sees the new scheme at once.
        MetricSchemes[metricIndex] = (metricGuid, gradingScheme);
        
        // Persisting after the in-memory write means a failing save leaves memory already changed,
        // ahead of storage.
        persistenceService.SaveModifiedGradingScheme(metricGuid, gradingScheme);
    }

    /// <summary>
    /// Removes a metric's override. A metric without a saved scheme ends up with its default again.
    /// </summary>
    public void DeleteGradingScheme(Guid metricGuid)
    {
        // Must run before the rebuild. Otherwise getMetricSchemes would read the override back and
        // nothing would revert.
        persistenceService.DeleteModifiedGradingScheme(metricGuid);
        // Rebuilds every entry from storage rather than patching one. Any entries installed
        // through SetMetricSchemes that differ from storage are discarded here, and the list
        // reference changes.
        metricSchemes = getMetricSchemes();
    }

    /// <summary>
    /// Gives the first position whose Guid matches, or -1 when none does.
    /// </summary>
    private int GetMetricIndex(Guid metricGuid)
    {
        return metricSchemes.FindIndex(s => s.Item1 == metricGuid);
    }

    /// <summary>
    /// Returns the in-memory scheme, which after SetGradingScheme already reflects the change, or
    /// null for a Guid not in the list.
    /// </summary>
    public GradingScheme? GetGradingScheme(Guid metricGuid)
    {
        // Repeats GetMetricIndex's search, so it has the same first-match rule for duplicate
        // Guids.
        var metricIndex = metricSchemes.FindIndex(s => s.Item1 == metricGuid);
        return metricIndex >= 0 ? metricSchemes[metricIndex].Item2 : null;
    }
    
    /// <summary>
    /// Gives callers a snapshot they cannot use to alter the service's list. Later SetGradingScheme
    /// calls do not show up in an array taken earlier.
    /// </summary>
    public ImmutableArray<(Guid, GradingScheme)> GetAllGradingSchemes()
    {
        // Copies the list's current pairs in list order. This throws if LoadScheme has not run,
        // because MetricSchemes is still null.
        return MetricSchemes.ToImmutableArray();
    }
    
    /// <summary>
    /// Installs the caller's list by reference, without copying or persisting it. Later changes the
    /// caller makes to that list show up in the service until the next DeleteGradingScheme.
    /// </summary>
    public void SetMetricSchemes(List<(Guid, GradingScheme)> newValue)
    {
        metricSchemes = newValue;
    }
}

/// <summary>
/// Provides the load step that the service's constructor leaves out.
/// </summary>
public static class GradingSchemeExtensions
{
    /// <summary>
    /// Contains no await, so all the storage reads run synchronously during the call and the
    /// returned Task is already complete.
    /// </summary>
    public static async Task LoadScheme(this GradingSchemeService gs)
    {
        // Reads every metric's scheme from storage and makes the result the working list. It also
        // replaces any state set earlier, so calling it again discards unsaved entries.
        gs.SetMetricSchemes(gs.getMetricSchemes());
    }
}
