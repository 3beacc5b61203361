using LORVEVEL.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;

namespace LORVEVEL
{
    /// <summary>
    /// View state for one project: the five check-set toggles, its snapshots and the rows shown in
    /// the scorecard grid.
    /// </summary>
    public class ProjectViewModel : ViewModel
    {
        private String name = "";
        private bool isBelrovelChecked;
        private bool isDCMAChecked;
        private bool isDECMChecked;
        private bool isGAOChecked;
        private bool isDOEChecked;
        private ImmutableList<Snapshot> snapshots;
        private Snapshot? selectedSnapshot;
        private ICollectionView displayedRows;
        private int databaseProjectId;

        public Project Project
        {
          // Builds a fresh Project on every read, so edits to the toggles or snapshots show up
          // only in later reads, never in a Project already handed out.
          get
          {
              // Categories are always added in the fixed order Belrovel, DCMA, DECM, GAO, DOE,
              // whatever order the source Project listed them in.
              List<Categories> categories = new List<Categories>();
              if (IsBelrovelChecked)
                  categories.Add(Categories.Belrovel);
              if (IsDCMAChecked)
                  categories.Add(Categories.DCMA);
              if (IsDECMChecked)
                  categories.Add(Categories.DECM);
              if (IsGAOChecked)
                  categories.Add(Categories.GAO);
              if (IsDOEChecked)
                  categories.Add(Categories.DOE);

              return new Project(Name, categories.ToImmutableList(), Snapshots, databaseProjectId);
          }
          // Goes through the property setters so every field raises change notification and
          // SnapshotsChanged fires once.
          set
          {
              Project project = value;
              Name = project.Name;
              IsBelrovelChecked = project.SelectedCategories.Contains(Categories.Belrovel);
              IsDCMAChecked = project.SelectedCategories.Contains(Categories.DCMA);
              IsDECMChecked = project.SelectedCategories.Contains(Categories.DECM);
              IsGAOChecked = project.SelectedCategories.Contains(Categories.GAO);
              IsDOEChecked = project.SelectedCategories.Contains(Categories.DOE);
              Snapshots = project.Snapshots;
          }
        }
        public event Action? SelectedSnapshotChanged;
        public event Action? SnapshotsChanged;

        public ProjectViewModel(Project project)
        {
            // The id is set only here and has no setter, so assigning Project later never changes
            // which database record this view model refers to.
            this.databaseProjectId = project.Id;
            // Gives the field a non-null value before the Project setter runs; the setter then
            // replaces it.
            this.snapshots = ImmutableList<Snapshot>.Empty;

            this.Project = project;
        }

        public string Name { get => name; set { SetField(ref name, value); } }

        public Snapshot? SelectedSnapshot { get => selectedSnapshot; 
            // The event fires even when the value is unchanged, so handlers must tolerate repeat
            // calls.
            set { SetField(ref selectedSnapshot, value); SelectedSnapshotChanged?.Invoke(); } 
        }

        public bool IsBelrovelChecked { get => isBelrovelChecked; set => SetField(ref isBelrovelChecked, value); }
        public bool IsDCMAChecked { get => isDCMAChecked; set => SetField(ref isDCMAChecked, value); }
        public bool IsDECMChecked { get => isDECMChecked; set => SetField(ref isDECMChecked, value); }
        public bool IsGAOChecked { get => isGAOChecked; set => SetField(ref isGAOChecked, value); }
        public bool IsDOEChecked { get => isDOEChecked; set => SetField(ref isDOEChecked, value); }
        public ImmutableList<Snapshot> Snapshots
        {
            get => snapshots;
            set
            {
                // SnapshotsChanged fires on every assignment, including the one from the
                // constructor, even if the list is the same.
                SetField(ref snapshots, value); 
                SnapshotsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Same fixed order as the Project getter; keep the two lists in step when adding a check
        /// set.
        /// </summary>
        public ImmutableList<Categories> GetSelectedCategories()
        {
            List<Categories> categories = new List<Categories>();
            if (IsBelrovelChecked)
                categories.Add(Categories.Belrovel);
            if (IsDCMAChecked)
                categories.Add(Categories.DCMA);
            if (IsDECMChecked)
                categories.Add(Categories.DECM);
            if (IsGAOChecked)
                categories.Add(Categories.GAO);
            if (IsDOEChecked)
                categories.Add(Categories.DOE);

            return categories.ToImmutableList();
        }

        public ICollectionView DisplayedRows { get => displayedRows; set => SetField(ref displayedRows, value); }
    }
}
