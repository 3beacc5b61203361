/*
 * Reads, deletes and writes grading schemes and their thresholds in SQLite through Dapper. Schemes
 * are looked up and deleted by their Guid, while thresholds are tied to a scheme by its numeric
 * Id. Saving inserts the scheme row first and then one threshold row per entry, each pointing at
 * the new row id.
 */
namespace LORVEVEL.Services;

using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using static PersistenceService;
using static LORVEVEL.Core.GradingScheme;
using System.Collections.Immutable;

public static class GradingSchemeSettingExtensions
{
    public static GradingSchemeSetting GetDbValue(this GradingSchemeSetting setting, SqliteConnection connection)
    {
        var rows = connection.Query<(int Id, string Guid, int HighestGrade)>(
            "SELECT Id, Guid, HighestGrade FROM GradingSchemes WHERE Guid = @Guid",
            setting
        );
        var settings = rows.Select(v => new GradingSchemeSetting(v.Id, v.Guid, v.HighestGrade)).ToList();
        return settings.Count == 0 ? null : settings.FirstOrDefault();
    }

    public static List<ThresholdSetting> GetThresholdValues(this GradingSchemeSetting setting, SqliteConnection connection)
    {
        var rows = connection.Query<(int Id, int GradingSchemeId, double Value, bool Inclusive, int Grade)>(
            "SELECT Id, GradingSchemeId, Value, Inclusive, Grade FROM Thresholds WHERE GradingSchemeId = @Id",
            setting
        );
        return rows.Select(v => new ThresholdSetting(v.Id, v.GradingSchemeId, v.Value, v.Inclusive, v.Grade)).ToList();
    }

    /// <summary>
    /// Both deletes match on the Guid, thresholds through a subquery. When no scheme has that Guid,
    /// neither statement removes anything.
    /// </summary>
    public static void DeleteIfFound(this GradingSchemeSetting setting, SqliteConnection connection)
    {
        // query in order to delete thresholds (due to FK constraints)
        connection.Query(
            "DELETE from Thresholds WHERE GradingSchemeId = (SELECT Id from GradingSchemes WHERE Guid = @Guid)",
            setting
        );
        // query to delete the GradingScheme
        connection.Query(
            "DELETE from GradingSchemes WHERE Guid = @Guid",
            setting
        );        
    }
    public static void SaveGradingScheme(this GradingSchemeSetting setting, ImmutableArray<Threshold> thresholds, SqliteConnection connection)
    {
        // last_insert_rowid yields the Id of the scheme row just inserted on this connection, and
        // every threshold row below references it.
        var result = connection.Query<int>(
            "INSERT into GradingSchemes (Guid, HighestGrade) VALUES (@Guid, @HighestGrade); select last_insert_rowid()",
            setting
        );
        var schemeId = result.First();
        foreach (var threshold in thresholds)
        {
            // Each threshold's Value, Inclusive and Grade are paired with the new schemeId. An
            // empty array saves the scheme alone.
            var thresholdParams = new DynamicParameters(
                    new Dictionary<string, object> 
                    {
                    { "@GradingSchemeId", schemeId },
                    { "@Value", threshold.Value },
                    { "@Inclusive", threshold.Inclusive },
                    { "@Grade", threshold.Grade }
                }
                );
            connection.Query(
                "INSERT into Thresholds (GradingSchemeId, Value, Inclusive, Grade) VALUES (@GradingSchemeId, @Value, @Inclusive, @Grade)",
                thresholdParams
            );
        }
    }
}
