/*
 * Footer view that turns taps into navigation. Section taps pass a fixed section key to
 * AppNavigation.RequestSection, and link taps open an external address in the system browser
 * through OpenUrlAsync, which swallows every error. The store link is hidden as soon as the XAML
 * loads.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class AppFooter : ContentView
{
    public event Action<string>? NavigateRequested;

    public AppFooter()
    {
        InitializeComponent();
        // Returns early when the loaded markup produced no StoreFooterLink, so the hide step runs
        // only when that element exists.
        if (StoreFooterLink is null)
            return;
        StoreFooterLink.IsVisible = false;
    }

    private void OnDashboardTapped(object sender, TappedEventArgs e) => AppNavigation.RequestSection("dashboard");
    private void OnCoursesTapped(object sender, TappedEventArgs e) => AppNavigation.RequestSection("courses");
    private void OnStoreTapped(object sender, TappedEventArgs e) => AppNavigation.RequestSection("store");
    private void OnScheduleTapped(object sender, TappedEventArgs e) => AppNavigation.RequestSection("schedule");
    private void OnSupportTapped(object sender, TappedEventArgs e) => AppNavigation.RequestSection("support");

    /// <summary>
    /// These handlers are async void to match the tap event signature, and since OpenUrlAsync
    /// catches all exceptions, none escape to the UI thread.
    /// </summary>
    private async void OnTermsTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://www.harborlane.example/terms-and-conditions");
    private async void OnPrivacyTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://www.harborlane.example/privacy-notice");
    private async void OnRefundTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://www.harborlane.example/shipping-returns");
    private async void OnFacebookTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://www.facebook.com/harborlane.institute");
    private async void OnWhatsAppTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://whatsapp.com/channel/EXAMPLE_CHANNEL_ID");
    private async void OnTelegramTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://t.me/harborlaneinstitute");
    private async void OnInstagramTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://www.instagram.com/harborlane.institute");
    private async void OnLinkedInTapped(object sender, TappedEventArgs e) => await OpenUrlAsync("https://profile.harborlane.example/#");

    private static Task OpenSiteAsync(string path)
    {
        // TrimEnd drops the trailing slash so joining adds exactly one separator. A path of
        // "courses" gives the base plus "/courses", while a null or empty path gives the bare base
        // with no slash.
        var baseUrl = "https://portal.harborlane.example/".TrimEnd('/');
        return OpenUrlAsync($"{baseUrl}{(string.IsNullOrEmpty(path) ? string.Empty : $"/{path}")}");
    }

    private static async Task OpenUrlAsync(string url)
    {
        try
        {
            // The Uri is built inside the try, so a malformed address is ignored just like a
            // failed launch.
            await Launcher.OpenAsync(new Uri(url));
        }
        catch
        {
            // Ignore launch failures.
        }
    }
}
