// Stand-in for the missing Primavera library, written from its callers: reads P6 XER exports.
// An XER file is tab-separated text: a first line "ERMHDR ...", then per table "%T name", "%F"
// with the field names and one "%R" line per row, and "%E" at the end. Empty values are nulls,
// dates are "yyyy-MM-dd HH:mm" and every *_hr_cnt field is in hours.
using System.Globalization;
using System.Text;
using Microsoft.FSharp.Core;
using Primavera.WBS;
using UtilFs.Collections;

namespace Primavera;

public static class XerParser
{
    public enum CalculatedFieldsToParse { AllCalculatedFields }

    public enum CalendarMode { FullCalendarData }

    /// <summary>With ignoreExternalRelationships, relationships to activities outside the project
    /// are left out and counted in the statistics; without it they fail the parse.</summary>
    public sealed record Options(CalculatedFieldsToParse CalculatedFields, bool IgnoreExternalRelationships, CalendarMode CalendarMode);

    /// <summary>The exported projects of a file (PROJECT rows with export_flag other than N).</summary>
    public static FSharpResult<XerProjects, XerError> ParseProjectInfos(Encoding encoding, string path) =>
        Run(() =>
        {
            var tables = Read(encoding, path);
            var projects = tables.Rows("PROJECT").Where(p => p["export_flag"] != "N").Select(p =>
            {
                var xerId = Int(p["proj_id"]);
                var root = tables.Rows("PROJWBS").FirstOrDefault(w => w["proj_node_flag"] == "Y" && Int(w["proj_id"]) == xerId);
                return new ProjectInfo
                {
                    XerId = xerId,
                    ProjectId = p["proj_short_name"],
                    ProjectName = root?["wbs_name"] ?? p["proj_short_name"],
                    DataDate = Date(p["last_recalc_date"]),
                    PlannedStart = Date(p["plan_start_date"]),
                    DefaultCalendarXerId = p["clndr_id"] == "" ? FSharpValueOption<int>.ValueNone : Some(Int(p["clndr_id"])),
                    CriticalPathType = p["critical_path_type"] == "CT_DrivPath" ? CriticalPathType.LongestPath
                        : CriticalPathType.TotalFloatMinutesAtMost(Minutes(p["critical_drtn_hr_cnt"])),
                    ContainingFile = path,
                };
            }).ToArray();
            return new XerProjects(projects);
        });

