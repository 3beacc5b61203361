using LORVEVEL.Core;
using System;

namespace LORVEVEL
{
    /// <summary>
    /// Editable copy of a snapshot's fields for binding.
    /// </summary>
    public class SnapshotViewModel : ViewModel
    {
        private DateTime dataDate;
        private string path;
        private string longName;
        private string projectId;
        private bool rebaselined;

        /// <summary>
        /// Values are copied once; edits here never write back to the source Snapshot, and later
        /// changes to it are not picked up.
        /// </summary>
        public SnapshotViewModel(Snapshot snapshot)
        {
            this.dataDate = snapshot.DataDate;
            this.path = snapshot.Path;
            this.longName = snapshot.LongName;
            this.projectId = snapshot.ProjectId;
            this.rebaselined = snapshot.Rebaselined;
        }

        public DateTime DataDate { get => dataDate; set => SetField(ref dataDate, value); }

        public string Path { get => path; set => SetField(ref path, value); }

        public string LongName { get => longName; set => SetField(ref longName, value); }

        public string ProjectId { get => projectId; set => SetField(ref projectId, value); }

        public bool Rebaselined { get => rebaselined; set => SetField(ref rebaselined, value); }
    }
}
