using System.Windows;

namespace Serial_Communication_WPF
{
	public partial class App : Application
	{
	}
}
