/*
 * Modal About page whose close handler pops it off the modal stack, uncovering the tab beneath.
 */
namespace YouTubeDownloaderApp.Views
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        private async void OnCloseClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
