using System;
using System.Collections.Immutable;
using System.IO;
using LORVEVEL.Core;
using Newtonsoft.Json;

namespace LORVEVEL.Services {
    public class RepositoryService {
        /// <summary>
        /// Set once by the constructor to a per-application folder under the roaming
        /// application-data directory, and both file names below are resolved against it.
        /// </summary>
        private string destinationPath = "";
        /// <summary>
        /// One serializer instance is reused for every read and write, so its null-handling setting
        /// applies to both directions.
        /// </summary>
        private JsonSerializer serializer = new JsonSerializer();

        private readonly string projectFileName = "AP6Projects.txt";
        private readonly string generalSettingsFileName = "AP6Settings.txt";

        public RepositoryService(string appName) {
            // With nulls ignored, null properties such as an unset ProjectName are left out of the
            // written JSON, and null values in a file are skipped on reading instead of being
            // assigned.
            serializer.NullValueHandling = NullValueHandling.Ignore;

            // For an appName of "Editor" this gives the application-data folder, then the vendor
            // folder, then "Editor".
            destinationPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Belrovel Software",
                appName);

            // CreateDirectory also creates any missing parent folders, so a fresh user profile
            // needs no other setup. Any failure is rethrown as an Exception that carries the path.
            if (!Directory.Exists(destinationPath))
                //try to create the default directory
                try {
                    Directory.CreateDirectory(destinationPath);
                } catch(Exception) {
                    throw new Exception($"Unable to create Belrovel Software directory: {destinationPath}");
                }
        }

        //returns the saved list of projects and the general settings
        public (ImmutableArray<Project> Projects, AP6Settings Settings) ReadUserSettings() {
            //***** Projects
            var projects = ImmutableArray<Project>.Empty;
            var projectFilePath = Path.Combine(destinationPath, projectFileName);
            // A missing projects file leaves the empty array, so a first run starts with no
            // projects.
            if (File.Exists(projectFilePath)) {
                using (var sr = File.OpenText(projectFilePath))
                    projects = (ImmutableArray<Project>)serializer.Deserialize(sr, typeof(ImmutableArray<Project>));
            }

            //***** General Settings
            AP6Settings? settings = null;
            var settingsFilePath = Path.Combine(destinationPath, generalSettingsFileName);
            // Settings stays null when its file is absent, so callers must check it before use
            // even though the tuple type does not show this.
            if (File.Exists(settingsFilePath)) {
                using (var sr = File.OpenText(settingsFilePath))
                    settings = (AP6Settings)serializer.Deserialize(sr, typeof(AP6Settings));
            }
            
            // The null-forgiving operators only silence nullable warnings and do not check
            // anything at run time.
            return (projects, settings!)!;
        }

        /// <summary>
        /// Each of the two files is rotated the same way: the old backup is deleted, the current
        /// file is renamed to its name plus ".bup", and then a fresh file is written. This keeps
        /// exactly one earlier generation. The projects file is finished before the settings file
        /// is touched.
        /// </summary>
        public void SaveUserSettings(ImmutableArray<Project> projects, AP6Settings settings) {
            //***** Projects
            var projectFilePath = Path.Combine(destinationPath, projectFileName);
            var backupProjectFilePath = Path.Combine(destinationPath, projectFileName + ".bup");

            //see if a settings file already exists
            if (File.Exists(projectFilePath)) {
                //need to delete existing backup file first
                if (File.Exists(backupProjectFilePath))
                    try {
                        // File.Move throws when the destination already exists, so the previous
                        // backup has to be removed before the rename.
                        File.Delete(backupProjectFilePath);
                    } catch(Exception) {
                        throw new Exception($"Unable to remove backup settings file: {backupProjectFilePath}");
                    }

                //move the existing file to a backup
                try {
                    File.Move(projectFilePath, backupProjectFilePath);
                } catch(Exception) {
                    throw new Exception($"Unable to rename old settings file: {projectFilePath}");
                }
            }

            //create a new file
            using(var sw = new StreamWriter(projectFilePath))
            using(JsonWriter writer = new JsonTextWriter(sw))
                serializer.Serialize(writer, projects);

            //***** General Settings
            var generalSettingsFilePath = Path.Combine(destinationPath, generalSettingsFileName);
            var backupGeneralSettingsFilePath = Path.Combine(destinationPath, generalSettingsFileName + ".bup");

            //see if a settings file already exists
            if (File.Exists(generalSettingsFilePath)) {
                //need to delete existing backup file first
                if (File.Exists(backupGeneralSettingsFilePath))
                    try {
                        File.Delete(backupGeneralSettingsFilePath);
                    } catch(Exception) {
                        throw new Exception($"Unable to remove backup settings file: {backupGeneralSettingsFilePath}");
                    }

                //move the existing file to a backup
                try {
                    // Same rotation as for the projects file. If the rename succeeded but the
                    // write below fails, only the ".bup" copy holds the previous settings.
                    File.Move(generalSettingsFilePath, backupGeneralSettingsFilePath);
                } catch(Exception) {
                    throw new Exception($"Unable to rename old settings file: {generalSettingsFilePath}");
                }
            }

            //create a new file
            using(var sw = new StreamWriter(generalSettingsFilePath))
            using(JsonWriter writer = new JsonTextWriter(sw))
                serializer.Serialize(writer, settings);
        }

        /// <summary>
        /// The class has no parameterless constructor, so when Newtonsoft.Json reads it, it calls
        /// the constructor below and matches JSON property names to parameter names.
        /// </summary>
        public class AP6Settings {
            public string State { get; set; }
            public double Height { get; set; }
            public double Width { get; set; }
            public double Top { get; set; }
            public double Left { get; set; }
            public string ProjectName { get; set; }
            public DateTime SnapshotDate { get; set; }
            public DateTime LastOpened { get; set; }
            public int AP6UseCount { get; set; }

            public AP6Settings(string state, double height, double width, double top, double left, string projectName, DateTime snapshotDate, DateTime lastOpened, int ap6UseCount) {
                State = state;
                Height = height;
                Width = width;
                Top = top;
                Left = left;
                ProjectName = projectName;
                SnapshotDate = snapshotDate;
                LastOpened = lastOpened;
                AP6UseCount = ap6UseCount;
            }
        }
    }
}
