/*
 * Login dialog whose OK button sets DialogResult to true, closing a window opened with ShowDialog.
 */
using System.Windows;

namespace Serial_Communication_WPF
{
	public partial class LoginWindow : Window
	{
		public LoginWindow()
		{
			InitializeComponent();
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
