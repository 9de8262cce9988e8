namespace WelriNix.Maui.Student;

// Failures the app recovers from still leave a line for support in crash.log.
public static class CrashLogger
{
    public static void Log(Exception exception, string where) =>
        File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "crash.log"),
            $"{DateTimeOffset.Now:O} {where}: {exception.GetType().Name}: {exception.Message}{Environment.NewLine}");
}
