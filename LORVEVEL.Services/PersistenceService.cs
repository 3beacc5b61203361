/*
 * Keeps application settings, grading schemes, metric visibility and configuration settings, and
 * saved projects with their snapshots in one SQLite file. DbUp builds or upgrades the schema, and
 * Dapper runs the queries. Construction takes one of two paths: a missing file is built from the
 * full script set, while an existing file goes through a column check. That check may drop and
 * rebuild the settings tables before the journaled scripts run, and its result is exposed as
 * Validated. Each public read or save method opens its own connection on the chosen file and hands
 * row work to helper methods on the nested setting classes and project types.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using LORVEVEL.Core;
using LORVEVEL.Metrics;
using Dapper;
using DbUp;
using DbUp.Engine;
using Microsoft.Data.Sqlite;

namespace LORVEVEL.Services;

public class PersistenceService
{
    /// <summary>
    /// True when the file was created fresh or passed ValidateDatabase. False means the existing
    /// file could not be brought to the expected schema, for example when the Projects or Snapshots
    /// table lacks a required column.
    /// </summary>
    public bool Validated => validated;

    /// <summary>
    /// Path of the SQLite file used by every connection and DbUp engine this instance creates; it
    /// is fixed at construction.
    /// </summary>
    private readonly string dbFile;

    /// <summary>
    /// Uses the per-user default path from SqLiteBaseRepository.DbFile, which also creates its
    /// folder when needed.
    /// </summary>
    public PersistenceService() : this(SqLiteBaseRepository.DbFile)
    {
    }

    /// <summary>
    /// Works on the given database file (Headless passes a working copy); everything this service
    /// creates or reads goes to that file.
    /// </summary>
    public PersistenceService(string dbFile)
    {
        this.dbFile = dbFile;
        // The existence check picks the path: a new file needs every script, while an existing
        // file keeps its user data and only gets what is missing. CreateDatabase throws on
        // failure, so reaching the next line means creation succeeded.
        if (!File.Exists(dbFile))
        {
            CreateDatabase();
            validated = true;
        }
        else
        {
            validated = ValidateDatabase();
        }
    }

    /// <summary>
    /// This runs the scripts in order, tables first, because both populate scripts insert into
    /// MetricConfigurationSettings.
    /// </summary>
    private void CreateDatabase()
    {
        // Both script arrays go to one engine, so the journal records all three script names.
        // ValidateDatabase later sees them as already run, and its part-two check finds nothing to
        // do.
        var upgradeEngineBuilder =
            DeployChanges.To
                .SqliteDatabase(SqLiteBaseRepository.SqliteConnectionString(dbFile))
                .WithScripts(migrations)
                .WithScripts(newConfigurations)
                .LogToConsole();
        DbUpEngine = upgradeEngineBuilder.Build();
        // PerformUpgrade runs each script whose name is not yet in DbUp's journal table and
        // records it; on a brand-new file that is all three.
        var result = DbUpEngine.PerformUpgrade();
        // Failure is raised as an exception carrying DbUp's error text, which makes the
        // constructor or RecreateDatabase throw.
        if (!result.Successful)
        {
            throw new Exception(@"Database error - " + result.Error.ToString());
        }
    }
    /// <summary>
    /// Returns true when the existing file ends up with the expected tables and seed rows. Only the
    /// create script and the first populate script decide whether the repair pass runs. The
    /// part-two script is checked separately afterwards, so a file whose first two scripts are
    /// already journaled goes straight to it.
    /// </summary>
    private bool ValidateDatabase()
    {
        var upgradeEngineBuilder =
            DeployChanges.To
                .SqliteDatabase(SqLiteBaseRepository.SqliteConnectionString(dbFile))
                .WithScripts(migrations)
                .LogToConsole();
        DbUpEngine = upgradeEngineBuilder.Build();
        // IsUpgradeRequired compares script names against the journal, not against the actual
        // tables. It is true for a file that has never had these two scripts recorded, whatever
        // tables it holds.
        var hasChanges = DbUpEngine.IsUpgradeRequired();
        if (hasChanges)
        {
            try
            {
                // Dapper opens this closed connection for each query or command and closes it
                // again afterwards, so no explicit Open is needed.
                using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
                //make sure the tables are created but do not modify what is there
                var settingsTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('Settings')");
                var settingsColumns = settingsTableColumnNames as string[] ?? settingsTableColumnNames.ToArray();
                // A Settings table missing any of its three columns is dropped so the create
                // script can rebuild it. Its stored settings are lost, but validation carries on.
                if (settingsColumns.Count() == 0 ||            //table does not exist or has no columns
                    settingsColumns.Contains("ID") == false || //one of these 3 is missing
                    settingsColumns.Contains("PROPERTYNAME") == false ||
                    settingsColumns.Contains("PROPERTYVALUE") == false)
                {
                    if (tableExists(connection, "Settings"))
                    {
                        connection.Execute("DROP TABLE Settings");
                    }
                }

                var projectsTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('Projects')");
                var projectsColumns = projectsTableColumnNames as string[] ?? projectsTableColumnNames.ToArray();
                // Projects and Snapshots hold user data, so a mismatch is not repaired: validation
                // fails and the file is left as it is. An absent table counts as a mismatch too,
                // since its column list is empty.
                if (projectsColumns.Count() == 0 ||          //table does not exist or has no columns
                    projectsColumns.Contains("ID") == false || //one of these 4 is missing
                    projectsColumns.Contains("NAME") == false ||
                    projectsColumns.Contains("SELECTEDCATEGORIES") == false ||
                    projectsColumns.Contains("SELECTEDDATADATE") == false)
                {
                    //in this case, do not update the table, just let the user project data get deleted
                    return false;
                }

                var snapshotsTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('Snapshots')");
                var snapshotsColumns = snapshotsTableColumnNames as string[] ?? snapshotsTableColumnNames.ToArray();
                // Same rule as Projects: all eight Snapshots columns must be present, or the file
                // is reported invalid without changes.
                if (snapshotsColumns.Count() == 0 ||            //table does not exist or has no columns
                    snapshotsColumns.Contains("ID") == false || //one of these 8 is missing
                    snapshotsColumns.Contains("PROJECTID") == false ||
                    snapshotsColumns.Contains("DATADATE") == false ||
                    snapshotsColumns.Contains("LONGNAME") == false ||
                    snapshotsColumns.Contains("PATH") == false ||
                    snapshotsColumns.Contains("REBASELINED") == false ||
                    snapshotsColumns.Contains("XERID") == false ||
                    snapshotsColumns.Contains("XERPROJECTID") == false)
                {
                    //in this case, do not update the table, just let the user project data get deleted
                    return false;
                }

                // GradingSchemes, Thresholds and MetricVisibilityHiddenSettings follow the
                // Settings rule: when a column is missing, the table is dropped and later
                // recreated empty.
                var gradingSchemeTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('GradingSchemes')");
                var gradingSchemeColumns = gradingSchemeTableColumnNames as string[] ?? gradingSchemeTableColumnNames.ToArray();
                if (gradingSchemeColumns.Count() == 0 ||            //table does not exist or has no columns
                    gradingSchemeColumns.Contains("ID") == false || //one of these 3 is missing
                    gradingSchemeColumns.Contains("GUID") == false ||
                    gradingSchemeColumns.Contains("HIGHESTGRADE") == false)
                {
                    if (tableExists(connection, "GradingSchemes"))
                    {
                        connection.Execute("DROP TABLE GradingSchemes");
                    }
                }

                var thresholdsTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('Thresholds')");
                var thresholdsColumns = thresholdsTableColumnNames as string[] ?? thresholdsTableColumnNames.ToArray();
                if (thresholdsColumns.Count() == 0 ||             //table does not exist or has no columns
                    thresholdsColumns.Contains("ID") == false ||  //one of these 5 is missing
                    thresholdsColumns.Contains("GRADINGSCHEMEID") == false ||
                    thresholdsColumns.Contains("VALUE") == false ||
                    thresholdsColumns.Contains("INCLUSIVE") == false ||
                    thresholdsColumns.Contains("GRADE") == false)
                {
                    if (tableExists(connection, "Thresholds"))
                    {
                        connection.Execute("DROP TABLE Thresholds");
                    }
                }

                var metricsHiddenTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('MetricVisibilityHiddenSettings')");
                var metricsHiddenColumns = metricsHiddenTableColumnNames as string[] ?? metricsHiddenTableColumnNames.ToArray();
                if (metricsHiddenColumns.Count() == 0 ||             //table does not exist or has no columns
                    metricsHiddenColumns.Contains("ID") == false ||  //one of these 2 is missing
                    metricsHiddenColumns.Contains("METRICGUID") == false)
                {
                    if (tableExists(connection, "MetricVisibilityHiddenSettings"))
                    {
                        connection.Execute("DROP TABLE MetricVisibilityHiddenSettings");
                    }
                }

                // A lone semicolon is a statement that does nothing. When no seeding is needed,
                // the populate script still runs and is journaled under its name without inserting
                // rows.
                var populateConfigurationScript = ";";
                var metricConfigurationTableColumnNames =
                    connection.Query<string>("SELECT UPPER(NAME) FROM pragma_table_info('MetricConfigurationSettings')");
                var metricConfigurationColumns = metricConfigurationTableColumnNames as string[] ?? metricConfigurationTableColumnNames.ToArray();

                // When the configuration table is rebuilt its rows are gone, so the four-row seed
                // script is chosen to refill it.
                if (metricConfigurationColumns.Count() == 0 ||                  //table does not exist or has no columns
                    metricConfigurationColumns.Contains("ID") == false ||       //one of these 6 is missing
                    metricConfigurationColumns.Contains("CONFIGURATIONNAME") == false ||
                    metricConfigurationColumns.Contains("METRICGUID") == false ||
                    metricConfigurationColumns.Contains("TYPE") == false ||
                    metricConfigurationColumns.Contains("MESSAGE") == false ||
                    metricConfigurationColumns.Contains("VALUE") == false)
                {
                    if (tableExists(connection, "MetricConfigurationSettings"))
                    {
                        connection.Execute("DROP TABLE MetricConfigurationSettings");
                    }

                    populateConfigurationScript = addConfigRowsScript;
                }
                else
                {
                    var configuredMetricGuidRows =
                        connection.Query<string>("SELECT METRICGUID FROM MetricConfigurationSettings");
                    var configuredMetricGuids = configuredMetricGuidRows as string[] ?? configuredMetricGuidRows.ToArray();
                    // Fewer than four stored rows counts as an incomplete first seed set, and the
                    // whole four-row script then runs again alongside whatever rows remain. A
                    // table holding the four seeds plus the two part-two rows has six and is left
                    // alone.
                    if (configuredMetricGuids.Count() < 4)
                    {
                        populateConfigurationScript = addConfigRowsScript;
                    }
                }

                // These script names match the ones in migrations, so after this run the journal
                // records them and the next startup's IsUpgradeRequired returns false.
                var migrationsCommands = new[]
                {
                    new SqlScript("create_lorvevel_tables.sql", createTablesScript),
                    new SqlScript("populate_metric_configurations.sql", populateConfigurationScript)
                };
                // This engine uses the locally built pair, not migrations, so the populate script
                // that runs is whichever one was chosen above.
                var updateEngineBuilder = DeployChanges.To
                        .SqliteDatabase(SqLiteBaseRepository.SqliteConnectionString(dbFile))
                        .WithScripts(migrationsCommands)
                        .LogToConsole();
                DbUpEngine = updateEngineBuilder.Build();
                var result = DbUpEngine.PerformUpgrade();
                // A failed run reports invalid rather than throwing, and the catch below turns any
                // exception from the checks above into false as well.
                if (!result.Successful)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        //do a second verification - in case newly released features require new
        //configuration settings that do not auto-populate from DbUp set of upgrade scripts
        var newConfigurationVerificationScript = new[]
        {
            new SqlScript("populate_metric_configurations_part2.sql", addConfigRowsScriptPart2)
        };
        // This runs even when the first pass was skipped. A file whose first two scripts are
        // journaled but whose part-two script is not still receives the HighDuration and HighFloat
        // rows, once; the journal stops a second run.
        var newConfigurationUpgradeEngineBuilder =
            DeployChanges.To
                .SqliteDatabase(SqLiteBaseRepository.SqliteConnectionString(dbFile))
                .WithScripts(newConfigurationVerificationScript)
                .WithTransactionPerScript()
                .LogToConsole();
        DbUpEngine = newConfigurationUpgradeEngineBuilder.Build();
        // True only when the part-two script name is absent from the journal; otherwise the file
        // is reported valid without running anything.
        var needsUpgrade = DbUpEngine.IsUpgradeRequired();
        if (needsUpgrade)
        {
            var result = DbUpEngine.PerformUpgrade();
            return result.Successful;
        }
        return true;
    }

    /// <summary>
    /// Deletes the file and builds it again from every script, so all stored settings and projects
    /// are lost. The journal goes with the file, which is why every script runs again.
    /// </summary>
    public void RecreateDatabase()
    {
        //extension of CreateDatabase
        if (File.Exists(dbFile))
        {
            try
            {
                // A locked or inaccessible file fails here, and that exception is replaced by one
                // naming the path.
                File.Delete(dbFile);
            }
            catch (Exception)
            {
                throw new Exception($"Unable to delete old LORVEVEL settings: {dbFile}");
            }
        }

        CreateDatabase();
    }
    /// <summary>
    /// Supplies the default file path and the connections and connection strings that every query
    /// in this class uses.
    /// </summary>
    public class SqLiteBaseRepository
    {
        /// <summary>
        /// Recomputed on each read: the per-user application data folder plus a fixed subfolder,
        /// which is created on first use. A folder that cannot be created raises an exception
        /// naming the path.
        /// </summary>
        public static string DbFile
        {
            get
            {
                var baseDirectory =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Belrovel Software");
                if (!Directory.Exists(baseDirectory))
                {
                    try
                    {
                        Directory.CreateDirectory(baseDirectory);
                    }
                    catch (Exception)
                    {
                        throw new Exception($"Unable to create Belrovel Software directory: {baseDirectory}");
                    }
                }

                return baseDirectory + @"\AP6Settings.sqlite";
            }
        }

        /// <summary>
        /// A null dbFile falls back to DbFile, so leaving out the argument yields the default path;
        /// the connection is returned unopened. The string helper below follows the same rule.
        /// </summary>
        public static SqliteConnection SimpleDbConnection(string? dbFile = null) => new($"Data Source={dbFile ?? DbFile}");
        public static string SqliteConnectionString(string? dbFile = null) => $"Data Source={dbFile ?? DbFile}";
    }
    /// <summary>
    /// Builds one INSERT per out-of-sequence metric, four in all, giving each an IncludeComplete
    /// Boolean setting with the value True. The statements are joined with their trailing
    /// semicolons into one script. The count of four is what ValidateDatabase compares stored rows
    /// against.
    /// </summary>
    private static string PopulateMetricConfigurationTableSql()
    {
        var metricGuids = new[]
        {
            MetricIds.FFOutOfSequence,
            MetricIds.FSOutOfSequence,
            MetricIds.SFOutOfSequence,
            MetricIds.SSOutOfSequence,
        };
        var retString = "";
        foreach (var metricGuid in metricGuids)
        {
            var guid = metricGuid.ToString();
            var metricConfigurationSettings = new MetricConfigurationSetting(guid, "IncludeComplete", "Boolean",
                "Include completed activities", "True");
            // ID is left out so AUTOINCREMENT assigns it. Each value is placed between single
            // quotes, making it a SQL string literal.
            retString +=
                $"INSERT INTO MetricConfigurationSettings (MetricGuid, ConfigurationName, Type, Message, Value) VALUES ('{metricConfigurationSettings.Guid}', '{metricConfigurationSettings.ConfigurationName}', '{metricConfigurationSettings.Type}', '{metricConfigurationSettings.Message}', '{metricConfigurationSettings.Value}');";
        }

        return retString;
    }
    /// <summary>
    /// Builds the two later seed rows, HighDuration and HighFloat, both Numeric with the text value
    /// 44. They run as their own journaled script, so existing files can receive them without the
    /// first seeds running again.
    /// </summary>
    private static string PopulateMetricConfigurationTableSqlPart2()
    {
        var retString = "";
        var highDurationGuid = MetricIds.HighDurationBelrovel;
        var highDurationConfigurationSetting = new MetricConfigurationSetting(highDurationGuid.ToString(), "HighDuration", "Numeric",
            "High Duration threshold (in days)", "44");
        retString +=
            $"INSERT INTO MetricConfigurationSettings (MetricGuid, ConfigurationName, Type, Message, Value) VALUES ('{highDurationConfigurationSetting.Guid}', '{highDurationConfigurationSetting.ConfigurationName}', '{highDurationConfigurationSetting.Type}', '{highDurationConfigurationSetting.Message}', '{highDurationConfigurationSetting.Value}');";
        var highFloatGuid = MetricIds.HighFloatBelrovel;
        var highFloatConfigurationSetting = new MetricConfigurationSetting(highFloatGuid.ToString(), "HighFloat", "Numeric",
            "High Float threshold (in days)", "44");
        retString +=
            $"INSERT INTO MetricConfigurationSettings (MetricGuid, ConfigurationName, Type, Message, Value) VALUES ('{highFloatConfigurationSetting.Guid}', '{highFloatConfigurationSetting.ConfigurationName}', '{highFloatConfigurationSetting.Type}', '{highFloatConfigurationSetting.Message}', '{highFloatConfigurationSetting.Value}');";
        return retString;
    }

    /// <summary>
    /// Matches through LIKE, which SQLite compares case-insensitively for ASCII, so a table created
    /// with different letter case is still found. The name is bound as a parameter rather than
    /// placed in the SQL text.
    /// </summary>
    private static bool tableExists(SqliteConnection connection, string tableName)
    {
        return connection.Query<object>("SELECT * FROM sqlite_master where type='table' AND name like @tableName", new { tableName }).Any();
    }

    /// <summary>
    /// Shared by all instances. Each method assigns a freshly built engine right before using it,
    /// so the field only holds whichever engine was built last.
    /// </summary>
    private static UpgradeEngine? DbUpEngine = null;

    /// <summary>
    /// Every statement uses if not exists, so on a partly repaired file only the tables that
    /// ValidateDatabase dropped, or that were absent, are created and the rest stay untouched.
    /// These column lists are the ones the validation checks look for in upper case.
    /// </summary>
    private static string createTablesScript = @"create table if not exists Settings
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     PropertyName varchar(100) not null,
                                     PropertyValue varchar(100) not null
                                  );
                                create table if not exists Projects
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     Name varchar(100) not null,
                                     SelectedCategories varchar(100),
                                     SelectedDataDate varchar(50)
                                  );
                                create table if not exists Snapshots
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     ProjectId integer not null,
                                     DataDate varchar(50) not null,
                                     XerId integer not null,
                                     XERProjectId varchar(150),
                                     LongName varchar(150),
                                     Path varchar(100) not null,
                                     Rebaselined integer
                                  );
                                create table if not exists GradingSchemes
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     Guid varchar(36) not null,
                                     HighestGrade integer not null
                                  );
                                create table if not exists Thresholds
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     GradingSchemeId integer not null,
                                     Value real not null,
                                     Inclusive integer not null,
                                     Grade integer not null
                                  );
                                create table if not exists MetricVisibilityHiddenSettings
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     MetricGuid varchar(40) not null
                                  );
                                create table if not exists MetricConfigurationSettings
                                  (
                                     ID integer primary key AUTOINCREMENT,
                                     ConfigurationName varchar(40) not null,
                                     MetricGuid varchar(40) not null,
                                     Type varchar(7) not null,
                                     Message varchar(50),
                                     Value varchar(50)
                                  )";
    /// <summary>
    /// Static initializers run in textual order. createTablesScript and these two must be assigned
    /// before migrations and newConfigurations read them, or those arrays would hold null script
    /// text.
    /// </summary>
    private static string addConfigRowsScript = PopulateMetricConfigurationTableSql();
    private static string addConfigRowsScriptPart2 = PopulateMetricConfigurationTableSqlPart2();
    /// <summary>
    /// The first two journaled scripts. ValidateDatabase rebuilds an equivalent pair with the same
    /// names, but its populate script may be empty.
    /// </summary>
    private static SqlScript[] migrations =
    {
        new("create_lorvevel_tables.sql", createTablesScript),
        new("populate_metric_configurations.sql", addConfigRowsScript)
    };
    /// <summary>
    /// This array holds the same script as the one built locally in ValidateDatabase; CreateDatabase
    /// runs it on a new database.
    /// </summary>
    private static SqlScript[] newConfigurations =
    {
        new("populate_metric_configurations_part2.sql", addConfigRowsScriptPart2)
    };
    /// <summary>
    /// Set once in the constructor and read through Validated.
    /// </summary>
    private bool validated;

    /// <summary>
    /// A name/value pair in the Settings table; the one-argument constructor leaves PropertyValue
    /// null.
    /// </summary>
    public class AP6Setting
    {
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }

        public AP6Setting(string propertyName, string propertyValue)
        {
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }

        public AP6Setting(string propertyName)
        {
            PropertyName = propertyName;
        }
    }

    /// <summary>
    /// Holds one hidden metric's identifier as text; ReadMetricVisibilitySetting parses it back
    /// into a Guid.
    /// </summary>
    public class MetricVisibilitySetting
    {
        public string Guid { get; set; }

        public MetricVisibilitySetting(string guid)
        {
            Guid = guid;
        }
    }

    /// <summary>
    /// One row of MetricConfigurationSettings. The three Is properties compare Type exactly and
    /// case-sensitively, so only the spellings Boolean, String and Numeric are recognised; the seed
    /// scripts use Boolean and Numeric.
    /// </summary>
    public class MetricConfigurationSetting
    {
        public string Guid { get; set; }
        public string ConfigurationName { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string Value { get; set; }

        public bool IsTrueFalse
        {
            get { return Type == "Boolean"; }
        }

        public bool IsString
        {
            get { return Type == "String"; }
        }

        public bool IsNumber
        {
            get { return Type == "Numeric"; }
        }

        public MetricConfigurationSetting(string guid, string configurationName, string theType, string theMessage,
            string theValue)
        {
            Guid = guid;
            ConfigurationName = configurationName;
            Type = theType;
            Message = theMessage;
            Value = theValue;
        }

        /// <summary>
        /// Leaves every property except Guid null.
        /// </summary>
        public MetricConfigurationSetting(string guid)
        {
            Guid = guid;
        }
    }
    /// <summary>
    /// Id is the table row key and Guid the scheme identifier; the guid-only constructor leaves Id
    /// and HighestGrade at zero.
    /// </summary>
    public class GradingSchemeSetting
    {
        public string Guid { get; set; }
        public int Id { get; set; }
        public int HighestGrade { get; set; }

        public GradingSchemeSetting(string guid)
        {
            Guid = guid;
        }

        public GradingSchemeSetting(int id, string guid, int highestGrade)
        {
            HighestGrade = highestGrade;
            Guid = guid;
            Id = id;
        }
    }

    /// <summary>
    /// One grade boundary of a scheme, linked to it by GradingSchemeId; Inclusive is stored in an
    /// integer column.
    /// </summary>
    public class ThresholdSetting
    {
        public int Id { get; set; }
        public int GradingSchemeId { get; set; }
        public double Value { get; set; }
        public bool Inclusive { get; set; }
        public int Grade { get; set; }

        public ThresholdSetting(int id, int gradingSchemeId, double value, bool inclusive, int grade)
        {
            Id = id;
            GradingSchemeId = gradingSchemeId;
            Value = value;
            Inclusive = inclusive;
            Grade = grade;
        }
    }

    /// <summary>
    /// DeleteIfFound runs before the save, so a scheme already stored under this guid is replaced
    /// rather than duplicated. Id 0 is a placeholder. The method always returns true, and database
    /// errors escape as exceptions.
    /// </summary>
    public bool SaveModifiedGradingScheme(Guid guid, GradingScheme gradingScheme)
    {
        using (var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile))
        {
            // HighestGrade is an enum stored as its integer value; getGradingSchemeFromDatabase
            // casts it back.
            var gradingSchemeSetting = new GradingSchemeSetting(0, guid.ToString(), (int)gradingScheme.HighestGrade);
            gradingSchemeSetting.DeleteIfFound(connection);
            gradingSchemeSetting.SaveGradingScheme(gradingScheme.Thresholds, connection);
        }

        return true;
    }
    
    /// <summary>
    /// Always returns true, whether or not a stored scheme matched.
    /// </summary>
    public bool DeleteModifiedGradingScheme(Guid guid)
    {
        using (var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile))
        {
            var gradingSchemeSetting = new GradingSchemeSetting(guid.ToString());
            gradingSchemeSetting.DeleteIfFound(connection);
        }

        return true;
    }


    /// <summary>
    /// Returns null when no row matches the guid, and also when getGradingSchemeFromDatabase finds
    /// no thresholds or fails.
    /// </summary>
    public GradingScheme? ReadSavedGradingScheme(Guid guid)
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        var gradingSchemeSetting = new GradingSchemeSetting(guid.ToString()).GetDbValue(connection);
        if (gradingSchemeSetting == null)
        {
            return null;
        }

        return getGradingSchemeFromDatabase(gradingSchemeSetting, connection);
    }

    /// <summary>
    /// Rebuilds the scheme from its threshold rows in the order the helper returns them, casting
    /// stored integers back to Grade. Any exception, and any empty or null threshold list, yields
    /// null, so a missing scheme and an unreadable one look the same to callers.
    /// </summary>
    private GradingScheme? getGradingSchemeFromDatabase(GradingSchemeSetting setting, SqliteConnection conn)
    {
        try
        {
            var thresholdSettingsList = setting.GetThresholdValues(conn);
            if (thresholdSettingsList == null || thresholdSettingsList.Count == 0)
            {
                return null;
            }

            var thresholds = new List<GradingScheme.Threshold>();
            foreach (var threshold in thresholdSettingsList)
            {
                thresholds.Add(new GradingScheme.Threshold(threshold.Value, threshold.Inclusive,
                    (Grade)threshold.Grade));
            }

            return new GradingScheme(thresholds.ToImmutableArray(), (Grade)setting.HighestGrade);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns what GetDbValue finds for the setting; unlike SaveSetting, exceptions are not caught
    /// here.
    /// </summary>
    public string? ReadSetting(AP6Setting setting)
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        return setting.GetDbValue(connection);
    }

    /// <summary>
    /// Updates the row when the name already exists and inserts one otherwise, so each property
    /// name keeps a single row as long as writes go through here. Any exception yields false.
    /// </summary>
    public bool SaveSetting(AP6Setting setting)
    {
        try
        {
            using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
            if (setting.ExistsInDb(connection))
            {
                setting.SaveAP6Setting(connection);
            }
            else
            {
                setting.SaveAsNewAP6Setting(connection);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Each stored text is parsed with Guid.Parse, which throws FormatException for a malformed
    /// value; nothing here catches it.
    /// </summary>
    public ImmutableArray<Guid> ReadMetricVisibilitySetting()
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        return MetricVisibilitySettingExtensions.GetDbValues(connection).Select(v => Guid.Parse(v.Guid)).ToImmutableArray();
    }
    /// <summary>
    /// Saves what metrics are hidden in the metrics control on the main form.
    /// </summary>
    public bool SaveMetricVisibilitySetting(ImmutableArray<Guid> guidsToHide)
    {
        try
        {
            using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
            // Deleting all rows first makes the array the complete new list, so an empty array
            // leaves no metric hidden.
            MetricVisibilitySettingExtensions.DeleteAllDbValues(connection);
            var metricSettings = guidsToHide.Select(g => new MetricVisibilitySetting(g.ToString())).ToList();
            metricSettings.AddDbValues(connection);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Reads the configuration settings for a metric
    /// </summary>
    public List<MetricConfigurationSetting>? ReadMetricConfigurationSettings(MetricConfigurationSetting setting)
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        return MetricConfigurationExtensions.GetDbValues(connection, setting);
    }
    public List<MetricConfigurationSetting>? ReadAllConfigurationSettings()
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        return MetricConfigurationExtensions.GetAllDbValues(connection);
    }

    /// <summary>
    /// Only rows whose guid and configuration name match an incoming setting are removed before the
    /// inserts, so settings for other metrics and other names stay. Any exception yields false.
    /// </summary>
    public bool SaveMetricConfigurationSetting(List<MetricConfigurationSetting> settings)
    {
        try
        {
            using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
            MetricConfigurationExtensions.DeleteByGuidAndConfigurationNameDbValues(connection, settings);
            settings.AddDbValues(connection);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up by name with a placeholder id of 0, then loads the snapshots of the project found.
    /// A project with no snapshots is reported as null, matching how ReadSavedProjects skips it.
    /// </summary>
    public UnverifiedProject? ReadProjectByName(string name)
    {
        var proj = new UnverifiedProject(0, name, null, DateTime.MinValue, null);
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        var project = proj.GetProjectByName(connection);
        var snapshots = project.GetDatabaseSnapshotsForProject(connection).ToImmutableList();
        if (snapshots.Count == 0)
        {
            return null;
        }

        return new UnverifiedProject(project.Id, project.Name, project.SelectedCategories, project.SelectedDataDate, snapshots);
    }

    /// <summary>
    /// Returns only projects that have at least one snapshot; projects without any stay in the
    /// database but are not returned.
    /// </summary>
    public ImmutableArray<UnverifiedProject> ReadSavedProjects()
    {
        var retValue = new List<UnverifiedProject>();
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        //get list of projects
        var projectList = DatabaseProjectExtensions.GetDbValues(connection);
        // An empty project list is returned directly as an empty array.
        if (projectList.Count == 0)
        {
            return projectList.ToImmutableArray();
        }

        //add saved snapshots to each project
        foreach (var projectListProject in projectList)
        {
            var snapshotList = projectListProject.GetDatabaseSnapshotsForProject(connection).ToImmutableList();
            if (snapshotList.Count == 0)
            {
                continue; //ignore case when saved project has 0 snapshots
            }
            retValue.Add(new UnverifiedProject(projectListProject.Id, projectListProject.Name,
                projectListProject.SelectedCategories, projectListProject.SelectedDataDate, snapshotList));
        }
        return retValue.ToImmutableArray();
    }

    /// <summary>
    /// For each pair, the project row is updated with the given last data date. Then all of its
    /// snapshots are deleted and rewritten from project.Snapshots, so the stored set matches the
    /// in-memory list. Always returns true, and errors escape as exceptions.
    /// </summary>
    public bool SaveProjects(List<(Project project, DateTime lastSelectedDataDate)> projects)
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        foreach (var (project, lastSelectedDataDate) in projects)
        {
            var projectForProjectList = new UnverifiedProject(project.Id, project.Name, project.SelectedCategories, lastSelectedDataDate, null);
            projectForProjectList.UpdateProjectInDatabase(connection);
            projectForProjectList.DeleteSnapshotsForProject(connection);
            foreach (var snapshot in project.Snapshots)
            {
                saveSnapshotToDatabase(snapshot, project.Id, connection);
            }
        }
        return true;
    }

    public bool SaveNewProject(Project project)
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        // Id 1 is a placeholder: SaveProjectToDatabase returns the real id, which the snapshots
        // then use. The stored data date is the last snapshot's, and Last() throws
        // InvalidOperationException when Snapshots is empty.
        var projectForProjectList = 
            new UnverifiedProject(1, project.Name, project.SelectedCategories, project.Snapshots.Last().DataDate, null);
        var id = projectForProjectList.SaveProjectToDatabase(connection);
        foreach (var snapshot in project.Snapshots)
        {
            saveSnapshotToDatabase(snapshot, id, connection);
        }
        return true;
    }

    /// <summary>
    /// The project row and its snapshots are both deleted by project.Id. The date is only needed to
    /// build the UnverifiedProject, and it falls back to DateTime.MinValue for a project without
    /// snapshots.
    /// </summary>
    public bool DeleteProject(Project project)
    {
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        var lastSelectedDataDate = DateTime.MinValue;
        if(project.Snapshots.Count > 0)
        {
            lastSelectedDataDate = project.Snapshots.Last().DataDate;
        }
        var projectForProjectList = 
            new UnverifiedProject(project.Id, project.Name, project.SelectedCategories, lastSelectedDataDate, null);
        projectForProjectList.DeleteProjectFromDatabase(connection);
        projectForProjectList.DeleteSnapshotsForProject(connection);
        return true;
    }
    /// <summary>
    /// Looks up the id by name, and only a positive id counts as found; otherwise nothing changes
    /// and false is returned. The category list and date are placeholders for the constructor.
    /// </summary>
    public bool DeleteProjectIfFound(string projectName)
    {
        var defaultCategory = ImmutableList.Create(Categories.Unknown);
       
        var project = new UnverifiedProject(1, projectName, defaultCategory, DateTime.MinValue, null);
        using var connection = SqLiteBaseRepository.SimpleDbConnection(dbFile);
        var id = project.getIdIfProjectNameFound(connection);
        if (id > 0)
        {
            //there are foreign key indexes created in the database that rely on the id,
            //so delete the project and all its saved data instead of renaming it
            var updatedProject = new UnverifiedProject(id, projectName, defaultCategory, DateTime.MinValue, null);
            updatedProject.DeleteProjectFromDatabase(connection);
            updatedProject.DeleteSnapshotsForProject(connection);
            return true;
        }

        return false;
    }
    /// <summary>
    /// Writes one snapshot row under the given database project id. The snapshot's own ProjectId
    /// goes to XERProjectId instead. DataDate is stored as DateTime.ToString() text, so its format
    /// follows the current culture. Dapper binds the parameters by the anonymous object's property
    /// names.
    /// </summary>
    private void saveSnapshotToDatabase(Snapshot snapshot, int id, SqliteConnection connection)
    {
        var sqlParameters = new {
            ProjectId = id, DataDate = snapshot.DataDate.ToString(), XerId = snapshot.XerId,
            XERProjectId = snapshot.ProjectId, LongName = snapshot.LongName, Path = snapshot.Path, 
            Rebaselined = snapshot.Rebaselined
        };
        connection.Query(
            @"INSERT INTO Snapshots (ProjectId, DataDate, XerId, XERProjectId, LongName, Path, Rebaselined) 
                VALUES (@ProjectId, @DataDate, @XerId, @XERProjectId, @LongName, @Path, @Rebaselined)", sqlParameters);
    }
}
