/*
 * Stores a flat list of metric guids in MetricVisibilityHiddenSettings, one row per guid.
 * GetDbValues wraps each stored guid in a MetricVisibilitySetting. AddDbValues appends rows
 * without clearing, so replacing the stored set needs DeleteAllDbValues before it.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using static LORVEVEL.Services.PersistenceService;

namespace LORVEVEL.Services;

public static class MetricVisibilitySettingExtensions
{
    public static List<MetricVisibilitySetting> GetDbValues(SqliteConnection connection)
    {
        return connection.Query(@"SELECT MetricGuid FROM MetricVisibilityHiddenSettings").Select(v => new MetricVisibilitySetting(v.MetricGuid)).ToList() ?? new List<MetricVisibilitySetting>();
    }
    
    public static void DeleteAllDbValues(SqliteConnection connection)
    {
        connection.Query(@"Delete from MetricVisibilityHiddenSettings");
    }

    public static void AddDbValues(this List<MetricVisibilitySetting> settings, SqliteConnection connection)
    {
        foreach(var setting in settings) {
            // One insert per item, so an empty list adds nothing.
            connection.Query(@"INSERT INTO MetricVisibilityHiddenSettings (MetricGuid) VALUES (@Guid)", setting);
        }
    }
}
