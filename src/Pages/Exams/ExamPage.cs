/*
 * Runs one exam attempt on its own page. On first appearance it checks the display, starts the
 * monitor, asks the server for an attempt, reports the attempt id through the callback and lists
 * the questions. Choices are kept in memory, from question id to choice id, until Submit sends
 * them. A failed submit re-enables the button and keeps the answers; a successful one stops the
 * monitor and shows the score.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages.Exams;

// One exam attempt: the questions with their choices, then the score. A proctored exam keeps its
// monitor running while this page is open and stops it once the answers are in.
public class ExamPage : ContentPage
{
    private readonly int _courseContentId;
    private readonly ProctoringMonitor? _monitor;
    private readonly Action<Guid> _onAttemptStarted;
    private readonly bool _allowCasting;
    private readonly ExamApiService _examApi = new();
    /// <summary>
    /// Holds one choice per question; choosing again overwrites it.
    /// </summary>
    private readonly Dictionary<int, int> _answers = new();
    private readonly VerticalStackLayout _body = new() { Padding = 16, Spacing = 10 };
    private bool _started;

    public ExamPage(int courseContentId, ProctoringMonitor? monitor, Action<Guid> onAttemptStarted, bool allowCasting)
    {
        _courseContentId = courseContentId;
        _monitor = monitor;
        _onAttemptStarted = onAttemptStarted;
        _allowCasting = allowCasting;
        Title = "Exam";
        Content = new ScrollView { Content = _body };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Setup runs once, so coming back to this page doesn't start another attempt.
        if (_started) return;
        _started = true;

        // With a display restriction the monitor isn't started and no attempt is created.
        if (DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowCasting) is { } reason)
        {
            ShowMessage(reason);
            return;
        }
        _monitor?.Start();
        ShowMessage("Starting the exam…");
        var (success, message, attempt) = await _examApi.StartAttemptAsync(_courseContentId);
        if (!success || attempt is null)
        {
            ShowMessage(message ?? "Couldn't start this exam. Please try again.");
            return;
        }
        _onAttemptStarted(attempt.AttemptId);
        ShowQuestions(attempt);
    }

    private void ShowMessage(string text)
    {
        _body.Children.Clear();
        _body.Children.Add(new Label { Text = text });
    }

    private void ShowQuestions(ExamAttemptDto attempt)
    {
        _body.Children.Clear();
        var questions = attempt.Questions ?? new List<ExamQuestionDto>();
        // The numbering is 1-based for display.
        foreach (var (question, index) in questions.Select((q, i) => (q, i + 1)))
        {
            _body.Children.Add(new Label { Text = $"{index}. {question.Text}", FontAttributes = FontAttributes.Bold });
            var choiceButtons = new List<Button>();
            foreach (var choice in question.Choices ?? new List<ExamChoiceDto>())
            {
                var button = new Button { Text = choice.Text };
                button.Clicked += (_, _) =>
                {
                    _answers[question.Id] = choice.Id;
                    // The chosen answer is marked in its text, so it shows on any screen.
                    foreach (var b in choiceButtons) b.Text = b.Text!.TrimStart('•', ' ');
                    button.Text = $"• {choice.Text}";
                };
                choiceButtons.Add(button);
                _body.Children.Add(button);
            }
        }

        var submit = new Button { Text = "Submit" };
        submit.Clicked += async (_, _) =>
        {
            // Disabled while the answers are sent, so a second tap can't submit them twice.
            submit.IsEnabled = false;
            var (success, message, result) = await _examApi.SubmitAttemptAsync(attempt.AttemptId, _answers);
            if (!success || result is null)
            {
                submit.IsEnabled = true;
                await DisplayAlertAsync("Exam", message ?? "Couldn't submit your answers. Please try again.", "OK");
                return;
            }
            _monitor?.Stop();
            ShowMessage($"Your score: {result.Score} of {result.Total}");
        };
        _body.Children.Add(submit);
    }
}
