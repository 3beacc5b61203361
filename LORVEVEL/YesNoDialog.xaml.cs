/*
 * Code-behind for a yes/no prompt. Its button handler sets DialogResult to true and then closes,
 * so ShowDialog returns true for that choice.
 */
namespace LORVEVEL;

using System.Windows;

/// <summary>
/// Interaction logic for YesNoDialog.xaml
/// </summary>
public partial class YesNoDialog : Window {
   #region Constructors

   public YesNoDialog() => InitializeComponent();

   #endregion Constructors

   #region Methods

   private void Button_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
   }

   #endregion Methods
}
