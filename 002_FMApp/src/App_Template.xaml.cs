/*
 * Minimal Xamarin.Forms application that loads its XAML and shows a MainPage; its start, sleep and
 * resume hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App_Template : Application
    {
        public App_Template()
        {
            InitializeComponent();

            MainPage = new MainPage();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
