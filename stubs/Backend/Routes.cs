// Stand-in for the app's REST backend (the real one can't be had here): the routes under /api/student.
namespace WelriNix.Maui.Student.Backend;

public sealed record LockBody(string? Action);
public sealed record WatchBody(Guid AccessId, int CourseContentId, double WatchedSeconds);
public sealed record EventBody(int CourseContentId, Guid? ExamAttemptId, string? EventType);
public sealed record SubmitBody(Dictionary<int, int>? Answers);

static class Routes
{
    static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
    static string Device(HttpContext ctx) => ctx.Request.Headers["X-Device-Id"].ToString().Trim();
    static IResult NoCourse(string id) => Error(404, $"No course {id}.");
    static IResult NoAccess(Guid id) => Error(404, $"No course access {id}.");

    // Null when content `id` exists and is of `type`; else the error to answer with.
    static IResult? Find(BackendState s, int id, string? type, out Course course, out Content content)
    {
        (course, content) = s.FindContent(id) ?? (null!, null!);
        if (content is null) return Error(404, $"No content {id}.");
        return type is null || content.ContentType == type ? null : Error(400, $"Content {id} is {content.ContentType}, not {type}.");
    }

    public static void MapStudentApi(this WebApplication app, BackendState s)
    {
        var api = app.MapGroup("/api/student");
        // The handlers are synchronous, so each runs whole under the one lock and builds its answer there.
        api.AddEndpointFilter((ctx, next) =>
        {
            lock (s.Lock) return next(ctx);
        });

        api.MapGet("courses", () => s.Courses.Select(c =>
        {
            var holder = s.DownloadLocks.GetValueOrDefault(c.CourseId);
            return new
            {
                c.AccessId, c.CourseId, c.Title, c.EnableProctoring, c.WatchtimeType,
                watchTime = s.WatchedSeconds.Where(kv => kv.Key.AccessId == c.AccessId).Sum(kv => kv.Value) / 3600,
                c.WatchTimeFactor, c.TotalAllowedDurationHours, c.TotalAllowedDurationFormatted, c.OpensType, c.Opens,
                accessCount = s.Opens.Where(kv => kv.Key.AccessId == c.AccessId).Sum(kv => kv.Value),
                c.DeviceLockingType, downloadLockDeviceId = holder, downloadLockDeviceName = holder,
                downloadLockStatus = holder is null ? null : "Locked",
                c.AllowCasting, c.WatermarkEnabled, c.WatermarkText,
            };
        }).ToList());

        api.MapGet("courses/{courseId}", (string courseId) => s.CourseById(courseId) is not { } c ? NoCourse(courseId) : Results.Ok(new
        {
            c.Title, c.Description,
            sections = c.Sections.Select(sec => new
            {
                sec.Title,
                contents = sec.Contents.Select(x => new { x.Id, x.Title, x.ContentType, x.EnableProctoring, x.LiveSessionDetails, x.OpenContentDetails }).ToList(),
            }).ToList(),
        }));

        api.MapGet("courses/{courseId}/playlist", (string courseId) => s.CourseById(courseId) is not { } c ? NoCourse(courseId) : Results.Ok(new
        {
            sections = c.Sections.Select(sec => new
            {
                sec.Title,
                items = sec.Contents.Select(x => new
                {
                    courseContentId = x.Id, contentId = x.Id, x.Title, x.ContentType, x.DurationSeconds,
                    watchPercentage = s.WatchPercentage(c.AccessId, x),
                }).ToList(),
            }).ToList(),
        }));

        api.MapGet("courses/{courseId}/progress", (string courseId) =>
        {
            if (s.CourseById(courseId) is not { } c) return NoCourse(courseId);
            var timed = c.AllContents().Where(x => x.DurationSeconds > 0).ToList();
            var total = timed.Sum(x => x.DurationSeconds!.Value);
            var watched = timed.Sum(x => Math.Min(s.Watched(c.AccessId, x.Id), x.DurationSeconds!.Value));
            return Results.Ok(new { progressPercent = total == 0 ? 0 : Math.Round(watched / total * 100, 1) });
        });

        api.MapPost("contents/{id:int}/vod-lease", (int id, HttpContext ctx) =>
        {
            if (Find(s, id, "Video", out var c, out var x) is { } error) return error;
            var device = Device(ctx);
            var bound = s.Bound(c.AccessId);
            if (!bound.Contains(device) && c.MaxDevices > 0 && bound.Count >= c.MaxDevices)
                return Error(403, $"All {c.MaxDevices} device seats for this course are in use.");
            if (s.Leases.FirstOrDefault(l => l.AccessId == c.AccessId && l.DeviceId != device && s.IsActive(l)) is { } other)
                return Error(409, $"This course is playing on another device ({other.DeviceId}).");
            bound.Add(device);
            foreach (var old in s.Leases.Where(l => l.AccessId == c.AccessId && l.DeviceId == device && s.IsActive(l))) old.CheckedIn = true;
            var lease = new Lease { Id = Guid.NewGuid(), AccessId = c.AccessId, DeviceId = device, ExpiresAt = s.Now() + s.LeaseLifetime };
            s.Leases.Add(lease);
            s.CountOpen(c.AccessId, id);
            return Results.Ok(new
            {
                courseContentId = id, contentId = id, x.Title, c.CourseId, courseTitle = c.Title,
                c.WatermarkEnabled, c.WatermarkText, streamingUrl = x.StreamUrl, contentType = "application/vnd.apple.mpegurl",
                x.DurationSeconds, startPosition = 0.0, watchPercentage = s.WatchPercentage(c.AccessId, x),
                isCompleted = s.Watched(c.AccessId, id) >= x.DurationSeconds, leaseId = lease.Id,
            });
        });

        api.MapGet("contents/{id:int}/playback", (int id) =>
        {
            if (Find(s, id, "Audio", out var c, out var x) is { } error) return error;
            s.CountOpen(c.AccessId, id);
            return Results.Ok(new
            {
                mediaType = "Audio", courseContentId = id, contentId = id, x.Title, c.CourseId, courseTitle = c.Title,
                streamUrl = x.StreamUrl, mimeType = "audio/mpeg", x.DurationSeconds, startPosition = 0.0,
                watchPercentage = s.WatchPercentage(c.AccessId, x), isCompleted = s.Watched(c.AccessId, id) >= x.DurationSeconds,
                c.WatermarkEnabled, c.WatermarkText,
            });
        });

        api.MapGet("contents/{id:int}/download", (int id, string? watermark) =>
            Find(s, id, "Pdf", out _, out _) ?? Results.File(
                string.IsNullOrWhiteSpace(watermark) ? s.SamplePdf : PdfWatermark.Apply(s.SamplePdf, watermark.Trim()),
                "application/pdf", $"{id}.pdf"));

        api.MapPost("courses/{courseId}/download-lock", (string courseId, LockBody body, HttpContext ctx) =>
        {
            if (s.CourseById(courseId) is null) return NoCourse(courseId);
            var action = body.Action?.ToLowerInvariant();
            var device = Device(ctx);
            if (s.DownloadLocks.GetValueOrDefault(courseId) is { } holder && holder != device)
                return Error(409, $"This course is locked to device {holder}. Delete the download there first.");
            if (action == "lock") s.DownloadLocks[courseId] = device;
            else s.DownloadLocks.Remove(courseId);
            return Results.Ok(new { status = action == "lock" ? "Locked" : "Unlocked" });
        });

        api.MapGet("analytics/interactions", (Guid accessId, string? courseContentId, int? page, int? pageSize) =>
        {
            if (s.CourseByAccess(accessId) is not { } c) return NoAccess(accessId);
            // The app sends an empty courseContentId for all contents.
            int? only = int.TryParse(courseContentId, out var n) ? n : null;
            var all = c.AllContents().Where(x => only is null || x.Id == only)
                .Select(x => new { courseContentId = x.Id, watchedSeconds = s.Watched(accessId, x.Id), accessCount = s.OpenCount(accessId, x.Id) })
                .Where(i => i.watchedSeconds > 0 || i.accessCount > 0).ToList();
            int p = page ?? 1, size = pageSize ?? 50;
            return Results.Ok(new { items = all.Skip((p - 1) * size).Take(size).ToList(), page = p, pageSize = size, totalCount = all.Count });
        });

        api.MapGet("analytics/watched-seconds", (Guid accessId, int courseContentId) =>
        {
            if (s.CourseByAccess(accessId) is null) return NoAccess(accessId);
            return Results.Ok(new { courseContentId, watchedSeconds = s.Watched(accessId, courseContentId), accessCount = s.OpenCount(accessId, courseContentId) });
        });

        api.MapPost("analytics/watch", (WatchBody body) =>
        {
            if (s.CourseByAccess(body.AccessId) is null) return NoAccess(body.AccessId);
            s.WatchedSeconds[(body.AccessId, body.CourseContentId)] = s.Watched(body.AccessId, body.CourseContentId) + body.WatchedSeconds;
            return Results.NoContent();
        });

        api.MapGet("leases/status", (Guid accessId, HttpContext ctx) =>
        {
            if (s.CourseByAccess(accessId) is not { } c) return NoAccess(accessId);
            var bound = s.Bound(accessId);
            var active = s.Leases.LastOrDefault(l => l.AccessId == accessId && s.IsActive(l));
            return Results.Ok(new
            {
                c.MaxDevices, boundDeviceCount = bound.Count, isCurrentDeviceBound = bound.Contains(Device(ctx)),
                activeLease = active is null ? null : new { active.Id, deviceName = active.DeviceId },
            });
        });

        api.MapPost("leases/{leaseId:guid}/heartbeat", (Guid leaseId) =>
        {
            if (s.Leases.FirstOrDefault(l => l.Id == leaseId) is not { } lease) return Error(404, $"No lease {leaseId}.");
            if (!s.IsActive(lease)) return Error(410, lease.CheckedIn ? "This lease was checked in." : "This lease has expired.");
            lease.ExpiresAt = s.Now() + s.LeaseLifetime;
            lease.Heartbeats++;
            return Results.NoContent();
        });

        api.MapPost("leases/{leaseId:guid}/checkin", (Guid leaseId) =>
        {
            if (s.Leases.FirstOrDefault(l => l.Id == leaseId) is not { } lease) return Error(404, $"No lease {leaseId}.");
            lease.CheckedIn = true;
            return Results.NoContent();
        });

        api.MapGet("proctoring/identity", () => string.IsNullOrWhiteSpace(s.Student.PhotoUrl)
            ? Error(404, "No identity photo is on file for you. Ask your institute to add one.")
            : Results.Ok(new { photoUrl = s.Student.PhotoUrl }));

        api.MapPost("proctoring/events", (EventBody body) =>
        {
            if (Find(s, body.CourseContentId, null, out _, out _) is { } error) return error;
            s.ProctoringEvents.Add(new(body.CourseContentId, body.ExamAttemptId, body.EventType ?? "", s.Now()));
            return Results.NoContent();
        });

        api.MapPost("exams/{id:int}/attempts", (int id) =>
        {
            if (Find(s, id, "Exam", out _, out var x) is { } error) return error;
            var attempt = new ExamAttempt { Id = Guid.NewGuid(), ContentId = id, Total = x.Questions!.Count };
            s.ExamAttempts.Add(attempt);
            return Results.Ok(new { attemptId = attempt.Id, questions = x.Questions!.Select(q => new { q.Id, q.Text, q.Choices }).ToList() });
        });

        api.MapPost("exams/attempts/{attemptId:guid}/submit", (Guid attemptId, SubmitBody body) =>
        {
            if (s.ExamAttempts.FirstOrDefault(a => a.Id == attemptId) is not { } attempt) return Error(404, $"No exam attempt {attemptId}.");
            if (attempt.Score is not null) return Error(409, "This attempt was already submitted.");
            var questions = s.FindContent(attempt.ContentId)!.Value.Content.Questions!;
            attempt.Score = questions.Count(q => body.Answers?.GetValueOrDefault(q.Id) == q.CorrectChoiceId);
            return Results.Ok(new { score = attempt.Score, total = questions.Count });
        });

        api.MapPost("live-sessions/{id:guid}/zoom/join", (Guid id, HttpContext ctx) =>
        {
            if (LiveSession(s, id) is not { } live) return Error(404, $"No live session {id}.");
            if (live.Platform != "Zoom") return Error(400, $"Live session {id} is on {live.Platform}, not Zoom.");
            s.ZoomJoins.Add(new(id, Device(ctx), s.Now()));
            return Results.Ok(new { s.Zoom.SdkKey, s.Zoom.SdkJwt, live.JoinUrl });
        });

        api.MapPost("live-sessions/{id:guid}/zoom/leave", (Guid id, HttpContext ctx) =>
        {
            if (LiveSession(s, id) is null) return Error(404, $"No live session {id}.");
            s.ZoomLeaves.Add(new(id, Device(ctx), s.Now()));
            return Results.NoContent();
        });
    }

    static LiveSession? LiveSession(BackendState s, Guid id) =>
        s.Courses.SelectMany(c => c.AllContents()).Select(x => x.LiveSessionDetails).FirstOrDefault(l => l?.LiveSessionId == id);
}
