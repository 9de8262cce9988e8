/*
 * Runs the student app end to end on the Phone host, one fresh phone per test. A test may first
 * seed the backend state under its Lock, then taps, types, changes the width or connectivity and
 * answers dialogs. It then checks the rendered screen text, the URLs handed to the browser, or
 * records the app left in the backend state. Work the app finishes after a tap has returned is
 * polled with EventuallyAsync. Environment variables a test sets are cleared in finally blocks, so
 * later tests in the same process never see them.
 */
using WelriNix.Maui.Student.Backend;
using WelriNix.Maui.Student.PhoneHost;
using Xunit;

// The app's statics (the platform hooks, the signed-in user) are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriNix.Maui.Student.Tests;

// Each test starts the app as MauiProgram joins it, on the phone host stand-in against a new backend
// stand-in, and uses it as a student would: taps, typing, dialogs answered.
public class StudentAppTests
{
    private const string LawCourse = "Constitutional Law Essentials";
    private const string EvidenceCourse = "Law of Evidence Live";
    private const string LawVideo = "Preamble and Basic Structure";
    /// <summary>
    /// The access id the tests pair with the law course's content ids (101 video, 102 audio, 103
    /// PDF) when reading or seeding per-content counters in the backend state.
    /// </summary>
    private static readonly Guid LawAccess = Guid.Parse("11111111-1111-1111-1111-111111111111");

    /// <summary>
    /// Every signed-in test uses this one student, and the video test expects the same name back as
    /// the watermark.
    /// </summary>
    private static Task<Phone> StartAsync() => Phone.StartAsync(student: "Ravi Menon");

    private static async Task<Phone> OpenCourseAsync(string course)
    {
        var phone = await StartAsync();
        await phone.TapAsync(course);
        // Waits for the lesson count line (for example "4 lessons"), so the taps that follow hit a
        // loaded list rather than a page still fetching.
        await phone.WaitForAsync("lessons");
        return phone;
    }

    // Work the app hands to the backend without showing it (heartbeats, reports) is read there.
    private static async Task EventuallyAsync(Func<bool> done)
    {
        // Polls every 100 ms, up to 100 times (about ten seconds), then asserts once more, so a
        // timeout fails on the final value.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task Start_ShowsTheSignInPageWithoutAProfile_AndTheCoursesWhenSignedIn()
    {
        // The guest phone is disposed at the end of this statement, before the signed-in phone
        // starts, because the platform hooks follow the phone started last.
        await using (var guest = await Phone.StartAsync())
            Assert.Equal("Sign in", guest.CurrentPage.Title);

        await using var phone = await StartAsync();
        Assert.Contains(LawCourse, phone.Screen());
        Assert.Contains(EvidenceCourse, phone.Screen());
    }

    [Fact]
    public async Task Footer_SectionLinkReachesTheMainPage_AndLegalLinkOpensItsUrl()
    {
        await using var phone = await StartAsync();
        Assert.DoesNotContain("Store", phone.Screen());
        await phone.TapAsync("Schedule");
        await phone.TapAsync("Terms of Use");
        // The order matters: the section link's URL is recorded first, then the legal page's.
        Assert.Equal(["https://portal.harborlane.example/schedule", "https://www.harborlane.example/terms-and-conditions"], phone.OpenedUrls);
    }

    [Fact]
    public async Task CoursePlayer_RendersSectionsWithTheirCountsAndTheLessonCount()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        var screen = phone.Screen();
        Assert.Contains("4 lessons", screen);
        // The section title and its per-type counts appear on consecutive lines of the screen
        // text.
        Assert.Contains("Foundations\n1 Video · 1 Audio · 1 PDF", screen);
        Assert.Contains("Assessment\n1 Exam", screen);
        Assert.Contains("Progress 0%", screen);
    }

    [Fact]
    public async Task CoursePlayer_Offline_ShowsTheSavedCopyWithTheBanner_OrTheErrorWithoutOne()
    {
        await using var phone = await StartAsync();
        await phone.SetOnlineAsync(false);
        await phone.TapAsync(EvidenceCourse);
        // The first offline open has no saved copy yet, so only the error shows. Opening the
        // course once while online leaves a copy, and the later offline open shows that copy under
        // the banner.
        await phone.WaitForAsync("Couldn't reach the server");

        await phone.BackAsync();
        await phone.SetOnlineAsync(true);
        await phone.TapAsync(EvidenceCourse);
        await phone.BackAsync();
        await phone.SetOnlineAsync(false);
        await phone.TapAsync(EvidenceCourse);
        await phone.WaitForAsync("You're offline");
        Assert.Contains("Weekly Doubt Clearing", phone.Screen());
    }

    [Fact]
    public async Task SearchAndFilter_NarrowTheList_AndClearRestoresIt()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        await phone.TypeAsync("podcast");
        Assert.DoesNotContain(LawVideo, phone.Screen());
        Assert.Contains("Landmark Judgments Podcast", phone.Screen());
        await phone.TapAsync("Clear");
        Assert.Contains(LawVideo, phone.Screen());

