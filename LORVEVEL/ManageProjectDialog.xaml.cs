/*
 * Code-behind for a project management dialog. Once loaded, it caps the total width of the
 * snapshot list's columns, and its button confirms by setting DialogResult to true.
 */
namespace LORVEVEL;

using LORVEVEL.Core;
using LORVEVEL.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

public partial class ManageProjectDialog : Window {
   #region Constructors

   public ManageProjectDialog() => InitializeComponent();

   #endregion Constructors

   #region Methods

   #region RoutedEvents

   /// <summary>
   /// This runs on Loaded because ActualWidth is only measured after layout.
   /// </summary>
   private void Window_Loaded(object sender, EventArgs e) {
      GridViewColumn firstColumn = ((GridView)SnapshotListview.View).Columns[0];
      int maxTotalWidth = 870;
      double totalActualWidth = ((GridView)SnapshotListview.View).Columns.Sum(c => c.ActualWidth);

      if (totalActualWidth > maxTotalWidth) {
         // Only the first column absorbs the overflow. For example, with columns totalling 1000
         // and a cap of 870, the first column shrinks by 130.
         firstColumn.Width = firstColumn.ActualWidth - (totalActualWidth - maxTotalWidth);
      }
   }

   private void Button_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
   }

   #endregion RoutedEvents

   #endregion Methods
}
