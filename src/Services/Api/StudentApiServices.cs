/*
 * Typed wrappers over the student REST endpoints, grouped by area, each turning one call into an
 * ApiClient request with a fixed path and, for writes, an anonymous JSON body. Every method passes
 * on ApiClient's tuple of success, server message and parsed body, so a failed or unreachable call
 * gives false, a message and a null value instead of throwing. String course ids are escaped
 * before entering a path, while int and Guid ids are interpolated as they are.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class StudentCourseApiService
{
    public Task<(bool, string?, List<MyCourseDto>?)> GetMyCoursesAsync() =>
        ApiClient.SendAsync<List<MyCourseDto>>(HttpMethod.Get, "api/student/courses");

    /// <summary>
    /// Escaping keeps a course id holding "/" or "?" as one path segment, e.g. "a/b" becomes
    /// "a%2Fb".
    /// </summary>
    public Task<(bool, string?, StudentCourseDto?)> GetCourseDetailAsync(string courseId) =>
        ApiClient.SendAsync<StudentCourseDto>(HttpMethod.Get, $"api/student/courses/{Uri.EscapeDataString(courseId)}");

    public Task<(bool, string?, CoursePlaylistDto?)> GetCoursePlaylistAsync(string courseId) =>
        ApiClient.SendAsync<CoursePlaylistDto>(HttpMethod.Get, $"api/student/courses/{Uri.EscapeDataString(courseId)}/playlist");

    public Task<(bool, string?, CourseProgressDto?)> GetCourseProgressAsync(string courseId) =>
        ApiClient.SendAsync<CourseProgressDto>(HttpMethod.Get, $"api/student/courses/{Uri.EscapeDataString(courseId)}/progress");

    // Takes a device lease for one video; the server refuses when this device has no seat.
    public async Task<VodLeaseResult> AcquireVodLeaseAsync(int courseContentId)
    {
        var (ok, message, vod) = await ApiClient.SendAsync<VodUrlsDto>(HttpMethod.Post, $"api/student/contents/{courseContentId}/vod-lease");
        // The lease fields ride in the returned VodUrlsDto; on failure Vod is null and Message
        // carries the server's text or the connection message.
        return new VodLeaseResult { Success = ok, Vod = vod, Message = message };
    }

    public Task<(bool, string?, ContentPlaybackDto?)> GetContentPlaybackAsync(int courseContentId) =>
        ApiClient.SendAsync<ContentPlaybackDto>(HttpMethod.Get, $"api/student/contents/{courseContentId}/playback");
}

public class AnalyticsApiService
{
    /// <summary>
    /// A null courseContentId interpolates as empty text, so the query then carries
    /// "courseContentId=" with no value; Guids print in their hyphenated form.
    /// </summary>
    public Task<(bool, string?, PagedResult<InteractionDto>?)> GetMyInteractionsAsync(Guid accessId, int? courseContentId, int page, int pageSize) =>
        ApiClient.SendAsync<PagedResult<InteractionDto>>(HttpMethod.Get,
            $"api/student/analytics/interactions?accessId={accessId}&courseContentId={courseContentId}&page={page}&pageSize={pageSize}");

    public async Task<(bool, string?, double?)> GetContentWatchedSecondsAsync(Guid accessId, int courseContentId)
    {
        var (ok, message, watched) = await ApiClient.SendAsync<InteractionDto>(HttpMethod.Get,
            $"api/student/analytics/watched-seconds?accessId={accessId}&courseContentId={courseContentId}");
        // Only WatchedSeconds is passed on; it is null when the call fails or the success has no
        // body.
        return (ok, message, watched?.WatchedSeconds);
    }

    public async Task<(bool, string?)> RecordWatchedSecondsAsync(Guid accessId, string courseId, int courseContentId, double watchedSeconds)
    {
        // JsonContent writes the anonymous object with web defaults, so the keys go out camelCase,
        // e.g. "watchedSeconds"; any reply body is parsed as object only to be dropped.
        var (ok, message, _) = await ApiClient.SendAsync<object>(HttpMethod.Post, "api/student/analytics/watch",
            new { accessId, courseId, courseContentId, watchedSeconds });
        return (ok, message);
    }
}

public class DeviceLeaseService
{
    public Task<(bool, string?, LeaseStatusDto?)> GetLeaseStatusAsync(Guid accessId) =>
        ApiClient.SendAsync<LeaseStatusDto>(HttpMethod.Get, $"api/student/leases/status?accessId={accessId}");

    public async Task<(bool, string?)> HeartbeatAsync(Guid leaseId)
    {
        // No request body is sent; only the success flag and message matter to the caller.
        var (ok, message, _) = await ApiClient.SendAsync<object>(HttpMethod.Post, $"api/student/leases/{leaseId}/heartbeat");
        return (ok, message);
    }

    public async Task<(bool, string?)> CheckinAsync(Guid leaseId)
    {
        var (ok, message, _) = await ApiClient.SendAsync<object>(HttpMethod.Post, $"api/student/leases/{leaseId}/checkin");
        return (ok, message);
    }
}

/// <summary>
/// SetDownloadLockAsync uses SendForStatusAsync because SendAsync folds a 409 into a plain false.
/// </summary>
public class DrmApiService
{
    // (locked, conflict, reason): a conflict means another device holds the course's lock.
    public async Task<(bool, bool, string?)> SetDownloadLockAsync(string courseId, string action)
    {
        var (status, message, _) = await ApiClient.SendForStatusAsync<object>(HttpMethod.Post,
            $"api/student/courses/{Uri.EscapeDataString(courseId)}/download-lock", new { action });
        // A 409 gives (false, true, message); status 0 for an unreachable server and any other
        // error give (false, false, message).
        return (status is >= 200 and < 300, status == 409, message);
    }

    /// <summary>
    /// A null watermark goes out as an empty "watermark=" value; asking for byte[] makes ApiClient
    /// return the raw body without JSON parsing.
    /// </summary>
    public Task<(bool, string?, byte[]?)> DownloadContentAsync(int courseContentId, string? watermark) =>
        ApiClient.SendAsync<byte[]>(HttpMethod.Get,
            $"api/student/contents/{courseContentId}/download?watermark={Uri.EscapeDataString(watermark ?? string.Empty)}");
}

public class ProctoringApiService
{
    public Task<(bool, string?, ProctoringIdentityDto?)> GetProctoringIdentityAsync() =>
        ApiClient.SendAsync<ProctoringIdentityDto>(HttpMethod.Get, "api/student/proctoring/identity");

    public async Task<(bool, string?)> ReportEventAsync(int courseContentId, Guid? examAttemptId, string eventType)
    {
        var (ok, message, _) = await ApiClient.SendAsync<object>(HttpMethod.Post, "api/student/proctoring/events",
            new { courseContentId, examAttemptId, eventType });
        return (ok, message);
    }
}

/// <summary>
/// Submitted answers serialize as a JSON object whose keys are the question ids written as strings,
/// e.g. {"answers":{"12":3}}.
/// </summary>
public class ExamApiService
{
    public Task<(bool, string?, ExamAttemptDto?)> StartAttemptAsync(int courseContentId) =>
        ApiClient.SendAsync<ExamAttemptDto>(HttpMethod.Post, $"api/student/exams/{courseContentId}/attempts");

    // answers: question id -> chosen choice id.
    public Task<(bool, string?, ExamResultDto?)> SubmitAttemptAsync(Guid attemptId, Dictionary<int, int> answers) =>
        ApiClient.SendAsync<ExamResultDto>(HttpMethod.Post, $"api/student/exams/attempts/{attemptId}/submit", new { answers });
}

public class LiveSessionApiService
{
    // Null when the server can't give the join data.
    public async Task<ZoomJoinDto?> ZoomJoinAsync(Guid liveSessionId)
    {
        // The success flag and message are dropped, so a failure only shows as a null result.
        var (_, _, join) = await ApiClient.SendAsync<ZoomJoinDto>(HttpMethod.Post, $"api/student/live-sessions/{liveSessionId}/zoom/join");
        return join;
    }

    /// <summary>
    /// The result is awaited and ignored; a failed leave raises nothing to the caller.
    /// </summary>
    public async Task ZoomLeaveAsync(Guid liveSessionId) =>
        await ApiClient.SendAsync<object>(HttpMethod.Post, $"api/student/live-sessions/{liveSessionId}/zoom/leave");
}