        await phone.TapAsync("All");
        // The filter button is labelled with the current filter ("All"), and tapping it opens a
        // choice dialog that the next answer closes.
        Assert.Equal("Filter by type", phone.Dialog?.Title);
        await phone.AnswerAsync("PDF");
        Assert.DoesNotContain(LawVideo, phone.Screen());
        Assert.Contains("Article Notes", phone.Screen());
        // The search and the PDF filter apply together, and "podcast" matches no PDF lesson, so
        // the empty-list text shows.
        await phone.TypeAsync("podcast");
        Assert.Contains("No lessons match", phone.Screen());
    }

    [Fact]
    public async Task Layout_FollowsTheWidth_TheContentsToggleAndTheTabs()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        var body = phone.CurrentPage.FindByName<Grid>("BodyGrid");
        await phone.SetWidthAsync(600);
        // At 600 wide the body grid falls back to a single column. At 1400 it has at least two,
        // and the second is a fixed 740.
        Assert.Single(body.ColumnDefinitions);
        await phone.SetWidthAsync(1400);
        Assert.Equal(740, body.ColumnDefinitions[1].Width.Value);

        await phone.TapAsync("Contents");
        Assert.DoesNotContain(LawVideo, phone.Screen());
        await phone.TapAsync("Contents");
        Assert.Contains(LawVideo, phone.Screen());

        await phone.TapAsync("Details");
        Assert.Contains("Opens: 3 per lesson", phone.Screen());
        Assert.DoesNotContain("landmark judgments.", phone.Screen());
    }

    [Fact]
    public async Task Video_TakesALease_PlaysWithTheWatermark_Heartbeats_AndReportsWatchedTime()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        await phone.TapAsync(LawVideo);
        Assert.Contains("[media: https://media.harborlane.example/vod/101/master.m3u8]", phone.Screen());
        Assert.Contains("Ravi Menon", phone.Screen());
        // Opening the video must take exactly one lease. The lease object is kept so its heartbeat
        // count can be read later.
        var lease = Assert.Single(phone.Backend.State.Leases);

        await Task.Delay(1100);
        // Ticks every running timer at once instead of waiting out their intervals. The heartbeat
        // then reaches the backend off the UI thread, so it is polled for rather than asserted at
        // once.
        phone.FireTimers();
        await EventuallyAsync(() => lease.Heartbeats == 1);
        await phone.TapAsync("Close");
        // Watched time is reported only after the player is closed, and it arrives asynchronously.
        await EventuallyAsync(() => phone.Backend.State.Watched(LawAccess, 101) > 0);
    }

    [Fact]
    public async Task Audio_PlaysItsStream_AndCountsAnOpen()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        await phone.TapAsync("Landmark Judgments Podcast");
        Assert.Contains("[media: https://media.harborlane.example/audio/102.mp3]", phone.Screen());
        // Unlike the heartbeat, the audio open is already counted by the time the tap returns, so
        // it is asserted without polling.
        Assert.Equal(1, phone.Backend.State.OpenCount(LawAccess, 102));
    }

    [Fact]
    public async Task Pdf_TakesTheLock_DownloadsMarksAndOpensIt_ThenOpensOfflineFromTheSavedCopy()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        await phone.TapAsync("Article Notes");
        Assert.Matches(@"\[web: file://\S+/103\.pdf\]", phone.Screen());
        Assert.Contains("Downloaded", phone.Screen());
        // The first download records this course's lock, keyed "law-101", in the backend.
        Assert.True(phone.Backend.State.DownloadLocks.ContainsKey("law-101"));

        await phone.SetOnlineAsync(false);
        await phone.TapAsync("Landmark Judgments Podcast");
        // Offline, the streamed audio is refused, but the PDF still opens because a local copy was
        // saved by the earlier download.
        Assert.Contains("No internet connection", phone.Screen());
        await phone.TapAsync("Article Notes");
        Assert.Matches(@"\[web: file://\S+/103\.pdf\]", phone.Screen());
    }

    [Fact]
    public async Task Live_JoinsZoomAndReportsTheLeave_OpensYouTubeInTheApp_AndOthersInTheBrowser()
    {
        await using var phone = await OpenCourseAsync(EvidenceCourse);
        await phone.TapAsync("Weekly Doubt Clearing");
        Assert.Contains("Meeting 8123456789", phone.Screen());
        await phone.TapAsync("Leave");
        await EventuallyAsync(() => phone.Backend.State.ZoomLeaves.Count == 1);

        await phone.TapAsync("Evidence Act Live Lecture");
        Assert.Contains("[web: https://www.youtube.com/embed/Lv9xK2mQp0A?autoplay=1]", phone.Screen());
        await phone.BackAsync();
        await phone.TapAsync("Mentor Hour");
        Assert.Contains("https://meet.example/abc-defg-hij", phone.OpenedUrls);
    }

    [Fact]
    public async Task ProctoredExam_HandsTheAttemptToTheMonitor_AndScoresOnSubmit()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        await phone.TapAsync("Foundations Quiz");
        await phone.TapAsync("Start");
        var attempt = Assert.Single(phone.Backend.State.ExamAttempts);
        try
        {
            // The screen-sharing flag is set only after the attempt has started, and the test
            // waits for a proctoring event tied to that attempt's id.
            Environment.SetEnvironmentVariable("STUDENT_SCREEN_SHARING", "1");
            await EventuallyAsync(() => phone.Backend.State.ProctoringEvents.Any(e => e.ExamAttemptId == attempt.Id));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUDENT_SCREEN_SHARING", null);
        }

        await phone.TapAsync("Submit");
        // Nothing was answered, so the submission scores 0 of the exam's 2 questions.
        Assert.Contains("Your score: 0 of 2", phone.Screen());
    }

    [Fact]
    public async Task OpenContent_PreviewsOpenPdf_PlaysYouTubeLinks_AndOpensOthersInTheBrowser()
    {
        await using var phone = await OpenCourseAsync(EvidenceCourse);
        await phone.TapAsync("Bare Act Reader");
        Assert.Contains("[web: https://drive.google.com/file/d/1AbCdEfGhIjK/preview]", phone.Screen());

        await phone.TapAsync("Hearsay Explained");
        Assert.Contains("[web: https://www.youtube.com/embed/Qm3Zx8Lr5Tw?autoplay=1]", phone.Screen());
        await phone.BackAsync();
        await phone.TapAsync("Reading List");
        Assert.Contains("https://www.harborlane.example/reading-list", phone.OpenedUrls);
    }

    [Fact]
    public async Task DownloadLockOfAnotherDevice_RefusesTheDownload_ThenBlocksTheCourseOnThisDevice()
    {
        await using var phone = await OpenCourseAsync(LawCourse);
        // Seeded under the state's Lock because the backend reads the same state while the app is
        // running.
        lock (phone.Backend.State.Lock) phone.Backend.State.DownloadLocks["law-101"] = "other-tablet";
        await phone.TapAsync("Article Notes");
        Assert.Contains("locked to device other-tablet", phone.Screen());

        await phone.TapAsync(LawVideo);
        // Once this device is refused the lock, even a streamed lesson is blocked, with a dialog
        // instead of screen text.
        Assert.Equal("Course locked to another device", phone.Dialog?.Title);
    }

    [Theory]
    [InlineData("watch time over", LawVideo, "Watch time used up")]
    [InlineData("opens over", LawVideo, "Opens used up")]
    [InlineData("opens over past fifty interactions", LawVideo, "Opens used up")]
    [InlineData("no connection", LawVideo, "No internet connection")]
    [InlineData("seats full", LawVideo, "(1 of 1 devices in use)")]
    [InlineData("no photo", "Foundations Quiz", "This content requires proctoring")]
    [InlineData("allowance used", LawVideo, "You've reached the allowed watch time for this content.")]
    [InlineData("second screen", LawVideo, "extended or mirrored screen")]
    public async Task Gate_RefusesTheLesson(string gate, string lesson, string expected)
    {
        await using var phone = await StartAsync();
        var state = phone.Backend.State;
        lock (state.Lock)
        {
            // 10 * 3600 = 36000 seconds, seeded on the audio (102) even though the video (101) is
            // the lesson tapped. The test still expects the watch-time refusal.
            if (gate == "watch time over") state.WatchedSeconds[(LawAccess, 102)] = 10 * 3600;
            // Three opens match the "Opens: 3 per lesson" limit the details tab shows, so the next
            // open is refused.
            if (gate.StartsWith("opens over")) state.Opens[(LawAccess, 101)] = 3;
            if (gate == "opens over past fifty interactions")
            {
                // Fifty opened contents ahead of the video put its interaction on the second page.
                var warmUps = Enumerable.Range(901, 50).Select(id => new Content(id, $"Warm-up {id}", "Video", false, 60, null, null, null, null)).ToList();
                state.Courses[0].Sections.Insert(0, new("Warm-ups", warmUps));
                foreach (var content in warmUps) state.Opens[(LawAccess, content.Id)] = 1;
            }
            // A second device bound to the same access fills the single seat, giving "1 of 1
            // devices in use".
            if (gate == "seats full") state.Bound(LawAccess).Add("other-phone");
            if (gate == "no photo") state.Student.PhotoUrl = null;
            // 1200 seconds, that is twenty minutes, already watched on the video itself.
            if (gate == "allowance used") state.WatchedSeconds[(LawAccess, 101)] = 1200;
        }
        await phone.TapAsync(LawCourse);
        await phone.WaitForAsync("lessons");
        // Goes offline only after the course list has loaded, so the lesson is on screen and only
        // the tap itself meets the missing connection.
        if (gate == "no connection") await phone.SetOnlineAsync(false);
        try
        {
            // The display count is raised only around the tap and is always cleared afterwards,
            // even when the tap throws.
            if (gate == "second screen") Environment.SetEnvironmentVariable("STUDENT_DISPLAY_COUNT", "2");
            await phone.TapAsync(lesson);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUDENT_DISPLAY_COUNT", null);
        }
        Assert.Contains(expected, phone.Screen());
    }
}
