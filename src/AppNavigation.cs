namespace WelriNix.Maui.Student;

// Requests from views deep in the app (the footer, the course player) that the main page acts on.
public static class AppNavigation
{
    public static event Action<string>? SectionRequested;
    public static event Action<string>? SecuritySettingsRequested;

    public static void RequestSection(string section) => SectionRequested?.Invoke(section);

    public static void RequestSecuritySettings(string message) => SecuritySettingsRequested?.Invoke(message);
}
