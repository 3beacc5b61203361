// Stand-in for the missing Primavera library, written from its callers: the schedule read from one
// project of an XER file. Every object is immutable once built, so parsed schedules can be shared
// across threads. Ids are 0-based indexes; durations, lags and float are whole minutes.
using Microsoft.FSharp.Core;
using Primavera.WBS;
using UtilFs.Collections;

namespace Primavera;

/// <summary>One exported project (a PROJECT row) and the file it came from.</summary>
public sealed class ProjectInfo
{
    public required int XerId { get; init; }
    public required string ProjectId { get; init; }
    public required string ProjectName { get; init; }
    public required FSharpValueOption<DateTime> DataDate { get; init; }
    public required FSharpValueOption<DateTime> PlannedStart { get; init; }
    public required FSharpValueOption<int> DefaultCalendarXerId { get; init; }
    public required CriticalPathType CriticalPathType { get; init; }
    public required string ContainingFile { get; init; }
}

/// <summary>How P6 defines critical activities: longest path, or total float at most a threshold.</summary>
public sealed class CriticalPathType
{
    private CriticalPathType(bool isLongestPath, int totalFloatMinutes) =>
        (IsLongestPath, TotalFloatMinutes) = (isLongestPath, totalFloatMinutes);

    internal static readonly CriticalPathType LongestPath = new(true, 0);

    internal static CriticalPathType TotalFloatMinutesAtMost(int minutes) => new(false, minutes);

    public bool IsLongestPath { get; }
    internal int TotalFloatMinutes { get; }
}

public sealed class Schedule
{
    public required ProjectInfo ProjectInfo { get; init; }
    public required TypedIndexArray<Activity> Activities { get; init; }
    /// <summary>Per activity, the relationships whose successor it is.</summary>
    public required TypedIndexArray<Relationship[]> Predecessors { get; init; }
    /// <summary>Per activity, the relationships whose predecessor it is.</summary>
    public required TypedIndexArray<Relationship[]> Successors { get; init; }
    public required TypedIndexArray<ActivityCalculatedFields> ActivityCalculatedFields { get; init; }
    public required IReadOnlyList<Calendar> Calendars { get; init; }
    public required TypedIndexArray<WbsNode> WbsNodes { get; init; }
    public required TypedIndexArray<int> ActivityAssignedResourceCounts { get; init; }
}

public sealed class Activity
{
    public required int Id { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required ActivityType ActivityType { get; init; }
    public required FSharpValueOption<DateTime> ActualStart { get; init; }
    public required FSharpValueOption<DateTime> ActualFinish { get; init; }
    public required FSharpValueOption<DateTime> PlannedStart { get; init; }
    public required FSharpValueOption<DateTime> PlannedFinish { get; init; }
    public required int OriginalDuration { get; init; }
    public required int RemainingDuration { get; init; }
    public required ActivityConstraint ActivityConstraint { get; init; }
    public required bool IsAsLateAsPossible { get; init; }
    public required double PhysicalPercentComplete { get; init; }
    public required int WbsId { get; init; }
    /// <summary>Index of the activity's calendar, matching Calendar.Id.</summary>
    public required int CalendarId { get; init; }
}

/// <summary>Values P6 computed at export. Start and Finish prefer the actual dates.</summary>
public sealed class ActivityCalculatedFields
{
    public required FSharpValueOption<DateTime> Start { get; init; }
    public required FSharpValueOption<DateTime> Finish { get; init; }
    public required FSharpValueOption<int> TotalFloat { get; init; }
    public required FSharpValueOption<bool> IsOnLongestPath { get; init; }
}

public sealed record Relationship(int PredActId, int SuccActId, RelationshipType RelType, int Lag);

// Each group shares one value; the first name of a group is the one ToString() shows.
public enum ActivityType
{
    TaskDependent,
    ResourceDependent,
    LOE, LoE = LOE,
    StartMilestone, ApMilestone = StartMilestone, Milestone = StartMilestone,
    FinishMilestone, FinMilestone = FinishMilestone, FreeFloatingMilestone = FinishMilestone, Independent = FinishMilestone,
    WBS, WBSSummary = WBS, SummaryLevel = WBS, Summary = WBS, WbsMilestone = WBS,
}

public enum RelationshipType
{
    FS, FinishStart = FS,
    SS, StartStart = SS, StartToStart = SS,
    FF, FinishFinish = FF,
    SF, StartToFinish = SF,
}

/// <summary>The activity's date constraint; NoConstraint when it has none (ASAP or ALAP).</summary>
public abstract class ActivityConstraint
{
    private ActivityConstraint() { }

    public bool IsStartOn => this is StartOn;
    public bool IsFinishOn => this is FinishOn;
    public bool IsMandatoryStart => this is MandatoryStart;
    public bool IsMandatoryFinish => this is MandatoryFinish;
    public bool IsEarlyDate => this is EarlyDate;
    public bool IsLateDate => this is LateDate;

    public sealed class NoConstraint : ActivityConstraint { }
    public sealed class StartOn(DateTime item) : ActivityConstraint { public DateTime Item => item; }
    public sealed class FinishOn(DateTime item) : ActivityConstraint { public DateTime Item => item; }
    public sealed class MandatoryStart(DateTime item) : ActivityConstraint { public DateTime Item => item; }
    public sealed class MandatoryFinish(DateTime item) : ActivityConstraint { public DateTime Item => item; }
    public sealed class EarlyDate(Tuple<EarlyDateConstraint, FSharpValueOption<LateDateConstraint>> item) : ActivityConstraint
    {
        public Tuple<EarlyDateConstraint, FSharpValueOption<LateDateConstraint>> Item => item;
    }
    public sealed class LateDate(Tuple<LateDateConstraint, FSharpValueOption<EarlyDateConstraint>> item) : ActivityConstraint
    {
        public Tuple<LateDateConstraint, FSharpValueOption<EarlyDateConstraint>> Item => item;
    }
}

public abstract class EarlyDateConstraint
{
    private EarlyDateConstraint() { }

    public sealed class StartOnOrAfter(DateTime item) : EarlyDateConstraint { public DateTime Item => item; }
    public sealed class FinishOnOrAfter(DateTime item) : EarlyDateConstraint { public DateTime Item => item; }
}

public abstract class LateDateConstraint
{
    private LateDateConstraint() { }

    public bool IsStartOnOrBefore => this is StartOnOrBefore;

    public sealed class StartOnOrBefore(DateTime item) : LateDateConstraint { public DateTime Item => item; }
    public sealed class FinishOnOrBefore(DateTime item) : LateDateConstraint { public DateTime Item => item; }
}
