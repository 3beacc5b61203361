/*
 * Code-behind for a duplicate-snapshots window. Its button sets DialogResult to true before
 * closing, so ShowDialog returns true.
 */
namespace LORVEVEL; 

using System.Windows;

public partial class DuplicateSnapshots : Window {
   #region Constructors

   public DuplicateSnapshots() => InitializeComponent();

   #endregion Constructors

   #region Methods

   private void Button_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
   }

   #endregion Methods
}
