/*
 * When the page appears it loads the cached sign-in profile. With none it shows the login page
 * modally and stops; otherwise it records the user id and fetches the student's courses into
 * tappable rows that open the course player. It also handles both AppNavigation events:
 * "dashboard" and "courses" pop back to this page, other sections open in the browser, and
 * security messages show as an alert.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages;

// The student's courses. It is also where app-wide navigation requests land.
public partial class MainPage : ContentPage
{
    private readonly LoginPage _loginPage;
    private readonly StudentCourseApiService _api = new();

    public MainPage(LoginPage loginPage)
    {
        InitializeComponent();
        _loginPage = loginPage;
        // Subscribed for the page's life, not while it shows: requests also come from pages above it.
        AppNavigation.SectionRequested += OnSectionRequested;
        AppNavigation.SecuritySettingsRequested += OnSecuritySettingsRequested;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var profile = await AuthUserCache.LoadAsync();
        if (profile is null)
        {
            // The one injected login instance is reused, so it is pushed only when it isn't
            // already on the modal stack.
            if (!Navigation.ModalStack.Contains(_loginPage)) await Navigation.PushModalAsync(_loginPage);
            return;
        }
        // Set before courses load so that other code reading ActiveUserTracker sees this student.
        ActiveUserTracker.CurrentUserId = profile.UserId;
        await LoadCoursesAsync();
    }

    private async Task LoadCoursesAsync()
    {
        var (success, message, courses) = await _api.GetMyCoursesAsync();
        // A failed reload keeps the rows already shown, so saved courses still open offline.
        CourseErrorLabel.IsVisible = !success;
        if (!success || courses is null)
        {
            CourseErrorLabel.Text = message ?? "Couldn't load your courses. Please try again.";
            return;
        }

        // Rows are rebuilt on each successful load, so a repeat OnAppearing doesn't duplicate
        // them.
        CourseList.Children.Clear();
        foreach (var course in courses)
        {
            var row = new Border
            {
                Padding = 14,
                Stroke = (Color)Application.Current!.Resources["RioBorder"],
                Content = new Label { Text = course.Title ?? course.CourseId, FontAttributes = FontAttributes.Bold },
            };
            var tap = new TapGestureRecognizer();
            // Each handler captures its own iteration's course, so a row opens the course it
            // shows.
            tap.Tapped += async (_, _) => await Navigation.PushAsync(new CoursePlayerPage(course));
            row.GestureRecognizers.Add(tap);
            CourseList.Children.Add(row);
        }
        if (courses.Count == 0)
            CourseList.Children.Add(new Label { Text = "You aren't enrolled in any course yet." });
    }

    private async void OnSectionRequested(string section)
    {
        if (section is "dashboard" or "courses")
        {
            await Navigation.PopToRootAsync();
            return;
        }
        // The app has no page for the other sections; the portal has.
        try
        {
            await Launcher.OpenAsync(new Uri($"https://portal.harborlane.example/{section}"));
        }
        catch (Exception ex)
        {
            // An exception in this async void handler would go unobserved, so a failed launch is
            // logged and the request dropped.
            CrashLogger.Log(ex, "MainPage.OpenPortalSection");
        }
    }

    private async void OnSecuritySettingsRequested(string message) =>
        await DisplayAlertAsync("Security settings", message, "OK");
}
