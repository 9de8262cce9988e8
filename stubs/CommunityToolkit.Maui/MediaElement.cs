// Stand-in for CommunityToolkit.Maui's MediaElement: no decoder or screen here, so "playing" means the
// position runs with the clock from where it was started or sought to.
using System.Diagnostics;
using CommunityToolkit.Maui.Core.Primitives;

namespace CommunityToolkit.Maui.Core.Primitives
{
    /// <summary>
    /// Lacks the toolkit's Opening, Buffering and Failed states.
    /// </summary>
    public enum MediaElementState { None, Playing, Paused, Stopped }
}

namespace CommunityToolkit.Maui.Views
{
    public class MediaElement : View
    {
        private readonly Stopwatch _clock = new();
        private TimeSpan _startedAt;
        private string? _source;
        private bool _shouldAutoPlay;

        public string? Source
        {
            get => _source;
            set { _source = value; Stop(); AutoPlay(); }
        }

        public bool ShouldAutoPlay
        {
            get => _shouldAutoPlay;
            set { _shouldAutoPlay = value; AutoPlay(); }
        }

        public MediaElementState CurrentState { get; private set; } = MediaElementState.None;

        /// <summary>
        /// Keeps growing with the clock and has no media end to stop at, unlike the toolkit's,
        /// which stops at the end of the media.
        /// </summary>
        public TimeSpan Position => _startedAt + _clock.Elapsed;

        public void Play()
        {
            if (string.IsNullOrWhiteSpace(_source)) return;
            _clock.Start();
            CurrentState = MediaElementState.Playing;
        }

        public void Stop()
        {
            _clock.Reset();
            _startedAt = TimeSpan.Zero;
            CurrentState = MediaElementState.Stopped;
        }

        public Task SeekTo(TimeSpan position, CancellationToken token = default)
        {
            _startedAt = position;
            if (_clock.IsRunning) _clock.Restart(); else _clock.Reset();
            return Task.CompletedTask;
        }

        private void AutoPlay()
        {
            if (_shouldAutoPlay && CurrentState != MediaElementState.Playing) Play();
        }
    }
}
