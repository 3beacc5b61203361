using LORVEVEL.Core;
using System;
using System.Collections.ObjectModel;

namespace LORVEVEL
{
    /// <summary>
    /// One imported schedule file and the snapshots read from it.
    /// </summary>
    public class XERViewModel : ViewModel
    {
        private String path;
        private ObservableCollection<Snapshot> snapshots;

        public XERViewModel(XER xer)
        {
            this.path = xer.Path;
            // Copied into a new collection, so adding or removing items here leaves the XER's own
            // list as it was.
            this.snapshots = new ObservableCollection<Snapshot>(xer.Snapshots);
        }

        public string Path { get => path; set => SetField(ref path, value); }

        public ObservableCollection<Snapshot> Snapshots
        {
            get => snapshots;
            set
            {
                SetField(ref snapshots, value);
            }
        }
    }
}
