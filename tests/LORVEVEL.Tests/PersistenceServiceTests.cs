/*
 * Tests PersistenceService against a SQLite settings file in a temporary folder: general settings,
 * metric visibility, metric configuration rows, grading schemes and saved projects, plus
 * validation of a file with the wrong table shape. The collection definition makes the classes
 * that open a settings database run one at a time. SettingsDatabaseTest gives each test instance
 * its own folder and deletes it in Dispose. Each test builds the service on DbPath, so the first
 * construction creates the database and a later one opens and validates the same file.
 */
using System.Collections.Immutable;
using Dapper;
using LORVEVEL.Core;
using LORVEVEL.Metrics;
using LORVEVEL.Services;
using Microsoft.Data.Sqlite;
using static LORVEVEL.Services.PersistenceService;

namespace LORVEVEL.Tests;

/// <summary>
/// The services keep one DbUp engine in a static field, so the classes that open a settings
/// database run one after another.
/// </summary>
[CollectionDefinition("Services", DisableParallelization = true)]
public class ServicesCollection;

/// <summary>A temporary folder for the settings database and output, removed afterwards.</summary>
public abstract class SettingsDatabaseTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder and
    /// database.
    /// </summary>
    protected string Folder { get; } = Directory.CreateTempSubdirectory("lorvevel-services-").FullName;

    protected string DbPath => Path.Combine(Folder, "AP6Settings.sqlite");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open; clearing the pools first lets the
        // folder delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

[Collection("Services")]
public class PersistenceServiceTests : SettingsDatabaseTest
{
    /// <summary>
    /// One day number sets the snapshot's date, path, names and XerId, so the read-back tuples can
    /// be predicted from the day.
    /// </summary>
    private static Snapshot snapshot(int day, bool rebaselined = false) =>
        new(new DateTime(2024, 1, day), "/data/p" + day + ".xer", "Snapshot " + day, "P" + day, day, null!, rebaselined);

    [Fact]
    public void CreatesItsDatabaseAndRoundTripsSettings()
    {
        var service = new PersistenceService(DbPath);
        Assert.True(service.Validated);
        Assert.True(File.Exists(DbPath));

        // An unsaved key reads back as null, and the second save overwrites the first value
        // instead of adding a row.
        Assert.Null(service.ReadSetting(new AP6Setting("DateFormat")));
        Assert.True(service.SaveSetting(new AP6Setting("DateFormat", "d")));
        Assert.True(service.SaveSetting(new AP6Setting("DateFormat", "yyyy-MM-dd")));
        Assert.Equal("yyyy-MM-dd", service.ReadSetting(new AP6Setting("DateFormat")));

        var hidden = ImmutableArray.Create(MetricIds.Logic, MetricIds.Leads);
        Assert.True(service.SaveMetricVisibilitySetting(hidden));
        Assert.Equal(hidden.AsEnumerable(), service.ReadMetricVisibilitySetting());
        // Saving an empty list clears the hidden metrics rather than leaving the previous ones.
        service.SaveMetricVisibilitySetting(ImmutableArray<Guid>.Empty);
        Assert.Empty(service.ReadMetricVisibilitySetting());

        // Creation writes every configuration row, the HighDuration setting among them; opening
        // the file again validates it and adds none. Saving a setting replaces only its own row.
        Assert.Equal(6, service.ReadAllConfigurationSettings()!.Count);
        // Configuration rows are keyed by the metric id as a string.
        var guid = MetricIds.HighDurationBelrovel.ToString();
        Assert.Equal("44", Assert.Single(service.ReadMetricConfigurationSettings(new MetricConfigurationSetting(guid))!).Value);
        var reopened = new PersistenceService(DbPath);
        Assert.True(reopened.Validated);
        Assert.Equal(6, reopened.ReadAllConfigurationSettings()!.Count);
        // The count before and after this save stays at 6, which shows the save replaced the
        // existing HighDuration row.
        Assert.True(reopened.SaveMetricConfigurationSetting([new MetricConfigurationSetting(guid, "HighDuration", "Numeric", "High Duration threshold (in days)", "20")]));
        var saved = Assert.Single(reopened.ReadMetricConfigurationSettings(new MetricConfigurationSetting(guid))!);
        Assert.Equal(("HighDuration", "Numeric", "20"), (saved.ConfigurationName, saved.Type, saved.Value));
        Assert.Equal(6, reopened.ReadAllConfigurationSettings()!.Count);
        Assert.Equal("yyyy-MM-dd", reopened.ReadSetting(new AP6Setting("DateFormat")));
    }

