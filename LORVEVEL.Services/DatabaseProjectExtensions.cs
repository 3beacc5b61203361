/*
 * Maps rows of the SQLite Projects and Snapshots tables to UnverifiedProject and
 * UnverifiedSnapshot objects through Dapper, and writes projects back. Categories are stored as
 * one comma-joined text column: saving and updating join SelectedCategories with commas, and
 * reading splits that text and parses each piece into a Categories value, ignoring case. Projects
 * built from the Projects table carry an empty snapshot list, and snapshots are loaded by a
 * separate query keyed on the project's Id.
 */
using Dapper;
using System;
using System.Linq;
using LORVEVEL.Core;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;

namespace LORVEVEL.Services
{
    public static class DatabaseProjectExtensions
    {
        /// <summary>
        /// Reads every project row. Empty pieces are dropped when splitting, so ",A," yields just
        /// "A". Any exception, including a category name that Enum.Parse rejects, makes the method
        /// return null instead of a list.
        /// </summary>
        public static List<UnverifiedProject> GetDbValues(SqliteConnection connection)
        {
            try
            {
                return connection
                           .Query<(int, string, string, DateTime)>(
                               "Select ID, Name, SelectedCategories, SelectedDataDate from Projects")
                           .Select(v => new UnverifiedProject(v.Item1, v.Item2,
                               v.Item3.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(itm => (Categories) Enum.Parse(typeof(Categories), itm, true))
                                   .ToImmutableList(), v.Item4, ImmutableList<UnverifiedSnapshot>.Empty)).ToList() ?? new List<UnverifiedProject>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches on the given project's Name and builds a new object from the first matching row,
        /// or returns null when none match. Unlike GetDbValues, parse errors are not caught here.
        /// </summary>
        public static UnverifiedProject GetProjectByName(this UnverifiedProject project, SqliteConnection connection)
        {
            var result =
                connection
                    .Query<(int, string, string, DateTime)>(
                        "Select ID, Name, SelectedCategories, SelectedDataDate from Projects WHERE Name = @Name", project)
                    .ToList();
            return result.Any()
                ? result.Select(v => new UnverifiedProject(v.Item1, v.Item2,
                    v.Item3.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(itm => (Categories) Enum.Parse(typeof(Categories), itm, true))
                        .ToImmutableList(), v.Item4, ImmutableList<UnverifiedSnapshot>.Empty)).FirstOrDefault()
                : null;
        }
        public static List<UnverifiedSnapshot> GetDatabaseSnapshotsForProject(this UnverifiedProject project, SqliteConnection connection)
        {
            // DataDate is parsed from text, Rebaselined counts as true only when stored as 1, and
            // every snapshot gets the passed project's Id.
            return connection
                       .Query("Select DataDate, LongName, Path, Rebaselined, XerId, XERProjectId from Snapshots where ProjectId = @Id", project)
                       .Select(r => new UnverifiedSnapshot(project.Id, r.Path, Convert.ToInt32(r.XerId), DateTime.Parse(r.DataDate), r.Rebaselined == 1,
                           r.XERProjectId,
                           r.LongName)).ToList() ?? new List<UnverifiedSnapshot>();
        }
        
        public static void UpdateProjectInDatabase(this UnverifiedProject project, SqliteConnection connection)
        {
            // DynamicParameters exposes the project's properties as @Name, @Id and so on. The
            // extra SelectedCategoriesText parameter holds the joined categories, so two
            // categories A and B become "A,B".
            var parameters = new DynamicParameters(project);
            parameters.Add("SelectedCategoriesText", string.Join(",", project.SelectedCategories));
            connection
                .Query(
                    "UPDATE PROJECTS SET Name = @Name, SelectedCategories = @SelectedCategoriesText, SelectedDataDate = @SelectedDataDate WHERE ID = @Id", parameters);
        }
        public static int SaveProjectToDatabase(this UnverifiedProject project, SqliteConnection connection)
        {
            var parameters = new DynamicParameters(project);
            parameters.Add("SelectedCategoriesText", string.Join(",", project.SelectedCategories));
            // The insert and last_insert_rowid run in one command on the same connection, so the
            // value read back is the new row's ID, or 0 when no row is returned.
            return connection
                       .Query<int>("INSERT INTO Projects (Name, SelectedCategories, SelectedDataDate) VALUES (@Name, @SelectedCategoriesText, @SelectedDataDate); select last_insert_rowid()", parameters).FirstOrDefault();
        }

        public static void DeleteSnapshotsForProject(this UnverifiedProject project, SqliteConnection connection)
        {
            connection.Query("DELETE from Snapshots WHERE ProjectId = @Id", project);
        }
        public static void DeleteProjectFromDatabase(this UnverifiedProject project, SqliteConnection connection)
        {
            connection.Query("DELETE from Projects WHERE Id = @Id", project);
        }

        public static int getIdIfProjectNameFound(this UnverifiedProject project, SqliteConnection connection)
        {
            var rows = connection.Query("Select Id from Projects where Name = @Name", project);
            // Gives the ID only when exactly one project has this name; zero or several matches
            // give -1.
            return rows.Count() == 1 ? (int)rows.Select(r => r.ID).FirstOrDefault() : -1;
        }
        
    }
}