    /// <summary>Reads the project's schedule again from ProjectInfo.ContainingFile.</summary>
    public static FSharpResult<ParsedSchedule, XerError> ParseSchedule(CancellationToken cancellationToken, Encoding encoding, Options options, ProjectInfo projectInfo) =>
        Run(() =>
        {
            var tables = Read(encoding, projectInfo.ContainingFile);
            cancellationToken.ThrowIfCancellationRequested();
            var projectId = projectInfo.XerId;
            bool OfProject(XerRow r) => Int(r["proj_id"]) == projectId;
            if (!tables.Rows("PROJECT").Any(OfProject))
                throw new FormatException($"project {projectId} not found in {projectInfo.ContainingFile}");

            var wbsRows = tables.Rows("PROJWBS").Where(OfProject).ToArray();
            var wbsIndex = Index(wbsRows, "wbs_id");
            var wbsNodes = wbsRows.Select(w => new WbsNode(w["wbs_short_name"],
                wbsIndex.TryGetValue(w["parent_wbs_id"], out var parent) ? Some(parent) : FSharpValueOption<int>.ValueNone)).ToArray();

            var taskRows = tables.Rows("TASK").Where(OfProject).ToArray();
            var taskIndex = Index(taskRows, "task_id");

            // The project's default calendar and every calendar its activities use, in file order.
            var calendarRows = tables.Rows("CALENDAR").ToDictionary(c => c["clndr_id"]);
            var usedCalendars = taskRows.Select(t => t["clndr_id"]).Prepend(projectInfo.DefaultCalendarXerId.IsSome ? projectInfo.DefaultCalendarXerId.Value.ToString() : "").ToHashSet();
            var missing = taskRows.Select(t => t["clndr_id"]).FirstOrDefault(id => !calendarRows.ContainsKey(id));
            if (missing != null)
                throw new XerFailure(XerError.BadCalendarData($"calendar '{missing}' used by the project is missing"));
            var calendarRowsUsed = calendarRows.Values.Where(c => usedCalendars.Contains(c["clndr_id"])).ToArray();
            var calendars = calendarRowsUsed.Select((c, i) => ReadCalendar(c, i)).ToArray();
            var calendarIndex = Index(calendarRowsUsed, "clndr_id");

            var activities = taskRows.Select((t, i) => new Activity
            {
                Id = i,
                Code = t["task_code"],
                Name = t["task_name"],
                ActivityType = t["task_type"] switch
                {
                    "TT_Task" => ActivityType.TaskDependent,
                    "TT_Rsrc" => ActivityType.ResourceDependent,
                    "TT_LOE" => ActivityType.LOE,
                    "TT_Mile" => ActivityType.StartMilestone,
                    "TT_FinMile" => ActivityType.FinishMilestone,
                    "TT_WBS" => ActivityType.WBS,
                    var other => throw new FormatException($"unknown task_type '{other}'"),
                },
                ActualStart = Date(t["act_start_date"]),
                ActualFinish = Date(t["act_end_date"]),
                PlannedStart = Date(t["target_start_date"]),
                PlannedFinish = Date(t["target_end_date"]),
                OriginalDuration = Minutes(t["target_drtn_hr_cnt"]),
                RemainingDuration = Minutes(t["remain_drtn_hr_cnt"]),
                ActivityConstraint = Constraint(t["cstr_type"], t["cstr_date"], t["cstr_type2"], t["cstr_date2"]),
                IsAsLateAsPossible = t["cstr_type"] == "CS_ALAP" || t["cstr_type2"] == "CS_ALAP",
                PhysicalPercentComplete = Number(t["phys_complete_pct"]),
                WbsId = wbsIndex[t["wbs_id"]],
                CalendarId = calendarIndex[t["clndr_id"]],
            }).ToArray();

            // Start and Finish take the actual date first, then the remaining and the early date.
            var calculated = taskRows.Select(t => new ActivityCalculatedFields
            {
                Start = First(t, "act_start_date", "restart_date", "early_start_date"),
                Finish = First(t, "act_end_date", "reend_date", "early_end_date"),
                TotalFloat = t["total_float_hr_cnt"] == "" ? FSharpValueOption<int>.ValueNone : Some(Minutes(t["total_float_hr_cnt"])),
                IsOnLongestPath = t["driving_path_flag"] switch
                {
                    "Y" => Some(true),
                    "N" => Some(false),
                    _ => FSharpValueOption<bool>.ValueNone,
                },
            }).ToArray();

            // A relationship with only one end in the project is external.
            var relationships = new List<Relationship>();
            var external = 0;
            foreach (var r in tables.Rows("TASKPRED"))
            {
                var hasSucc = taskIndex.TryGetValue(r["task_id"], out var succ);
                var hasPred = taskIndex.TryGetValue(r["pred_task_id"], out var pred);
                if (hasSucc && hasPred)
                    relationships.Add(new Relationship(pred, succ, r["pred_type"] switch
                    {
                        "PR_FS" => RelationshipType.FS,
                        "PR_SS" => RelationshipType.SS,
                        "PR_FF" => RelationshipType.FF,
                        "PR_SF" => RelationshipType.SF,
                        var other => throw new FormatException($"unknown pred_type '{other}'"),
                    }, Minutes(r["lag_hr_cnt"])));
                else if (hasSucc || hasPred)
                    external++;
            }
            if (external > 0 && !options.IgnoreExternalRelationships)
                throw new XerFailure(XerError.ExternalRelationships(external));

            var resourceCounts = new int[activities.Length];
            foreach (var a in tables.Rows("TASKRSRC"))
                if (taskIndex.TryGetValue(a["task_id"], out var i)) resourceCounts[i]++;

            var scheduleOptions = tables.Rows("SCHEDOPTIONS").FirstOrDefault(OfProject);
            var stats = new AdvancedFeatureStats(
                NumResourceDependentActivities: activities.Count(a => a.ActivityType == ActivityType.ResourceDependent),
                UsesExternalRelationships: external > 0 && scheduleOptions?["sched_outer_depend_type"] != "SD_None",
                NumExternalRelationships: external,
                NumActivitiesWithExternalStartOrFinish: taskRows.Count(t => t["external_early_start_date"] != "" || t["external_late_end_date"] != ""),
                UsesNonstandardProgressedSchedulingMode: scheduleOptions != null && scheduleOptions["sched_retained_logic"] != "Y",
                UsesNonstandardStartToStartLagMode: scheduleOptions != null && scheduleOptions["sched_lag_early_start_flag"] != "Y",
                UsesNonstandardLagCalendarMode: scheduleOptions != null && scheduleOptions["sched_calendar_on_relationship_lag"] is not ("" or "rcal_Predecessor"));

            var bySuccessor = relationships.ToLookup(r => r.SuccActId);
            var byPredecessor = relationships.ToLookup(r => r.PredActId);
            var schedule = new Schedule
            {
                ProjectInfo = projectInfo,
                Activities = new(activities),
                Predecessors = new(activities.Select(a => bySuccessor[a.Id].ToArray()).ToArray()),
                Successors = new(activities.Select(a => byPredecessor[a.Id].ToArray()).ToArray()),
                ActivityCalculatedFields = new(calculated),
                Calendars = calendars,
                WbsNodes = new(wbsNodes),
                ActivityAssignedResourceCounts = new(resourceCounts),
            };
            return new ParsedSchedule(schedule, stats);
        });

