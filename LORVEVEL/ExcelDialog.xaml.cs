/*
 * Code-behind for an Excel dialog. Its button sets DialogResult to true before closing, so
 * ShowDialog returns true.
 */
namespace LORVEVEL;

using System.Windows;

public partial class ExcelDialog : Window {
   #region Constructors

   public ExcelDialog() => InitializeComponent();

   #endregion Constructors

   #region Methods

   private void Button_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
   }

   #endregion Methods
}
