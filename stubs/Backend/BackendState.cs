// Stand-in for the app's REST backend (the real one can't be had here): the in-memory store, seeded from seed.json.
using System.Text.Json;

namespace WelriNix.Maui.Student.Backend;

public sealed class BackendState
{
    // Every route runs under this lock; a test that reads or changes the state while requests run takes it too.
    public object Lock { get; } = new();

    // Seeded facts.
    public Student Student { get; set; } = new();
    public ZoomSdk Zoom { get; set; } = new();
    public List<Course> Courses { get; set; } = [];
    public byte[] SamplePdf { get; set; } = [];

    public TimeSpan LeaseLifetime { get; set; } = TimeSpan.FromSeconds(90);
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    // What the app's calls recorded.
    public Dictionary<Guid, HashSet<string>> BoundDevices { get; } = [];
    public List<Lease> Leases { get; } = [];
    public Dictionary<(Guid AccessId, int ContentId), int> Opens { get; } = [];
    public Dictionary<(Guid AccessId, int ContentId), double> WatchedSeconds { get; } = [];
    public Dictionary<string, string> DownloadLocks { get; } = []; // courseId -> deviceId
    public List<ProctoringEvent> ProctoringEvents { get; } = [];
    public List<ExamAttempt> ExamAttempts { get; } = [];
    public List<ZoomVisit> ZoomJoins { get; } = [];
    public List<ZoomVisit> ZoomLeaves { get; } = [];

    public static BackendState Load(string folder)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(folder, "seed.json")), JsonSerializerOptions.Web)!;
        return new() { Student = seed.Student, Zoom = seed.Zoom, Courses = seed.Courses, SamplePdf = File.ReadAllBytes(Path.Combine(folder, "sample.pdf")) };
    }

    public Course? CourseById(string courseId) => Courses.FirstOrDefault(c => c.CourseId == courseId);
    public Course? CourseByAccess(Guid accessId) => Courses.FirstOrDefault(c => c.AccessId == accessId);
    public (Course Course, Content Content)? FindContent(int id) =>
        Courses.SelectMany(c => c.AllContents().Select(x => (c, x))).FirstOrDefault(p => p.x.Id == id) is (Course c, Content x) ? (c, x) : null;

    public HashSet<string> Bound(Guid accessId) => BoundDevices.TryGetValue(accessId, out var set) ? set : BoundDevices[accessId] = [];
    public bool IsActive(Lease lease) => !lease.CheckedIn && lease.ExpiresAt > Now();
    public double Watched(Guid accessId, int contentId) => WatchedSeconds.GetValueOrDefault((accessId, contentId));
    public int OpenCount(Guid accessId, int contentId) => Opens.GetValueOrDefault((accessId, contentId));
    public void CountOpen(Guid accessId, int contentId) => Opens[(accessId, contentId)] = OpenCount(accessId, contentId) + 1;

    // Null for contents without a duration.
    public double? WatchPercentage(Guid accessId, Content x) =>
        x.DurationSeconds is > 0 and var d ? Math.Round(Math.Min(100, Watched(accessId, x.Id) / d * 100), 1) : null;

    sealed record Seed(Student Student, ZoomSdk Zoom, List<Course> Courses);
}

public sealed class Student { public string FullName { get; set; } = ""; public string? PhotoUrl { get; set; } }
public sealed class ZoomSdk { public string? SdkKey { get; set; } public string? SdkJwt { get; set; } }

public sealed record Course(string CourseId, string Title, string? Description, Guid AccessId, string? WatchtimeType,
    double? WatchTimeFactor, double? TotalAllowedDurationHours, string? TotalAllowedDurationFormatted, string? OpensType, int? Opens,
    int MaxDevices, string? DeviceLockingType, bool AllowCasting, bool WatermarkEnabled, string? WatermarkText, bool EnableProctoring,
    List<Section> Sections) // MaxDevices 0: no cap
{
    public IEnumerable<Content> AllContents() => Sections.SelectMany(s => s.Contents);
}

public sealed record Section(string Title, List<Content> Contents);

public sealed record Content(int Id, string Title, string ContentType, bool EnableProctoring, double? DurationSeconds, string? StreamUrl,
    LiveSession? LiveSessionDetails, OpenContent? OpenContentDetails, List<Question>? Questions);

public sealed record LiveSession(Guid LiveSessionId, string? Title, string? Platform, string? JoinUrl,
    string? JoinPasscode, string? ZoomMeetingId, string? ZoomMeetingPassword);
public sealed record OpenContent(string? Name, string? MediaType, string? DownloadUrl1);
public sealed record Question(int Id, string Text, List<Choice> Choices, int CorrectChoiceId);
public sealed record Choice(int Id, string Text);

public sealed class Lease
{
    public Guid Id { get; init; }
    public Guid AccessId { get; init; }
    public string DeviceId { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public int Heartbeats { get; set; }
    public bool CheckedIn { get; set; }
}

public sealed class ExamAttempt
{
    public Guid Id { get; init; }
    public int ContentId { get; init; }
    public int Total { get; init; }
    public int? Score { get; set; } // null until submitted
}

public sealed record ProctoringEvent(int ContentId, Guid? ExamAttemptId, string EventType, DateTimeOffset At);
public sealed record ZoomVisit(Guid LiveSessionId, string DeviceId, DateTimeOffset At);