    private static Calendar ReadCalendar(XerRow row, int id)
    {
        WorkShift[][] week;
        CalendarException[] exceptions;
        try
        {
            (week, exceptions) = Calendar.ParseData(row["clndr_data"]);
        }
        catch (Exception e) when (e is FormatException or KeyNotFoundException or IndexOutOfRangeException or OverflowException)
        {
            throw new XerFailure(XerError.BadCalendarData($"calendar {row["clndr_id"]}: {e.Message}"));
        }
        return new Calendar
        {
            Id = id,
            XerId = Int(row["clndr_id"]),
            ConversionFactors = new ConversionFactors(row["day_hr_cnt"] == "" ? 8 : Number(row["day_hr_cnt"])),
            StandardShifts = week,
            Exceptions = exceptions,
        };
    }

    // cstr_type/cstr_date is the primary constraint, cstr_type2/cstr_date2 the secondary one, which
    // fills the optional other half of an early or late constraint.
    private static ActivityConstraint Constraint(string type, string date, string type2, string date2)
    {
        if (type is "" or "CS_ALAP")
            return type2 is "" or "CS_ALAP" ? new ActivityConstraint.NoConstraint() : Constraint(type2, date2, "", "");
        var late = type2 switch
        {
            "CS_MSOB" => Some<LateDateConstraint>(new LateDateConstraint.StartOnOrBefore(Required(date2))),
            "CS_MEOB" => Some<LateDateConstraint>(new LateDateConstraint.FinishOnOrBefore(Required(date2))),
            _ => FSharpValueOption<LateDateConstraint>.ValueNone,
        };
        var early = type2 switch
        {
            "CS_MSOA" => Some<EarlyDateConstraint>(new EarlyDateConstraint.StartOnOrAfter(Required(date2))),
            "CS_MEOA" => Some<EarlyDateConstraint>(new EarlyDateConstraint.FinishOnOrAfter(Required(date2))),
            _ => FSharpValueOption<EarlyDateConstraint>.ValueNone,
        };
        var at = Required(date);
        return type switch
        {
            "CS_MSO" => new ActivityConstraint.StartOn(at),
            "CS_MEO" => new ActivityConstraint.FinishOn(at),
            "CS_MANDSTART" => new ActivityConstraint.MandatoryStart(at),
            "CS_MANDFIN" => new ActivityConstraint.MandatoryFinish(at),
            "CS_MSOA" => new ActivityConstraint.EarlyDate(Tuple.Create<EarlyDateConstraint, FSharpValueOption<LateDateConstraint>>(new EarlyDateConstraint.StartOnOrAfter(at), late)),
            "CS_MEOA" => new ActivityConstraint.EarlyDate(Tuple.Create<EarlyDateConstraint, FSharpValueOption<LateDateConstraint>>(new EarlyDateConstraint.FinishOnOrAfter(at), late)),
            "CS_MSOB" => new ActivityConstraint.LateDate(Tuple.Create<LateDateConstraint, FSharpValueOption<EarlyDateConstraint>>(new LateDateConstraint.StartOnOrBefore(at), early)),
            "CS_MEOB" => new ActivityConstraint.LateDate(Tuple.Create<LateDateConstraint, FSharpValueOption<EarlyDateConstraint>>(new LateDateConstraint.FinishOnOrBefore(at), early)),
            var other => throw new FormatException($"unknown cstr_type '{other}'"),
        };
    }

    private static FSharpResult<T, XerError> Run<T>(Func<T> parse)
    {
        try
        {
            return FSharpResult<T, XerError>.NewOk(parse());
        }
        catch (XerFailure failure)
        {
            return FSharpResult<T, XerError>.NewError(failure.Error);
        }
        catch (Exception e) when (e is FormatException or KeyNotFoundException or OverflowException or ArgumentException)
        {
            return FSharpResult<T, XerError>.NewError(XerError.BadFile(e.Message));
        }
    }

