using System.Threading.Tasks;
using YouTubeDownloaderApp.ViewModels;

namespace YouTubeDownloaderApp.Views
{
    // Papildu faili tiek ģenerēti no XAML un tāpēc šeit jābūt partial klasei.
    public partial class MainPage : ContentPage
    {
        // Konstruktors saņem gatavu ViewModel.
        public MainPage(MainViewModel viewModel)
        {
            InitializeComponent();
            // XAML bindings resolve against this view model.
            BindingContext = viewModel;
        }

        /// <summary>
        /// Event handlers must return void, so async void is used; tapping the page dismisses the
        /// keyboard.
        /// </summary>
        private async void OnPageTapped(object sender, TappedEventArgs e)
        {
            await CloseKeyboard();
        }

        private async void OnSearchButtonClicked(object sender, EventArgs e)
        {
            await CloseKeyboard();
        }

        // KRITISKI SVARĪGĀ METODE:
        // Aizver tastatūru drošā veidā (Android/iOS).
        // Mēs pārbaudām arī IsFocused un šeit pievienojam 50ms pauzi (Task.Delay),
        // lai Android sistēma paspētu apstrādāt tastatūras slēgšanās pieprasījumu.
        private async Task CloseKeyboard()
        {
            if (UrlEntry.IsFocused)
            {
                UrlEntry.Unfocus();
            }

            // The keyboard is hidden only once the app has a main page; otherwise the method stops
            // after unfocusing the entry.
            if (Application.Current?.MainPage is not null)
            {
                await Task.Delay(50);
#pragma warning disable CA1416
                UrlEntry.HideSoftInputAsync(CancellationToken.None);
#pragma warning restore CA1416
            }
        }

        private async void OnAboutClicked(object sender, EventArgs e)
        {
            // Atveram informācijas logu modālā formātā (ekrāns no apakšas uz augšu).
            await Navigation.PushModalAsync(new AboutPage());
        }
    }
}
