/*
 * A bindable view model for one snapshot. It copies the snapshot's data date, path, long name,
 * project id and rebaselined flag into its own fields. Each setter goes through the base
 * ViewModel's SetField.
 */
namespace LORVEVEL;

using LORVEVEL.Core;
using System;

public class SnapshotViewModel : ViewModel {
   #region Constructors

   /// <summary>
   /// Values are copied once at construction. Later setters change only this view model, not the
   /// Snapshot it was built from.
   /// </summary>
   public SnapshotViewModel(Snapshot snapshot) {
      dataDate = snapshot.DataDate;
      path = snapshot.Path;
      longName = snapshot.LongName;
      projectId = snapshot.ProjectId;
      rebaselined = snapshot.Rebaselined;
   }

   #endregion Constructors

   #region Properties

   private DateTime dataDate;
   public DateTime DataDate {
      get => dataDate;
      set => SetField(ref dataDate, value);
   }

   private string path;
   public string Path {
      get => path;
      set => SetField(ref path, value);
   }

   private string longName;
   public string LongName {
      get => longName;
      set => SetField(ref longName, value);
   }

   private string projectId;
   public string ProjectId {
      get => projectId;
      set => SetField(ref projectId, value);
   }

   private bool rebaselined;
   public bool Rebaselined {
      get => rebaselined;
      set => SetField(ref rebaselined, value);
   }

   #endregion Properties
}
