/*
 * Stand-in for the FFME media element package (Unosquare.FFME.Windows), which no registry here
 * serves. It keeps the names the program calls and hands playback to WPF's own MediaElement, so
 * it plays what Windows' codecs play rather than everything FFmpeg decodes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Unosquare.FFME.Common;

namespace Unosquare.FFME
{
    public static class Library
    {
        /// <summary>
        /// Kept for the program to set; the inner player does not load FFmpeg's libraries.
        /// </summary>
        public static string FFmpegDirectory { get; set; } = string.Empty;
    }

    public class MediaElement : Decorator
    {
        private readonly System.Windows.Controls.MediaElement _player = new()
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            ScrubbingEnabled = true
        };
        private TaskCompletionSource<bool>? _opening;

        public event EventHandler<MediaOpenedEventArgs>? MediaOpened;
        public event EventHandler<MediaFailedEventArgs>? MediaFailed;
        public event EventHandler? MediaEnded;

        public MediaElement()
        {
            Child = _player;
            _player.MediaOpened += (_, _) =>
            {
                _opening?.TrySetResult(true);
                MediaOpened?.Invoke(this, new MediaOpenedEventArgs());
            };
            _player.MediaFailed += (_, e) =>
            {
                _opening?.TrySetResult(false);
                MediaFailed?.Invoke(this, new MediaFailedEventArgs(e.ErrorException));
            };
            _player.MediaEnded += (_, _) => MediaEnded?.Invoke(this, EventArgs.Empty);
        }

        public Uri? Source => _player.Source;

        public TimeSpan Position
        {
            get => _player.Position;
            set => _player.Position = value;
        }

        public TimeSpan? NaturalDuration => _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : null;
        public int NaturalVideoWidth => _player.NaturalVideoWidth;
        public int NaturalVideoHeight => _player.NaturalVideoHeight;

        /// <summary>
        /// Completes once the inner player has opened the media or failed; with manual loading
        /// the media opens on the first Pause.
        /// </summary>
        public Task<bool> Open(Uri source)
        {
            _opening = new TaskCompletionSource<bool>();
            _player.Close();
            _player.Source = source;
            _player.Pause();
            return _opening.Task;
        }

        public Task<bool> Close()
        {
            _player.Close();
            _player.Source = null;
            return Task.FromResult(true);
        }

        public Task<bool> Play()
        {
            _player.Play();
            return Task.FromResult(true);
        }

        public Task<bool> Pause()
        {
            _player.Pause();
            return Task.FromResult(true);
        }

        public Task<bool> Stop()
        {
            _player.Stop();
            return Task.FromResult(true);
        }
    }
}

namespace Unosquare.FFME.Common
{
    public class MediaOpenedEventArgs : EventArgs
    {
    }

    public class MediaFailedEventArgs : EventArgs
    {
        public MediaFailedEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }

        public Exception ErrorException { get; }
    }
}