    private static XerTables Read(Encoding encoding, string path)
    {
        if (!File.Exists(path))
            throw new XerFailure(XerError.FileNotFound(path));
        string text;
        using (var reader = new StreamReader(path, encoding, detectEncodingFromByteOrderMarks: true))
            text = reader.ReadToEnd();
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).ToArray();
        if (lines[0][0] != "ERMHDR")
            throw new FormatException(path + " is not an XER file (no ERMHDR line)");
        var tables = new Dictionary<string, (Dictionary<string, int> Fields, List<XerRow> Rows)>();
        (Dictionary<string, int> Fields, List<XerRow> Rows)? table = null;
        foreach (var line in lines.Skip(1))
        {
            switch (line[0])
            {
                case "%T":
                    table = tables[line[1]] = ([], []);
                    break;
                case "%F" when table != null:
                    for (var i = 1; i < line.Length; i++) table.Value.Fields[line[i]] = i;
                    break;
                case "%R" when table != null:
                    table.Value.Rows.Add(new XerRow(table.Value.Fields, line));
                    break;
                case "%E":
                    return new XerTables(tables.ToDictionary(t => t.Key, t => t.Value.Rows));
                case "":
                    break;
                default:
                    throw new FormatException($"unexpected line '{line[0]}' in {path}");
            }
        }
        throw new FormatException(path + " ends without %E");
    }

    private static Dictionary<string, int> Index(XerRow[] rows, string key) =>
        rows.Select((r, i) => (r[key], i)).ToDictionary(p => p.Item1, p => p.i);

    private static FSharpValueOption<T> Some<T>(T value) => FSharpValueOption<T>.NewValueSome(value);

    private static int Int(string value) => int.Parse(value, CultureInfo.InvariantCulture);

    private static double Number(string value) =>
        value == "" ? 0 : double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);

    private static int Minutes(string hours) => (int)Math.Round(Number(hours) * 60);

    private static readonly string[] dateFormats = ["yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"];

    private static DateTime Required(string value) =>
        DateTime.ParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);

    private static FSharpValueOption<DateTime> Date(string value) =>
        value == "" ? FSharpValueOption<DateTime>.ValueNone : Some(Required(value));

    private static FSharpValueOption<DateTime> First(XerRow row, params string[] fields) =>
        fields.Select(f => Date(row[f])).FirstOrDefault(d => d.IsSome);

    private sealed class XerRow(Dictionary<string, int> fields, string[] values)
    {
        /// <summary>The value of a field; "" when the table has no such field or the row is short.</summary>
        public string this[string field] =>
            fields.TryGetValue(field, out var i) && i < values.Length ? values[i] : "";
    }

    private sealed class XerTables(Dictionary<string, List<XerRow>> tables)
    {
        public IEnumerable<XerRow> Rows(string table) => tables.TryGetValue(table, out var rows) ? rows : [];
    }

    private sealed class XerFailure(XerError error) : System.Exception(error.ToString())
    {
        public XerError Error => error;
    }
}

public sealed record XerProjects(IReadOnlyList<ProjectInfo> normalProjects);

public sealed record ParsedSchedule(Schedule Schedule, AdvancedFeatureStats AdvancedFeatureStats);

/// <summary>P6 features the reader does not model, which may make results differ from P6's.</summary>
public sealed record AdvancedFeatureStats(
    int NumResourceDependentActivities,
    bool UsesExternalRelationships,
    int NumExternalRelationships,
    int NumActivitiesWithExternalStartOrFinish,
    bool UsesNonstandardProgressedSchedulingMode,
    bool UsesNonstandardStartToStartLagMode,
    bool UsesNonstandardLagCalendarMode)
{
    public bool IsEmpty => this == new AdvancedFeatureStats(0, false, 0, 0, false, false, false);
}

public sealed class XerError
{
    private enum Kind { FileNotFound, BadCalendarData, ExternalRelationships, BadFile }

    private readonly Kind kind;
    private readonly string message;

    private XerError(Kind kind, string message) => (this.kind, this.message) = (kind, message);

    public bool IsFileNotFound => kind == Kind.FileNotFound;
    public bool IsBadCalendarData => kind == Kind.BadCalendarData;

    internal static XerError FileNotFound(string path) => new(Kind.FileNotFound, "file not found: " + path);
    internal static XerError BadCalendarData(string detail) => new(Kind.BadCalendarData, "bad calendar data: " + detail);
    internal static XerError ExternalRelationships(int count) =>
        new(Kind.ExternalRelationships, $"{count} relationships to other projects: external relationships are not supported yet");
    internal static XerError BadFile(string detail) => new(Kind.BadFile, "invalid XER file: " + detail);

    public override string ToString() => message;
}
