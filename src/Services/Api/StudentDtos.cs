/*
 * Plain data classes that ApiClient fills from response bodies and that CourseDetailCache writes
 * back to disk. Unknown JSON keys are ignored and missing ones leave a property at its default:
 * null for reference and nullable types, 0 or false otherwise, so a non-nullable bool or int can't
 * tell an absent key from false or 0. The course cache uses JsonSerializer's default options for
 * both writing and reading, so its files hold PascalCase names and round-trip with the same
 * options.
 */
namespace WelriNix.Maui.Student.Services.Api;

// Shapes of the backend's JSON (camelCase on the wire, matched case-insensitively).

public class MyCourseDto
{
    /// <summary>
    /// The accessId that analytics and lease-status queries take.
    /// </summary>
    public Guid AccessId { get; set; }
    public string CourseId { get; set; } = string.Empty;
    public string? Title { get; set; }
    public bool EnableProctoring { get; set; }
    // "Limited" or "Unlimited"; hours are what the course allows and what the student used.
    public string? WatchtimeType { get; set; }
    public double? WatchTime { get; set; }
    public double? WatchTimeFactor { get; set; }
    public double? TotalAllowedDurationHours { get; set; }
    public string? TotalAllowedDurationFormatted { get; set; }
    public string? OpensType { get; set; }
    public int? Opens { get; set; }
    public int? AccessCount { get; set; }
    public string? DeviceLockingType { get; set; }
    public string? DownloadLockDeviceId { get; set; }
    public string? DownloadLockDeviceName { get; set; }
    public string? DownloadLockStatus { get; set; }
    public bool AllowCasting { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
}

public class StudentCourseDto
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    /// <summary>
    /// Null when the key is missing; this whole object is what CourseDetailCache saves for offline
    /// review.
    /// </summary>
    public List<StudentCourseSectionDto>? Sections { get; set; }
}

public class StudentCourseSectionDto
{
    public string? Title { get; set; }
    public List<StudentCourseContentDto>? Contents { get; set; }
}

public class StudentCourseContentDto
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? ContentType { get; set; }
    public bool EnableProctoring { get; set; }
    /// <summary>
    /// Both details are null when the JSON omits them, so callers must check before reading their
    /// fields.
    /// </summary>
    public LiveSessionDetailsDto? LiveSessionDetails { get; set; }
    public OpenContentDetailsDto? OpenContentDetails { get; set; }
}

public class LiveSessionDetailsDto
{
    /// <summary>
    /// The id that LiveSessionApiService puts in the Zoom join and leave paths.
    /// </summary>
    public Guid LiveSessionId { get; set; }
    public string? Title { get; set; }
    // "Zoom", "YouTube", or any other platform joined in the browser.
    public string? Platform { get; set; }
    public string? JoinUrl { get; set; }
    public string? JoinPasscode { get; set; }
    public string? ZoomMeetingId { get; set; }
    public string? ZoomMeetingPassword { get; set; }
}

public class OpenContentDetailsDto
{
    public string? Name { get; set; }
    // "OpenPdf" previews in the app; anything else is a link.
    public string? MediaType { get; set; }
    public string? DownloadUrl1 { get; set; }
}

public class CoursePlaylistDto
{
    public List<PlaylistSectionDto>? Sections { get; set; }
}

public class PlaylistSectionDto
{
    public List<PlaylistContentDto>? Items { get; set; }
}

public class PlaylistContentDto
{
    /// <summary>
    /// Two ids per item: the service calls in this code all take CourseContentId, not ContentId.
    /// </summary>
    public int CourseContentId { get; set; }
    public int ContentId { get; set; }
    public string? Title { get; set; }
    public string? ContentType { get; set; }
    public double? DurationSeconds { get; set; }
    public double? WatchPercentage { get; set; }
}

public class CourseProgressDto
{
    public double ProgressPercent { get; set; }
}