    [Fact]
    public void SavesReadsAndDeletesAGradingScheme()
    {
        var service = new PersistenceService(DbPath);
        var scheme = GradingScheme.ThreeGradeDecreasing(0.1, true, 0.2, false);

        Assert.Null(service.ReadSavedGradingScheme(MetricIds.Logic));
        service.SaveModifiedGradingScheme(MetricIds.Logic, scheme);
        // Saving the same scheme twice still reads back as a single scheme with Fail as its
        // highest grade.
        service.SaveModifiedGradingScheme(MetricIds.Logic, scheme);
        var read = service.ReadSavedGradingScheme(MetricIds.Logic)!;
        Assert.Equal(Grade.Fail, read.HighestGrade);
        Assert.Equal([(0.1, true, Grade.Pass), (0.2, false, Grade.Borderline)], read.Thresholds.Select(t => (t.Value, t.Inclusive, t.Grade)));

        service.DeleteModifiedGradingScheme(MetricIds.Logic);
        Assert.Null(service.ReadSavedGradingScheme(MetricIds.Logic));
    }

    [Fact]
    public void SavesUpdatesAndDeletesProjects()
    {
        var service = new PersistenceService(DbPath);
        var categories = ImmutableList.Create(Categories.DCMA, Categories.Belrovel);
        // A new project is passed with id 0, and the selected data date reads back as the later
        // snapshot's date, 2024-01-02.
        service.SaveNewProject(new Project("Tower", categories, [snapshot(1), snapshot(2)], 0));

        var read = Assert.Single(service.ReadSavedProjects());
        Assert.Equal(("Tower", new DateTime(2024, 1, 2)), (read.Name, read.SelectedDataDate));
        Assert.Equal(categories, read.SelectedCategories);
        Assert.Equal([(1, "/data/p1.xer", "P1", "Snapshot 1", false), (2, "/data/p2.xer", "P2", "Snapshot 2", false)],
            read.Snapshots.Select(s => (s.XerId, s.Path, s.XerProjectId, s.LongName, s.Rebaselined)));
        Assert.Equal(new DateTime(2024, 1, 1), read.Snapshots[0].DataDate);

        // An update rewrites the snapshot list and keeps the project's id; no category ticked reads back as none.
        var updated = new Project("Tower", [], [snapshot(2, true), snapshot(3)], read.Id);
        // SaveProjects takes each project paired with its selected data date, so the date can
        // change on an update without touching the snapshots.
        service.SaveProjects([(updated, new DateTime(2024, 1, 3))]);
        Assert.Empty(Assert.Single(service.ReadSavedProjects()).SelectedCategories);
        var byName = service.ReadProjectByName("Tower")!;
        Assert.Equal((read.Id, 0, new DateTime(2024, 1, 3)), (byName.Id, byName.SelectedCategories.Count, byName.SelectedDataDate));
        Assert.Equal([(2, true), (3, false)], byName.Snapshots.Select(s => (s.XerId, s.Rebaselined)));

        service.DeleteProject(updated);
        Assert.Empty(service.ReadSavedProjects());

        service.SaveNewProject(new Project("Bridge", categories, [snapshot(4)], 0));
        // DeleteProjectIfFound reports whether a project by that name existed, so the second call
        // on the same name returns false.
        Assert.True(service.DeleteProjectIfFound("Bridge"));
        Assert.False(service.DeleteProjectIfFound("Bridge"));
        Assert.Empty(service.ReadSavedProjects());
    }

    [Fact]
    public void ADatabaseWhoseProjectsTableLacksAColumnFailsValidation()
    {
        // The table is created, and the connection disposed, before the service opens the file, so
        // the service finds an existing database whose Projects table lacks a column.
        using (var connection = new SqliteConnection("Data Source=" + DbPath))
            connection.Execute("create table Projects (ID integer primary key, Name varchar(100), SelectedCategories varchar(100))");

        Assert.False(new PersistenceService(DbPath).Validated);
    }
}
