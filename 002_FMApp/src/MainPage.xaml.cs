/*
 * Root page of the app; its constructor only loads the XAML-defined layout.
 */
using Xamarin.Forms;

namespace FMApp
{
	public partial class MainPage : ContentPage
	{
		public MainPage()
		{
			InitializeComponent();
		}
	}
}
