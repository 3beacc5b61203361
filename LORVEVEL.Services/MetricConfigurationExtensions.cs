/*
 * Loads, deletes and inserts MetricConfigurationSettings rows, each keyed by a metric guid and a
 * configuration name, and turns Dapper's dynamic rows back into MetricConfigurationSetting
 * objects. Each list method runs one statement per item, so an empty list touches nothing.
 * Inserting never clears earlier rows, so a full replace calls DeleteAllDbValues first.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using static LORVEVEL.Services.PersistenceService;

namespace LORVEVEL.Services;

public static class MetricConfigurationExtensions
{
    /// <summary>
    /// Only setting.Guid is used, both as the filter and as the guid of every returned item; the
    /// other fields come from the row.
    /// </summary>
    public static List<MetricConfigurationSetting> GetDbValues(SqliteConnection connection, MetricConfigurationSetting setting)
    {
        return connection.Query(@"SELECT ConfigurationName, Type, Message, Value FROM MetricConfigurationSettings WHERE MetricGuid = @Guid", setting).Select(v => new MetricConfigurationSetting(setting.Guid, v.ConfigurationName, v.Type, v.Message, v.Value)).ToList();
    }

    public static List<MetricConfigurationSetting> GetAllDbValues(SqliteConnection connection)
    {
        return connection.Query(@"SELECT MetricGuid, ConfigurationName, Type, Message, Value FROM MetricConfigurationSettings").Select(v => new MetricConfigurationSetting(v.MetricGuid, v.ConfigurationName, v.Type, v.Message, v.Value)).ToList();
    }
    
    public static void DeleteAllDbValues(SqliteConnection connection)
    {
        connection.Query(@"Delete from MetricConfigurationSettings");
    }
    
    /// <summary>
    /// A row is removed only when both its guid and its configuration name match an item.
    /// </summary>
    public static void DeleteByGuidAndConfigurationNameDbValues(SqliteConnection connection, List<MetricConfigurationSetting> settings)
    {
        foreach(var setting in settings) {
            connection.Query(@"Delete from MetricConfigurationSettings WHERE MetricGuid = @Guid and ConfigurationName = @ConfigurationName", setting);
        }
    }

    public static void AddDbValues(this List<MetricConfigurationSetting> settings, SqliteConnection connection)
    {
        foreach(var setting in settings) {
            connection.Query(@"INSERT INTO MetricConfigurationSettings (MetricGuid, ConfigurationName, Type, Message, Value) VALUES (@Guid, @ConfigurationName, @Type, @Message, @Value)", setting);
        }
    }
}
