// Stand-ins for the OS display and screen-share APIs (a device this machine doesn't have): they read
// env STUDENT_DISPLAY_COUNT and STUDENT_SCREEN_SHARING, so a run can set up a second screen or sharing.
namespace WelriNix.Maui.Student.Services.Vision;

public static class SecondScreenDetection
{
    public static bool IsSecondScreenActive() =>
        int.TryParse(Environment.GetEnvironmentVariable("STUDENT_DISPLAY_COUNT"), out var displays) && displays > 1;
}

public static class ScreenShareDetection
{
    public static bool IsScreenSharingActive() =>
        Environment.GetEnvironmentVariable("STUDENT_SCREEN_SHARING") is "1" or "true";
}

public static class DisplayConfigurationCheck
{
    public static string? GetDisplayRestrictionReason(bool allowCasting) =>
        !allowCasting && SecondScreenDetection.IsSecondScreenActive()
            ? "A second screen is connected and this course doesn't allow casting. Disconnect it to continue."
            : null;
}

public static class ScreenCaptureProtection
{
    // A phone would set the OS secure-window flag here; the stand-in marks the page as protected.
    public static void Enable(Page page) => page.SetValue(IsProtectedProperty, true);

    public static readonly BindableProperty IsProtectedProperty =
        BindableProperty.CreateAttached("IsProtected", typeof(bool), typeof(ScreenCaptureProtection), false);
}
