using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Services.Vision;

// Watches the display while a proctored content is open and reports each second screen or screen
// share it sees, with the exam attempt once one has started, so the proctor can review it.
public class ProctoringMonitor(int courseContentId, ProctoringApiService api)
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    private CancellationTokenSource? _running;
    private Guid? _examAttemptId;

    public void SetExamAttemptId(Guid attemptId) => _examAttemptId = attemptId;

    public void Start()
    {
        if (_running != null) return;
        var running = _running = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(CheckInterval);
            try
            {
                do
                {
                    if (SecondScreenDetection.IsSecondScreenActive())
                        await api.ReportEventAsync(courseContentId, _examAttemptId, "SecondScreen");
                    if (ScreenShareDetection.IsScreenSharingActive())
                        await api.ReportEventAsync(courseContentId, _examAttemptId, "ScreenSharing");
                }
                while (await timer.WaitForNextTickAsync(running.Token));
            }
            catch (OperationCanceledException)
            {
                // Stopped.
            }
        });
    }

    public void Stop()
    {
        _running?.Cancel();
        _running = null;
    }
}