// What the VOD lease and the playback endpoint both describe about a media item.
public abstract class MediaDetailsDto
{
    public string? Title { get; set; }
    public string? PreviewImageUrl { get; set; }
    public string? CourseId { get; set; }
    public string? CourseTitle { get; set; }
    public string? WatermarkText { get; set; }
    public double? DurationSeconds { get; set; }
    public double? StartPosition { get; set; }
    public double? WatchPercentage { get; set; }
    public string? Format { get; set; }
    public List<string>? Resolutions { get; set; }
    public double? PlaybackSpeedLimit { get; set; }
    public string? QualityLimit { get; set; }
    /// <summary>
    /// The Guid that DeviceLeaseService's heartbeat and check-in calls take.
    /// </summary>
    public Guid? LeaseId { get; set; }
    /// <summary>
    /// Quality name to URL; null when the server sends none.
    /// </summary>
    public Dictionary<string, string>? QualityUrls { get; set; }
    public bool? AllowScreenRecord { get; set; }
}

public class VodUrlsDto : MediaDetailsDto
{
    /// <summary>
    /// These are nullable here but non-nullable in ContentPlaybackDto, so a missing key reads as
    /// null for a lease and as 0 or false for playback.
    /// </summary>
    public int? CourseContentId { get; set; }
    public int? ContentId { get; set; }
    public bool? WatermarkEnabled { get; set; }
    /// <summary>
    /// StreamingUrl and ContentPlaybackDto's StreamUrl bind to different JSON keys.
    /// </summary>
    public string? StreamingUrl { get; set; }
    public string? ContentType { get; set; }
    public bool? IsCompleted { get; set; }
}

/// <summary>
/// Built by AcquireVodLeaseAsync from ApiClient's tuple, never read from JSON.
/// </summary>
public class VodLeaseResult
{
    public bool Success { get; set; }
    public VodUrlsDto? Vod { get; set; }
    public string? Message { get; set; }
}

public class ContentPlaybackDto : MediaDetailsDto
{
    public string? MediaType { get; set; }
    public int CourseContentId { get; set; }
    public int ContentId { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? StreamUrl { get; set; }
    public string? MimeType { get; set; }
    public bool IsCompleted { get; set; }
}

public class LeaseStatusDto
{
    public int MaxDevices { get; set; }
    public int BoundDeviceCount { get; set; }
    public bool IsCurrentDeviceBound { get; set; }
    public DeviceLeaseDto? ActiveLease { get; set; }
}

public class DeviceLeaseDto
{
    public Guid Id { get; set; }
    public string? DeviceName { get; set; }
}

/// <summary>
/// Serves both the paged interaction list and the single watched-seconds reply, of which only
/// WatchedSeconds is used.
/// </summary>
public class InteractionDto
{
    public int CourseContentId { get; set; }
    public double WatchedSeconds { get; set; }
    public int AccessCount { get; set; }
}

/// <summary>
/// Only Items is bound; any paging totals in the reply are ignored.
/// </summary>
public class PagedResult<T>
{
    public List<T>? Items { get; set; }
}

public class ProctoringIdentityDto
{
    public string? PhotoUrl { get; set; }
}

public class ExamAttemptDto
{
    /// <summary>
    /// Passed to SubmitAttemptAsync and to ProctoringMonitor.SetExamAttemptId so reports carry the
    /// attempt.
    /// </summary>
    public Guid AttemptId { get; set; }
    public List<ExamQuestionDto>? Questions { get; set; }
}

public class ExamQuestionDto
{
    /// <summary>
    /// Becomes a key in the answers map, with the chosen ExamChoiceDto.Id as its value.
    /// </summary>
    public int Id { get; set; }
    public string? Text { get; set; }
    public List<ExamChoiceDto>? Choices { get; set; }
}

public class ExamChoiceDto
{
    public int Id { get; set; }
    public string? Text { get; set; }
}

public class ExamResultDto
{
    /// <summary>
    /// Score out of Total, as the server counts them.
    /// </summary>
    public int Score { get; set; }
    public int Total { get; set; }
}

public class ZoomJoinDto
{
    /// <summary>
    /// SdkKey and SdkJwt go to ZoomCredentials.ResolveAsync, which needs both to be non-blank.
    /// </summary>
    public string? SdkKey { get; set; }
    public string? SdkJwt { get; set; }
    public string? JoinUrl { get; set; }
}
