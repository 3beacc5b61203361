// The XER reader (stubs/Primavera) read through Core's own wrappers, as DataProcurer joins them:
// ProjectInfoForLORVEVEL over each exported project, MetricInput and its code-to-id map over the
// parsed schedule. Data: tests/data/reader/*.xer, written by hand.
using System.Text;
using LORVEVEL.Core;
using Primavera;
using static Primavera.LanguageInterop;

namespace LORVEVEL.Tests;

public class XerReaderTests
{
    private static readonly XerParser.Options options =
        new(XerParser.CalculatedFieldsToParse.AllCalculatedFields, true, XerParser.CalendarMode.FullCalendarData);

    private static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", "reader", name);

    private static ProjectInfoForLORVEVEL[] Projects(string path)
    {
        Assert.True(IsOk(XerParser.ParseProjectInfos(Encoding.Latin1, path), out var info));
        return info.normalProjects.Select(p => new ProjectInfoForLORVEVEL(p)).ToArray();
    }

    private static MetricInput Schedule()
    {
        var result = XerParser.ParseSchedule(CancellationToken.None, Encoding.Latin1, options, Projects(DataFile("schedule.xer")).Single().ProjectInfo);
        Assert.True(IsOk(result, out var parsed));
        Assert.Equal(1, parsed.AdvancedFeatureStats.NumExternalRelationships);
        return new MetricInput(parsed.Schedule);
    }

    private static DateTime At(int day, int hour, int minute = 0) => new(2024, 1, day, hour, minute, 0);

    [Fact]
    public void ProjectInfo_ExportedProjectWithDataDateAndSettings()
    {
        // The baseline copy (export_flag N) is not a project of its own.
        var project = Assert.Single(Projects(DataFile("schedule.xer")));
        Assert.Equal((100, "DEMO", "Demo Project"), (project.XerId, project.ProjectId, project.ProjectInfo.ProjectName));
        Assert.Equal(At(15, 8), project.DataDate);
        Assert.Equal(At(2, 8), project.PlannedStart);
        Assert.Equal(1, project.ProjectInfo.DefaultCalendarXerId.Value);
        Assert.True(IsTotalFloatMinutesAtMost(project.ProjectInfo.CriticalPathType, out var minutes));
        Assert.Equal(480, minutes);
    }

    [Fact]
    public void Activities_TypesDatesDurationsAndFloatInMinutes()
    {
        var input = Schedule();
        var schedule = input.Schedule;
        Assert.Equal(
            [ActivityType.StartMilestone, ActivityType.TaskDependent, ActivityType.TaskDependent, ActivityType.ResourceDependent,
             ActivityType.LOE, ActivityType.FinishMilestone, ActivityType.WBS],
            schedule.Activities.Select(a => a.ActivityType));

        var build = schedule.Activities[input.MappedCodeToId["A1020"]];
        Assert.Equal((At(12, 13), 2670, 2400, 25d), (build.ActualStart.Value, build.OriginalDuration, build.RemainingDuration, build.PhysicalPercentComplete));

        // Start and Finish: the actual date first, then the remaining date; float is in minutes.
        var fields = schedule.ActivityCalculatedFields;
        Assert.DoesNotContain(fields, f => f.Start.IsNone || f.Finish.IsNone);
        Assert.Equal((At(12, 13), At(19, 17), 960, true), (fields[build.Id].Start.Value, fields[build.Id].Finish.Value, fields[build.Id].TotalFloat.Value, fields[build.Id].IsOnLongestPath.Value));
        var design = fields[input.MappedCodeToId["A1010"]];
        Assert.Equal((At(2, 8), At(12, 17), true), (design.Start.Value, design.Finish.Value, design.TotalFloat.IsNone));
        var test = fields[input.MappedCodeToId["A1030"]];
        Assert.Equal((At(23, 8), -480), (test.Start.Value, test.TotalFloat.Value));

        var wbs = schedule.WbsNodes[build.WbsId];
        Assert.Equal("ENG", wbs.ShortCode);
        Assert.Equal("DEMO", schedule.WbsNodes[wbs.ParentNodeId.Value].ShortCode);
        Assert.True(schedule.WbsNodes[wbs.ParentNodeId.Value].ParentNodeId.IsNone);
    }

