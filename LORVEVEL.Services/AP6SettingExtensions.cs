/*
 * Reads and writes name/value rows of the Settings table for one AP6Setting, with Dapper filling
 * @PropertyName and @PropertyValue from its properties. An update of an absent name changes no
 * row, so ExistsInDb decides between the insert and the update.
 */
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using static LORVEVEL.Services.PersistenceService;

namespace LORVEVEL.Services;

public static class AP6SettingExtensions
{
    public static void SaveAsNewAP6Setting(this AP6Setting setting, SqliteConnection connection)
    {
        connection.Query(@"INSERT INTO Settings (PropertyName, PropertyValue) VALUES (@PropertyName, @PropertyValue)", setting);
    }
    
    public static void SaveAP6Setting(this AP6Setting setting, SqliteConnection connection)
    {
        connection.Query(@"UPDATE Settings SET PropertyValue = @PropertyValue WHERE PropertyName = @PropertyName", setting);
    }

    public static bool ExistsInDb(this AP6Setting setting, SqliteConnection connection)
    {
        // COUNT(1) returns one row even when nothing matches.
        return (int)connection.Query(@"SELECT COUNT(1) as 'Count' FROM Settings WHERE PropertyName = @PropertyName", setting).FirstOrDefault().Count > 0;
    }

    public static string GetDbValue(this AP6Setting setting, SqliteConnection connection)
    {
        // Gives null when no row has this name.
        return connection.Query<string>(@"SELECT PropertyValue FROM Settings WHERE PropertyName = @PropertyName", setting).FirstOrDefault();
    }
}