    [Fact]
    public void Relationships_BothSidesWithLagInMinutes()
    {
        var input = Schedule();
        var schedule = input.Schedule;
        var id = input.MappedCodeToId;
        string Code(int i) => schedule.Activities[i].Code;

        Assert.Equal([("A1010", RelationshipType.SS, 480)], schedule.Predecessors[id["A1020"]].Select(r => (Code(r.PredActId), r.RelType, r.Lag)));
        // The relationship from another project's activity is left out.
        Assert.Equal([("A1020", RelationshipType.FS, -240)], schedule.Predecessors[id["A1030"]].Select(r => (Code(r.PredActId), r.RelType, r.Lag)));
        Assert.Equal([("A1010", RelationshipType.FS), ("A1040", RelationshipType.SS)], schedule.Successors[id["A1000"]].Select(r => (Code(r.SuccActId), r.RelType)));
        Assert.Empty(schedule.Predecessors[id["A1000"]]);
        Assert.Equal(5, schedule.Predecessors.Sum(p => p.Length));
    }

    [Fact]
    public void Constraints_PrimaryWithSecondaryAndAsLateAsPossible()
    {
        var input = Schedule();
        Activity Get(string code) => input.Schedule.Activities[input.MappedCodeToId[code]];

        var early = Assert.IsType<ActivityConstraint.EarlyDate>(Get("A1020").ActivityConstraint).Item;
        Assert.Equal(At(12, 8), Assert.IsType<EarlyDateConstraint.StartOnOrAfter>(early.Item1).Item);
        Assert.Equal(At(26, 17), Assert.IsType<LateDateConstraint.FinishOnOrBefore>(early.Item2.Value).Item);
        Assert.Equal(At(23, 8), Assert.IsType<ActivityConstraint.StartOn>(Get("A1030").ActivityConstraint).Item);
        Assert.True(Get("A1050").ActivityConstraint.IsMandatoryFinish);

        var supervision = Get("A1040");
        Assert.False(supervision.ActivityConstraint.IsStartOn || supervision.ActivityConstraint.IsEarlyDate || supervision.ActivityConstraint.IsLateDate);
        Assert.True(supervision.IsAsLateAsPossible);
        Assert.False(Get("A1010").IsAsLateAsPossible);
    }

    [Fact]
    public void Calendars_ShiftsAndExceptionsFromClndrData()
    {
        var input = Schedule();
        var schedule = input.Schedule;
        // The calendars the project uses; the unused one is not read.
        Assert.Equal([1, 2], schedule.Calendars.Select(c => c.XerId));

        var standard = schedule.Calendars.Single(c => c.XerId == schedule.ProjectInfo.DefaultCalendarXerId.Value);
        Assert.Equal(8, standard.ConversionFactors.HoursPerDay);
        Assert.Empty(standard.StandardShifts[(int)DayOfWeek.Sunday]);
        Assert.Equal([(480, 720), (780, 1020)], standard.StandardShifts[(int)DayOfWeek.Monday].Select(s => (s.StartMinute, s.FinishMinute)));
        Assert.Equal(
            [(At(22, 0), 0), (At(27, 0), 1)],
            standard.Exceptions.Select(e => (e.Date, e.Shifts.Length)));

        // A 00:00 finish is the end of the day.
        var twentyFour = schedule.Calendars[schedule.Activities[input.MappedCodeToId["A1030"]].CalendarId];
        Assert.Equal(2, twentyFour.XerId);
        Assert.Equal((0, 1440), (twentyFour.StandardShifts[3][0].StartMinute, twentyFour.StandardShifts[3][0].FinishMinute));
    }

    [Fact]
    public void MissingFileNoProjectAndBadCalendar_AreReported()
    {
        Assert.True(IsError(XerParser.ParseProjectInfos(Encoding.Latin1, DataFile("missing.xer")), out var missing));
        Assert.True(missing.IsFileNotFound);

        // A file moved away after its projects were listed.
        var moved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xer");
        File.Copy(DataFile("schedule.xer"), moved);
        var project = Projects(moved).Single();
        File.Delete(moved);
        Assert.True(IsError(XerParser.ParseSchedule(CancellationToken.None, Encoding.Latin1, options, project.ProjectInfo), out var gone));
        Assert.True(gone.IsFileNotFound);

        Assert.Empty(Projects(DataFile("noproject.xer")));

        var bad = Projects(DataFile("badcalendar.xer")).Single();
        Assert.True(IsError(XerParser.ParseSchedule(CancellationToken.None, Encoding.Latin1, options, bad.ProjectInfo), out var error));
        Assert.True(error.IsBadCalendarData);
    }
}
