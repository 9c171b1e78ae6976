/*
 * Hosts the whole trimming workflow: a video is loaded and probed through the FFmpeg wrapper,
 * ranges are marked on a hand-drawn timeline, optionally snapped to keyframes, and exported
 * through the render engine with an optional crop rectangle. The timeline and crop canvases have
 * their own mouse handlers. These write to shared fields such as _currentTime, the pending range
 * in _trimStartTime and _trimEndTime (with -1 meaning unset) and the committed _sections list, and
 * every change ends with DrawTimeline, which rebuilds the canvas from those fields. A 50 ms timer
 * keeps _currentTime in step with the FFME player while it plays and enforces the section-only
 * preview. Export gathers sections, metadata, keyframes and crop and passes them to
 * RenderSectionsAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SuperFastVideoTrimmer.Core;
using SuperFastVideoTrimmer.Core.Models;
using Unosquare.FFME.Common;

namespace SuperFastVideoTrimmer.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor. It may be repointed to bare executable names there, and the
        /// same instance is shared with the render engine and the FFmpeg-missing dialog, so the
        /// dialog and the engine see one set of paths.
        /// </summary>
        private readonly FFmpegWrapper _ffmpeg;
        /// <summary>
        /// Used in two roles: AnalyzeSection classifies sections for the list colours and the
        /// encode-mode label, and RenderSectionsAsync performs the export.
        /// </summary>
        private readonly SmartRenderEngine _engine;
        /// <summary>
        /// Runs only while playback is active; it is started in TogglePlayback and stopped on
        /// pause, stop, media end, close and when the section-only preview runs out of sections.
        /// </summary>
        private readonly DispatcherTimer _playbackTimer;

        /// <summary>
        /// Path of the loaded file; null means no video is open. UpdateStatusLabel uses it to pick
        /// between the ready and loaded messages.
        /// </summary>
        private string? _currentVideoPath;
        /// <summary>
        /// Both _metadata and _keyframes must be non-null for adding sections and for export.
        /// LoadVideo sets them and OnCloseVideo clears them.
        /// </summary>
        private VideoMetadata? _metadata;
        /// <summary>
        /// Keyframe timestamps of the loaded video, drawn as markers and used for snapping and for
        /// the lossless/partial classification. It is null when no video is open.
        /// </summary>
        private KeyframeInfo? _keyframes;
        /// <summary>
        /// Committed ranges in list order, which is the order shown in the list and passed to
        /// export. OnAddSection keeps them from overlapping, though ranges that only touch are
        /// allowed. Each Order is renumbered to match its list index after a removal or a reorder.
        /// </summary>
        private List<TrimSection> _sections = new List<TrimSection>();
        /// <summary>
        /// Playhead position in seconds. It is set by hand from mouse, keyboard and timer handlers
        /// rather than bound to the player, so each handler that changes it also seeks the player
        /// and refreshes the label.
        /// </summary>
        private double _currentTime;
        /// <summary>
        /// Length in seconds from GetDurationAsync. Zero means no video. It is the divisor in every
        /// time-to-pixel conversion, which is why the timeline handlers return early when it is not
        /// positive.
        /// </summary>
        private double _duration;
        /// <summary>
        /// The pending, uncommitted range. Either end may be -1, meaning unset; consumers read an
        /// unset start as 0 and an unset end as _duration.
        /// </summary>
        private double _trimStartTime = -1;
        private double _trimEndTime = -1;
        /// <summary>
        /// Interaction mode of the current timeline drag. OnTimelineMouseDown sets at most one of
        /// these four flags to true, OnTimelineMouseMove branches on them, and OnTimelineMouseUp
        /// clears them.
        /// </summary>
        private bool _isDraggingTimeline;
        private bool _isSelectingRange;
        private bool _isDraggingStartHandle;
        private bool _isDraggingEndHandle;
        /// <summary>
        /// Anchor of a range selection: the snapped time where the press happened. It decides the
        /// drag direction and the limits set by the neighbouring sections.
        /// </summary>
        private double _dragStartTime;
        /// <summary>
        /// Tracks whether playback is running. TogglePlayback reads it to choose between pausing
        /// and playing.
        /// </summary>
        private bool _isPlaying;
        private bool _isJapanese;
        /// <summary>
        /// Crop rectangle in source video pixels, not in screen units. It stays null until a drag
        /// of more than 5 display pixels in each direction finishes, and it is cleared when crop
        /// mode is turned off or a video is loaded.
        /// </summary>
        private CropInfo? _cropInfo;
        /// <summary>
        /// Mirrors the crop toggle. When set it overrides the encode label and makes export require
        /// _cropInfo.
        /// </summary>
        private bool _isCropMode;
        /// <summary>
        /// True between a crop mouse-down and mouse-up, whichever mode was chosen. It switches
        /// OnCropMouseMove from updating the cursor to changing the rectangle.
        /// </summary>
        private bool _isDraggingCrop;
        private System.Windows.Point _cropStart;
        /// <summary>
        /// Backing collection for SectionList. It is cleared and refilled in place, so ItemsSource
        /// is set to null before each rebuild.
        /// </summary>
        private List<SectionDisplayItem> _displayItems = new List<SectionDisplayItem>();

        /// <summary>
        /// Crop gesture chosen at mouse-down by GetCropDragMode from where the pointer sits
        /// relative to the existing rectangle. It decides how later moves change the rectangle.
        /// </summary>
        private enum CropDragMode
        {
            None,
            Create,
            Move,
            ResizeLeft,
            ResizeRight,
            ResizeTop,
            ResizeBottom,
            ResizeTopLeft,
            ResizeTopRight,
            ResizeBottomLeft,
            ResizeBottomRight
        }

        /// <summary>
        /// Reset to None on crop mouse-up; while a drag runs it holds the mode chosen at
        /// mouse-down.
        /// </summary>
        private CropDragMode _cropDragMode = CropDragMode.None;
        /// <summary>
        /// Last clamped pointer position. Move and resize apply only the delta since this point, so
        /// the rectangle changes step by step instead of being recomputed from the start of the
        /// drag.
        /// </summary>
        private System.Windows.Point _cropLastMousePos;
        private Rect _cropInitialRect;

        /// <summary>
        /// Total timeline height in pixels. The top 16 px are the seek ruler and the remaining 32
        /// px are the section track, which the drawing code and the mouse-down hit test both
        /// assume.
        /// </summary>
        private const double TimelineHeight = 48;
        private const double HandleWidth = 8;
        /// <summary>
        /// 50 ms. It is the shortest section OnAddSection accepts and the gap kept when a pending
        /// handle is pushed onto the opposite one.
        /// </summary>
        private const double MinSectionDuration = 0.050;

        public MainWindow()
        {
            // Runs before InitializeComponent because it only sets _isJapanese; the next line
            // reads that flag to label the toggle with the other language's name.
            LoadSettings();
            InitializeComponent();
            LanguageToggleButton.Content = _isJapanese ? "English" : "日本語";

            // Use bundled FFmpeg from the 'bin' subdirectory of the app
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Both paths point into a bin folder beside the application's base directory. If those
            // files fail the existence check, the block below may switch to the bare names.
            string ffmpegPath = Path.Combine(baseDir, "bin", "ffmpeg");
            string ffprobePath = Path.Combine(baseDir, "bin", "ffprobe");

            // All later FFmpeg work goes through this single wrapper, so the fallback below
            // updates its paths in place instead of replacing it.
            _ffmpeg = new FFmpegWrapper(ffmpegPath, ffprobePath);

            // Fallback to system PATH if bundled not found
            if (!_ffmpeg.CheckAllExist())
            {
                // A throwaway wrapper tests the bare names first. The main wrapper is repointed
                // only if that test passes, so when both checks fail the bundled paths stay and
                // CheckFFmpegAvailability reports the problem once the window loads.
                var fallback = new FFmpegWrapper("ffmpeg", "ffprobe");
                if (fallback.CheckAllExist())
                {
                    _ffmpeg.UpdatePaths("ffmpeg", "ffprobe");
                }
            }

            // The engine gets the same wrapper instance, so it uses whichever paths were settled
            // above.
            _engine = new SmartRenderEngine(_ffmpeg);

            // 50 ms gives about 20 playhead updates per second. Each tick rebuilds the whole
            // timeline canvas.
            _playbackTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _playbackTimer.Tick += OnPlaybackTick;

            // The language pass and the FFmpeg check wait for Loaded so that all named controls
            // exist and the window is on screen before a modal dialog may appear.
            Loaded += OnWindowLoaded;
            // Every timeline position is proportional to ActualWidth, so any resize needs a full
            // redraw.
            TimelineCanvas.SizeChanged += (_, _) => DrawTimeline();
        }

        /// <summary>
        /// Order matters: texts are localized first, then the availability check may disable
        /// export, and only then is a file from the command line opened.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            ApplyLanguage();
            CheckFFmpegAvailability();

            // Handle command line argument
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable itself, so args[1] is the first user argument. It must
            // exist and carry a recognised video extension, or it is ignored.
            if (args.Length > 1 && File.Exists(args[1]) && IsVideoFile(args[1]))
            {
                LoadVideoFromArgs(args[1]);
            }
        }

        public void LoadVideoFromArgs(string path)
        {
            // Queues LoadVideo on the dispatcher at Loaded priority, so it runs after pending
            // layout work instead of inside the caller's stack. LoadVideo is async void, so this
            // call does not wait for it to finish.
            Dispatcher.BeginInvoke(new Action(() => LoadVideo(path)), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Both the ffmpeg/ffprobe executables and the native libraries reported by
        /// App.FFmpegDllsFound are required. When either is missing the dialog is shown, and its
        /// FFmpegFound result decides whether the export and snap controls stay enabled.
        /// </summary>
        private void CheckFFmpegAvailability()
        {
            if (!_ffmpeg.CheckAllExist() || !App.FFmpegDllsFound)
            {
                var dialog = new FFmpegMissingWindow(_ffmpeg, _isJapanese);
                dialog.ShowDialog();

                if (!dialog.FFmpegFound)
                {
                    SetUIEnabled(false);
                    StatusLabel.Text = _isJapanese ? "FFmpeg が見つかりません。一部の機能が無効化されています。" : "FFmpeg not found. Some features are disabled.";
                }
                else
                {
                    SetUIEnabled(true);
                    StatusLabel.Text = _isJapanese ? "FFmpeg が見つかりました！ビデオ処理の準備が完了しました。" : "FFmpeg found! Ready to process videos.";
                }
            }
            else
            {
                SetUIEnabled(true);
            }
        }

        /// <summary>
        /// Only export and keyframe snap are toggled here. Opening, playback and section editing
        /// stay available whatever the result.
        /// </summary>
        private void SetUIEnabled(bool enabled)
        {
            ExportButton.IsEnabled = enabled;
            KeyframeSnapToggle.IsEnabled = enabled;
        }

        // ============================================================
        // Drag & Drop
        // ============================================================

        private void OnWindowDragOver(object sender, DragEventArgs e)
        {
            // Starts from None so that the cursor shows a refusal unless the first dragged file
            // has a recognised video extension. Only the first file decides this.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && IsVideoFile(files[0]))
                {
                    e.Effects = DragDropEffects.Copy;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Opens only the first dropped file and ignores the rest. The same extension test as the
        /// drag-over check applies.
        /// </summary>
        private void OnWindowDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0 && IsVideoFile(files[0]))
                {
                    LoadVideo(files[0]);
                }
            }
        }

        /// <summary>
        /// The comparison ignores case because the extension is lowered first, so ".MP4" passes.
        /// The list is shared by drag-and-drop and the command-line path; the open-file dialog
        /// filter lists the same extensions separately.
        /// </summary>
        private static bool IsVideoFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".mp4" or ".avi" or ".mkv" or ".mov"
                       or ".wmv" or ".flv" or ".m4v" or ".webm";
        }

        // ============================================================
        // Keyboard Shortcuts
        // ============================================================

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Space needs a loaded source. I, O, Home and End pass their events straight to the
            // button handlers, which do their own checks. Enter needs metadata, Delete needs a
            // selected list row, and S is ignored while the ruler is being scrubbed.
            if (e.Key == Key.Space && VideoPlayer.Source != null)
            {
                TogglePlayback();
                e.Handled = true;
            }
            else if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)  // Open video
            {
                OnOpenVideo(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control && ExportButton.IsEnabled)  // Export
            {
                OnExport(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.I)  // Set start
            {
                OnSetStart(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.O)  // Set end
            {
                OnSetEnd(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _metadata != null)  // Add section
            {
                OnAddSection(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && SectionList.SelectedIndex >= 0)  // Remove section
            {
                OnRemoveSection(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Home)  // Go to start
            {
                OnGoToStart(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.End)  // Go to end
            {
                OnGoToEnd(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.S && !_isDraggingTimeline)  // Stop
            {
                OnStop(sender, e);
                e.Handled = true;
            }
        }

        private void OnKeyUp(object sender, KeyEventArgs e) { }

        // ============================================================
        // FFmpeg Missing Dialog
        // ============================================================

        private void ShowFFmpegMissingDialog()
        {
            var dialog = new FFmpegMissingWindow(_ffmpeg, _isJapanese);
            dialog.ShowDialog();
            if (dialog.FFmpegFound) SetUIEnabled(true);
        }

        // ============================================================
        // File Operations
        // ============================================================

        private void OnOpenVideo(object sender, RoutedEventArgs e)
        {
            // Uses the same availability test as the startup check and shows the dialog; a
            // successful recheck there enables export and snap, but the file is not opened.
            if (!_ffmpeg.CheckAllExist() || !App.FFmpegDllsFound)
            {
                ShowFFmpegMissingDialog();
                return;
            }

            // The filter and title follow the current language. "All files" lets the user pick any
            // file, and LoadVideo then relies on the probes to reject it.
            var dialog = new OpenFileDialog
            {
                Filter = _isJapanese
                    ? "ビデオファイル|*.mp4;*.avi;*.mkv;*.mov;*.wmv;*.webm;*.flv;*.m4v|すべてのファイル|*.*"
                    : "Video files|*.mp4;*.avi;*.mkv;*.mov;*.wmv;*.webm;*.flv;*.m4v|All files|*.*",
                Title = _isJapanese ? "ビデオファイルを選択" : "Select a video file"
            };

            if (dialog.ShowDialog() == true)
            {
                LoadVideo(dialog.FileName);
            }
        }

        /// <summary>
        /// Playback is stopped before the fields are reset, so the timer cannot tick against a
        /// cleared state. The reset values match those LoadVideo uses, with the sentinel -1 for
        /// both trim ends. Crop state is not touched here.
        /// </summary>
        private async void OnCloseVideo(object sender, RoutedEventArgs e)
        {
            if (_isPlaying)
            {
                await VideoPlayer.Stop();
                _playbackTimer.Stop();
                _isPlaying = false;
            }
            _currentVideoPath = null;
            _metadata = null;
            _keyframes = null;
            _sections.Clear();
            _displayItems.Clear();
            _currentTime = 0;
            _dragStartTime = 0;
            _trimStartTime = -1;
            _trimEndTime = -1;
            _duration = 0;

            // Awaited before the UI is restored, so the drop hint and zeroed labels appear only
            // after the player has released the media.
            await VideoPlayer.Close();
            SectionList.ItemsSource = null;
            
            DropHintText.Visibility = Visibility.Visible;
            VideoInfoLabel.Text = "";
            DurationLabel.Text = FormatTime(0);
            CurrentTimeLabel.Text = FormatTime(0);
            
            MenuCloseVideo.IsEnabled = false;
            
            // With the sections cleared, UpdateEncodeModeLabel shows Ready unless crop mode is on.
            // The final redraw clears the canvas because _duration is now 0.
            UpdateEncodeModeLabel();
            UpdateStatusLabel();
            DrawTimeline();
        }

        /// <summary>
        /// Flips the language, refreshes every localized text and saves the choice, so the next
        /// start opens in the same language.
        /// </summary>
        private void OnLanguageToggle(object sender, RoutedEventArgs e)
        {
            _isJapanese = !_isJapanese;
            LanguageToggleButton.Content = _isJapanese ? "English" : "日本語";
            ApplyLanguage();
            SaveSettings();
        }

        /// <summary>
        /// Without a loaded path the ready hint is shown; otherwise the file name and formatted
        /// duration appear.
        /// </summary>
        private void UpdateStatusLabel()
        {
            if (string.IsNullOrEmpty(_currentVideoPath))
            {
                StatusLabel.Text = _isJapanese
                    ? "準備完了 - ビデオファイルをドロップするか、ファイル > ビデオを開く (Ctrl+O) を使用してください"
                    : "Ready - Drop a video file or use File > Open (Ctrl+O)";
            }
            else
            {
                StatusLabel.Text = _isJapanese ? $"読み込み完了: {Path.GetFileName(_currentVideoPath)} ({FormatTime(_duration)})" : $"Loaded: {Path.GetFileName(_currentVideoPath)} ({FormatTime(_duration)})";
            }
        }

        /// <summary>
        /// Changes only the controls named here. Messages shown during loading and export, the
        /// section count text and most dialogs stay in their fixed language whatever this setting
        /// is.
        /// </summary>
        private void ApplyLanguage()
        {
            if (_isJapanese)
            {
                MenuFile.Header = "ファイル (_F)";
                MenuOpenVideo.Header = "ビデオを開く (_O)";
                MenuCloseVideo.Header = "ビデオを閉じる (_C)";
                MenuExit.Header = "終了 (_X)";
                MenuHelp.Header = "ヘルプ (_H)";
                MenuAbout.Header = "バージョン情報 (_A)";
                SelectedSectionsHeader.Text = "選択されたセクション";
                RemoveSectionButton.Content = "削除";
                ClearAllSectionsButton.Content = "全てクリア";
                RemoveSectionButton.ToolTip = "選択したセクションを削除 (Deleteキー)";
                ClearAllSectionsButton.ToolTip = "すべてのセクションを削除";
                PlayButton.ToolTip = "ビデオの再生/一時停止 (スペースキー)";
                StopButton.Content = "■ 停止";
                StopButton.ToolTip = "ビデオの停止 (Sキー)";
                SetStartButton.Content = "|◀ 開始点設定";
                SetStartButton.ToolTip = "範囲の開始点を設定 (Iキー)";
                SetEndButton.Content = "終了点設定 ▶|";
                SetEndButton.ToolTip = "範囲の終了点を設定 (Oキー)";
                AddSectionButton.Content = "+ セクション追加";
                AddSectionButton.ToolTip = "設定した範囲をセクションとして追加 (Enterキー)";
                CropModeToggle.Content = "クロップモード";
                CropModeToggle.ToolTip = "矩形クロップモードを有効化 (完全再エンコード)";
                PlaySelectedSectionsOnlyToggle.Content = "選択済セクションのみ再生";
                PlaySelectedSectionsOnlyToggle.ToolTip = "チェックされている場合、登録されたすべてのセクションを繋げてプレビュー再生します";
                ExportButton.Content = "エクスポート";
                ExportButton.ToolTip = "トリミングしたビデオを出力 (Ctrl+E)";
                KeyframeSnapToggle.Content = "キーフレームスナップ";
                KeyframeSnapToggle.ToolTip = "有効な場合、無劣化コピーのために範囲の端点が最寄りのキーフレームに吸着します";
                LosslessLegendText.Text = "無劣化";
                PartialReencodeLegendText.Text = "部分再エンコード";
                DropHintText.Text = "ここにビデオファイルをドラッグ＆ドロップしてください";
                CropWarningBannerText.Text = "クロップモード: 完全再エンコードが必要なため、エクスポートにスマートレンダリングよりも時間がかかります。";
            }
            else
            {
                MenuFile.Header = "_File";
                MenuOpenVideo.Header = "_Open Video";
                MenuCloseVideo.Header = "_Close Video";
                MenuExit.Header = "_Exit";
                MenuHelp.Header = "_Help";
                MenuAbout.Header = "_About";
                SelectedSectionsHeader.Text = "Selected Sections";
                RemoveSectionButton.Content = "Remove";
                ClearAllSectionsButton.Content = "Clear All";
                RemoveSectionButton.ToolTip = "Remove selected section (Delete key)";
                ClearAllSectionsButton.ToolTip = "Remove all sections";
                PlayButton.ToolTip = "Play/Pause video (Space)";
                StopButton.Content = "■ Stop";
                StopButton.ToolTip = "Stop video (S)";
                SetStartButton.Content = "|◀ Set Start";
                SetStartButton.ToolTip = "Set trim start point (I key)";
                SetEndButton.Content = "Set End ▶|";
                SetEndButton.ToolTip = "Set trim end point (O key)";
                AddSectionButton.Content = "+ Add Section";
                AddSectionButton.ToolTip = "Add section from Start to End (Enter key)";
                CropModeToggle.Content = "Crop Mode";
                CropModeToggle.ToolTip = "Enable rectangular crop mode (full re-encode)";
                PlaySelectedSectionsOnlyToggle.Content = "Play Selected Sections Only";
                PlaySelectedSectionsOnlyToggle.ToolTip = "When checked, play all defined sections consecutively as a preview";
                ExportButton.Content = "Export";
                ExportButton.ToolTip = "Export trimmed video (Ctrl+E)";
                KeyframeSnapToggle.Content = "Keyframe Snap";
                KeyframeSnapToggle.ToolTip = "When enabled, section endpoints snap to the nearest keyframe for lossless copy mode";
                LosslessLegendText.Text = "Lossless";
                PartialReencodeLegendText.Text = "Partial Re-encode";
                DropHintText.Text = "Drag & drop a video file here";
                CropWarningBannerText.Text = "Crop Mode: Full re-encode required. Export will take longer than smart render mode.";
            }

            // Update play button text
            if (_isPlaying)
            {
                // The play button text depends on the playback state as well as the language, so
                // both cases are rebuilt here.
                PlayButton.Content = _isJapanese ? "⏸ 一時停止" : "⏸ Pause";
            }
            else
            {
                PlayButton.Content = _isJapanese ? "▶ 再生" : "▶ Play";
            }

            // These three calls rebuild texts that are not covered by the assignments above, so
            // they run after every language switch.
            UpdateEncodeModeLabel();
            UpdateStatusLabel();
            RefreshSectionList();
        }

        /// <summary>
        /// Three probes run one after another: metadata, keyframes, duration. Their results are
        /// stored and section, crop and playhead state is reset only after all three have run, so
        /// an exception in a probe leaves the previous video's state in place. The player opens the
        /// file last, and its MediaOpened event then triggers the first timeline draw.
        /// </summary>
        private async void LoadVideo(string path)
        {
            // These loading texts are English-only and are replaced by the localized result or the
            // error text below.
            StatusLabel.Text = "Loading video metadata...";
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;
            ProgressLabel.Text = "Analyzing...";

            // Stops any running playback before the probes start, so the timer does not keep
            // ticking against the outgoing video.
            if (_isPlaying)
            {
                await VideoPlayer.Stop();
                _playbackTimer.Stop();
                _isPlaying = false;
            }

            try
            {
                // Get metadata
                var metadata = await _ffmpeg.GetVideoMetadataAsync(path);
                // Keyframe timestamps feed the timeline markers, snapping and the per-section
                // analysis; their count appears in the info line.
                var keyframes = await _ffmpeg.GetKeyframesAsync(path);
                double duration = await _ffmpeg.GetDurationAsync(path);
                _metadata = metadata;
                _keyframes = keyframes;
                _duration = duration;

                // Set only after all three probes have returned, so UpdateStatusLabel never
                // reports a path whose probes failed part-way.
                _currentVideoPath = path;

                // Reset state
                _sections.Clear();
                // Display items must be cleared together with the sections because
                // RefreshSectionList is not called here; ItemsSource is reset separately below.
                _displayItems.Clear();
                _currentTime = 0;
                _dragStartTime = 0;
                _trimStartTime = -1;
                _trimEndTime = -1;
                SectionList.ItemsSource = null;
                // A crop rectangle is in the previous video's pixels, so it is discarded as when
                // crop mode is turned off.
                _cropInfo = null;
                CropRect.Visibility = Visibility.Collapsed;
                CropDimLabel.Visibility = Visibility.Collapsed;
                CropInfoLabel.Text = "";

                // Open in WPF player
                await VideoPlayer.Open(new Uri(Path.GetFullPath(path)));

                // Hide drop hint
                DropHintText.Visibility = Visibility.Collapsed;

                // Update UI
                var videoStream = _metadata.Streams.FirstOrDefault(s => s.CodecType == "video");
                // Only the first video and first audio stream are described. For an H.264 file
                // with AAC audio the line reads roughly "H264 High yuv420p | aac 48000Hz | 120
                // keyframes".
                var audioStream = _metadata.Streams.FirstOrDefault(s => s.CodecType == "audio");

                // The keyframe count is always added, even when no video stream was found.
                int kfCount = _keyframes.Timestamps.Count;
                var videoInfoParts = new List<string>();
                if (videoStream != null)
                {
                    videoInfoParts.Add($"{videoStream.CodecName.ToUpper()} {videoStream.Profile ?? ""} {videoStream.PixelFormat ?? ""}");
                }
                if (audioStream != null) videoInfoParts.Add(audioStream.CodecName + " " + audioStream.SampleRate + "Hz");
                videoInfoParts.Add($"{kfCount} keyframes");

                VideoInfoLabel.Text = string.Join(" | ", videoInfoParts);
                DurationLabel.Text = FormatTime(_duration);
                CurrentTimeLabel.Text = FormatTime(0);
                StatusLabel.Text = _isJapanese ? $"読み込み完了: {Path.GetFileName(path)} ({FormatTime(_duration)})" : $"Loaded: {Path.GetFileName(path)} ({FormatTime(_duration)})";
                MenuCloseVideo.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any exception from the probes or from opening the player lands here. A failed
                // probe leaves every field as it was; a failed open keeps the new values.
                MessageBox.Show($"Failed to load video:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusLabel.Text = "Error loading video";
            }
            finally
            {
                // Runs on success and failure alike, so the indeterminate progress bar never stays
                // visible.
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false;
                ProgressLabel.Text = "";
            }
        }

        private async void OnMediaOpened(object? sender, MediaOpenedEventArgs e)
        {
            // Force media parts (video/audio decoders) to build up by briefly playing, then pausing
            await VideoPlayer.Play();
            // Play followed by Pause makes FFME build its decoders so the first frame is shown.
            // The timeline is drawn after this because _duration has already been set by
            // LoadVideo.
            await VideoPlayer.Pause();
            DrawTimeline();
        }

        /// <summary>
        /// Takes the player's exception message when there is one; this text is not localized.
        /// </summary>
        private void OnMediaFailed(object? sender, MediaFailedEventArgs e)
        {
            string msg = e.ErrorException?.Message ?? "Unknown media error";
            MessageBox.Show($"Video playback failed:\n\n{msg}" +
                "\n\nHint: Make sure FFmpeg binaries are available in the application directory.",
                "Playback Error", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusLabel.Text = "Playback error - check video format";
        }

        /// <summary>
        /// Stops the timer and resets the play state when the player reaches the end; the button
        /// text here is English-only.
        /// </summary>
        private void OnMediaEnded(object? sender, EventArgs e)
        {
            _playbackTimer.Stop();
            _isPlaying = false;
            PlayButton.Content = "▶ Play";
            UpdateEncodeModeLabel();
        }

        // ============================================================
        // Timeline Drawing
        // ============================================================

        private void DrawTimeline()
        {
            // Semi-transparent outlined part used for the pending selection preview
            void DrawPreviewPart(double xStart, double xEnd, Color brushColor)
            {
                // Draws one translucent band of the pending selection: fill alpha 53 and stroke
                // alpha 85 over the given RGB. Empty or reversed spans are skipped, and the width
                // is at least 2 px so a very short range stays visible.
                if (xEnd <= xStart) return;

                var partRect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(xEnd - xStart, 2),
                    Height = TimelineHeight - 16,
                    Fill = new SolidColorBrush(Color.FromArgb(53, brushColor.R, brushColor.G, brushColor.B)),
                    Stroke = new SolidColorBrush(Color.FromArgb(85, brushColor.R, brushColor.G, brushColor.B)),
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(partRect, xStart);
                Canvas.SetTop(partRect, 16);
                TimelineCanvas.Children.Add(partRect);
            }

            // Filled part used for committed sections
            void DrawPart(double xStart, double xEnd, Color brushColor)
            {
                // Same geometry as the preview band but filled with the caller's colour as given,
                // including its alpha. Committed sections pass alpha 144.
                if (xEnd <= xStart) return;

                var partRect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(xEnd - xStart, 2),
                    Height = TimelineHeight - 16,
                    Fill = new SolidColorBrush(brushColor),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(partRect, xStart);
                Canvas.SetTop(partRect, 16);
                TimelineCanvas.Children.Add(partRect);
            }

            // Rebuilds the whole canvas from state on every call: background, keyframe markers,
            // pending preview, trim lines, sections and playhead, in that z-order. If the canvas
            // has no width yet or no video is loaded, it stays empty.
            TimelineCanvas.Children.Clear();
            double canvasWidth = TimelineCanvas.ActualWidth;
            if (canvasWidth <= 0 || _duration <= 0) return;

            // Background track
            var trackBg = new System.Windows.Shapes.Rectangle
            {
                Width = canvasWidth,
                Height = TimelineHeight / 3,
                Fill = new SolidColorBrush(Color.FromRgb(43, 43, 43)),
                IsHitTestVisible = false
            };
            // The dark strip takes the top 16 px (TimelineHeight / 3) and doubles as the seek
            // ruler tested in OnTimelineMouseDown; the main bar covers the 32 px below it.
            Canvas.SetLeft(trackBg, 0);
            Canvas.SetTop(trackBg, 0);
            TimelineCanvas.Children.Add(trackBg);

            // Main timeline bar
            var timelineBg = new System.Windows.Shapes.Rectangle
            {
                Width = canvasWidth,
                Height = TimelineHeight - 16,
                Fill = new SolidColorBrush(Color.FromRgb(61, 61, 61)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(timelineBg, 0);
            Canvas.SetTop(timelineBg, 16);
            TimelineCanvas.Children.Add(timelineBg);

            // Time labels (subtle top markers)
            var topLine = new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = 16, X2 = canvasWidth, Y2 = 16,
                Stroke = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            TimelineCanvas.Children.Add(topLine);

            // Keyframe markers
            if (_keyframes is not null)
            {
                // One thin line per keyframe. The x position is t / _duration × width, so a
                // keyframe at 30 s in a 120 s video on an 800 px canvas sits at 200 px.
                foreach (double kf in _keyframes.Timestamps)
                {
                    double x = (kf / _duration) * canvasWidth;
                    var marker = new System.Windows.Shapes.Line
                    {
                        X1 = x, Y1 = 16, X2 = x, Y2 = TimelineHeight,
                        Stroke = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)),
                        StrokeThickness = 1,
                        IsHitTestVisible = false
                    };
                    TimelineCanvas.Children.Add(marker);
                }
            }

            // Draw keyframe snapping preview when holding start/end points
            double previewStart = _trimStartTime >= 0 ? _trimStartTime : 0;
            double previewEnd = _trimEndTime >= 0 ? _trimEndTime : _duration;

            // Unset ends default to 0 and the full duration. With snapping on, the preview is
            // snapped the same way OnAddSection snaps, so the shaded band shows what Add would
            // commit: the start goes to FindNextKeyframe and the end to FindPreviousKeyframe. If
            // that pair is not ordered, the opposite lookups are tried, and if neither pair is
            // ordered the raw range stays.
            if ((KeyframeSnapToggle.IsChecked ?? false) && _keyframes != null && _keyframes.Timestamps.Count > 0)
            {
                if (_trimStartTime >= 0 || _trimEndTime >= 0)
                {
                    double snappedS = _keyframes.FindNextKeyframe(previewStart);
                    double snappedE = _keyframes.FindPreviousKeyframe(previewEnd);
                    if (snappedS < snappedE)
                    {
                        previewStart = snappedS;
                        previewEnd = snappedE;
                    }
                    else
                    {
                        // The fallback pair is accepted only if it is ordered and its end is above
                        // zero. Otherwise the unsnapped range is previewed.
                        double innerS = _keyframes.FindPreviousKeyframe(previewStart);
                        double innerE = _keyframes.FindNextKeyframe(previewEnd);
                        if (innerS < innerE && innerE > 0)
                        {
                            previewStart = innerS;
                            previewEnd = innerE;
                        }
                    }
                }
            }

            // Draw current trimming preview region hovering in white/gray
            if (_trimStartTime >= 0 || _trimEndTime >= 0)
            {
                // Draws nothing for an empty or reversed range, for example right after a press,
                // when both ends still equal the anchor.
                if (previewEnd > previewStart)
                {
                    double xS = (previewStart / _duration) * canvasWidth;
                    double xE = (previewEnd / _duration) * canvasWidth;

                    // Classifies the range the same way committed sections are drawn below. An end
                    // that is not on a keyframe within 1 ms gets an orange band out to the next
                    // keyframe inward, the span between keyframes is green, and a range with no
                    // keyframes inside and neither end on one is orange throughout.
                    if (_keyframes != null && _keyframes.Timestamps.Count > 0)
                    {
                        double innerStart = _keyframes.FindNextKeyframe(previewStart);
                        double innerEnd = _keyframes.FindPreviousKeyframe(previewEnd);
                        bool startNotOn = !_keyframes.IsOnKeyframe(previewStart, 0.001);
                        bool endNotOn = !_keyframes.IsOnKeyframe(previewEnd, 0.001);
                        bool hasLosslessInside = innerStart < innerEnd;

                        // Example: if the start and end both miss keyframes and
                        // FindNextKeyframe(start) is not below FindPreviousKeyframe(end), no green
                        // span exists, so the whole range is one orange band.
                        if (startNotOn && endNotOn && !hasLosslessInside)
                        {
                            DrawPreviewPart(xS, xE, Color.FromRgb(255, 152, 0)); // Orange
                        }
                        else
                        {
                            if (startNotOn && innerStart > previewStart)
                            {
                                double xInnerS = (innerStart / _duration) * canvasWidth;
                                DrawPreviewPart(xS, xInnerS, Color.FromRgb(255, 152, 0)); // Orange
                            }
                            // An end that already sits on a keyframe is its own green boundary;
                            // otherwise the green span begins or ends at the inner keyframe.
                            double lStart = startNotOn ? innerStart : previewStart;
                            double lEnd = endNotOn ? innerEnd : previewEnd;
                            if (lEnd > lStart)
                            {
                                double xLStart = (lStart / _duration) * canvasWidth;
                                double xLEnd = (lEnd / _duration) * canvasWidth;
                                DrawPreviewPart(xLStart, xLEnd, Color.FromRgb(76, 175, 80)); // Green
                            }
                            if (endNotOn && innerEnd < previewEnd)
                            {
                                double xInnerE = (innerEnd / _duration) * canvasWidth;
                                DrawPreviewPart(xInnerE, xE, Color.FromRgb(255, 152, 0)); // Orange
                            }
                        }
                    }
                    else
                    {
                        // No keyframe data, draw whole preview region in orange
                        var prevRect = new System.Windows.Shapes.Rectangle
                        {
                            Width = Math.Max(xE - xS, 2),
                            Height = TimelineHeight - 16,
                            Fill = new SolidColorBrush(Color.FromArgb(53, 255, 152, 0)),
                            Stroke = new SolidColorBrush(Color.FromArgb(85, 255, 152, 0)),
                            StrokeThickness = 1,
                            IsHitTestVisible = false
                        };
                        Canvas.SetLeft(prevRect, xS);
                        Canvas.SetTop(prevRect, 16);
                        TimelineCanvas.Children.Add(prevRect);
                    }
                }
            }

            // Start handle
            if (_trimStartTime >= 0)
            {
                // The blue lines mark the raw trim times, not the snapped preview, so with
                // snapping on a line can sit outside the shaded band.
                double x = (_trimStartTime / _duration) * canvasWidth;
                var startLine = new System.Windows.Shapes.Line
                {
                    X1 = x, Y1 = 16, X2 = x, Y2 = TimelineHeight,
                    Stroke = new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                    StrokeThickness = 3,
                    IsHitTestVisible = false
                };
                TimelineCanvas.Children.Add(startLine);
            }

            // End handle
            if (_trimEndTime >= 0)
            {
                double x = (_trimEndTime / _duration) * canvasWidth;
                var endLine = new System.Windows.Shapes.Line
                {
                    X1 = x, Y1 = 16, X2 = x, Y2 = TimelineHeight,
                    Stroke = new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                    StrokeThickness = 3,
                    IsHitTestVisible = false
                };
                TimelineCanvas.Children.Add(endLine);
            }

            // Section ranges (committed, with drag handles)
            foreach (var section in _sections)
            {
                // Each committed section gets the same three-band classification as the preview,
                // but with filled colours at alpha 144.
                double xStart = (section.StartTime / _duration) * canvasWidth;
                double xEnd = (section.EndTime / _duration) * canvasWidth;
                double sectionWidth = xEnd - xStart;

                // Without keyframe data nothing can be shown as lossless, so the else branch draws
                // the whole section in orange.
                if (_keyframes != null && _keyframes.Timestamps.Count > 0)
                {
                    double innerStart = _keyframes.FindNextKeyframe(section.StartTime);
                    double innerEnd = _keyframes.FindPreviousKeyframe(section.EndTime);
                    bool startNotOn = !_keyframes.IsOnKeyframe(section.StartTime, 0.001);
                    bool endNotOn = !_keyframes.IsOnKeyframe(section.EndTime, 0.001);
                    bool hasLosslessInside = innerStart < innerEnd;

                    if (startNotOn && endNotOn && !hasLosslessInside)
                    {
                        DrawPart(xStart, xEnd, Color.FromArgb(144, 255, 152, 0)); // Orange (Fully Partial)
                    }
                    else
                    {
                        if (startNotOn && innerStart > section.StartTime)
                        {
                            double xInnerS = (innerStart / _duration) * canvasWidth;
                            DrawPart(xStart, xInnerS, Color.FromArgb(144, 255, 152, 0)); // Orange (Start Partial)
                        }
                        // When the start is on a keyframe the green span starts at the section
                        // start itself; the orange lead-in above is drawn only when the start is
                        // off a keyframe and the inner keyframe lies beyond it.
                        double lStart = startNotOn ? innerStart : section.StartTime;
                        double lEnd = endNotOn ? innerEnd : section.EndTime;
                        if (lEnd > lStart)
                        {
                            double xLStart = (lStart / _duration) * canvasWidth;
                            double xLEnd = (lEnd / _duration) * canvasWidth;
                            DrawPart(xLStart, xLEnd, Color.FromArgb(144, 76, 175, 80)); // Green (Lossless)
                        }
                        if (endNotOn && innerEnd < section.EndTime)
                        {
                            double xInnerE = (innerEnd / _duration) * canvasWidth;
                            DrawPart(xInnerE, xEnd, Color.FromArgb(144, 255, 152, 0)); // Orange (End Partial)
                        }
                    }
                }
                else
                {
                    // No keyframe data, draw whole section in orange
                    var sectionRect = new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Max(sectionWidth, 2),
                        Height = TimelineHeight - 16,
                        Fill = new SolidColorBrush(Color.FromArgb(144, 255, 152, 0)),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(sectionRect, xStart);
                    Canvas.SetTop(sectionRect, 16);
                    TimelineCanvas.Children.Add(sectionRect);
                }

                // Draggable start handle for section
                // These handle rectangles, unlike the other shapes, leave hit testing on, which
                // gives them the resize cursor and the start/end tooltips.
                var startHandle = new System.Windows.Shapes.Rectangle
                {
                    Width = HandleWidth,
                    Height = TimelineHeight - 16,
                    Fill = new SolidColorBrush(Color.FromArgb(204, 33, 150, 243)),
                    Cursor = System.Windows.Input.Cursors.SizeWE,
                    ToolTip = "Start: " + FormatTime(section.StartTime)
                };
                // Shifting by half of the 8 px width centres the handle on the boundary.
                Canvas.SetLeft(startHandle, xStart - 4);
                Canvas.SetTop(startHandle, 16);
                TimelineCanvas.Children.Add(startHandle);

                // Draggable end handle for section
                var endHandle = new System.Windows.Shapes.Rectangle
                {
                    Width = HandleWidth,
                    Height = TimelineHeight - 16,
                    Fill = new SolidColorBrush(Color.FromArgb(204, 33, 150, 243)),
                    Cursor = System.Windows.Input.Cursors.SizeWE,
                    ToolTip = "End: " + FormatTime(section.EndTime)
                };
                Canvas.SetLeft(endHandle, xEnd - 4);
                Canvas.SetTop(endHandle, 16);
                TimelineCanvas.Children.Add(endHandle);
            }

            // Playhead
            double playX = (_currentTime / _duration) * canvasWidth;
            // Drawn last so the playhead sits above every other shape, and it spans the full
            // height including the ruler.
            var playhead = new System.Windows.Shapes.Line
            {
                X1 = playX, Y1 = 0, X2 = playX, Y2 = TimelineHeight,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            TimelineCanvas.Children.Add(playhead);
        }

        /// <summary>
        /// The order of checks sets priority: the trim start handle, then the end handle, then the
        /// ruler strip, then the section track. Presses inside a committed section are ignored
        /// before capture, so no drag starts.
        /// </summary>
        private void OnTimelineMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_duration <= 0) return;

            var pos = e.GetPosition(TimelineCanvas);
            // Converts the x position to seconds and clamps it, because a press at the very edge
            // can land slightly outside 0 to _duration.
            double clickTime = (pos.X / TimelineCanvas.ActualWidth) * _duration;
            clickTime = Math.Clamp(clickTime, 0, _duration);

            const double handleHitWidth = 8;
            // Turns the 8 px grab width into seconds. On an 800 px canvas showing 120 s, the
            // margin is 1.2 s on either side of a handle.
            double handleHitTimeMargin = handleHitWidth / TimelineCanvas.ActualWidth * _duration;

            // Check if user clicked near trim start handle
            if (_trimStartTime >= 0 && Math.Abs(clickTime - _trimStartTime) < handleHitTimeMargin)
            {
                // The start handle is tested first, so on a range shorter than the margin a press
                // near both handles drags the start.
                _isDraggingStartHandle = true;
                _isSelectingRange = false;
                _isDraggingTimeline = false;
                _currentTime = _trimStartTime;
                // Capturing the mouse keeps move and up events arriving when the pointer leaves
                // the canvas mid-drag.
                TimelineCanvas.CaptureMouse();
                return;
            }

            // Check if user clicked near trim end handle
            if (_trimEndTime >= 0 && Math.Abs(clickTime - _trimEndTime) < handleHitTimeMargin)
            {
                _isDraggingEndHandle = true;
                _isSelectingRange = false;
                _isDraggingTimeline = false;
                _currentTime = _trimEndTime;
                TimelineCanvas.CaptureMouse();
                return;
            }

            // A press in the top 16 px scrubs the playhead and discards the pending range, so the
            // ruler never starts a selection.
            if (pos.Y < 16)
            {
                // Clicking on the timeline ruler thumb: Seek playhead, clear selection
                _currentTime = clickTime;
                _isDraggingTimeline = true;
                _isSelectingRange = false;
                _trimStartTime = -1;
                _trimEndTime = -1;
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
            }
            else
            {
                // Clicking on the lower track: Initiate trim range selection
                bool isInsideAny = _sections.Any(s => clickTime >= s.StartTime && clickTime <= s.EndTime);
                // Uses inclusive bounds, so a press exactly on a section boundary also counts as
                // inside and is ignored.
                if (isInsideAny)
                {
                    // Cannot overlap existing sections, do nothing
                    return;
                }

                _currentTime = clickTime;
                // With snapping on, the anchor moves to whichever neighbouring keyframe is closer;
                // on a tie the next keyframe wins because the comparison is strict.
                if ((KeyframeSnapToggle.IsChecked ?? false) && _keyframes != null && _keyframes.Timestamps.Count > 0)
                {
                    double prevK = _keyframes.FindPreviousKeyframe(_currentTime);
                    double nextK = _keyframes.FindNextKeyframe(_currentTime);
                    _currentTime = Math.Abs(_currentTime - prevK) < Math.Abs(_currentTime - nextK) ? prevK : nextK;
                }

                // Both trim ends start at the anchor, so the range has zero width until the
                // pointer moves more than 0.01 s away.
                _isDraggingTimeline = false;
                _isSelectingRange = true;
                _dragStartTime = _currentTime;
                _trimStartTime = _currentTime;
                _trimEndTime = _currentTime;
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
            }
            // Reached by both the ruler and track branches; the handle branches returned earlier
            // after their own capture.
            TimelineCanvas.CaptureMouse();
            DrawTimeline();
        }

        /// <summary>
        /// Hover alone changes nothing; the time is computed and clamped the same way as in
        /// mouse-down, then used only by the active drag mode.
        /// </summary>
        private void OnTimelineMouseMove(object sender, MouseEventArgs e)
        {
            if (_duration <= 0) return;
            var pos = e.GetPosition(TimelineCanvas);
            double time = (pos.X / TimelineCanvas.ActualWidth) * _duration;
            time = Math.Clamp(time, 0, _duration);

            // Scrubbing moves the playhead and the player freely without touching any range.
            if (_isDraggingTimeline)
            {
                _currentTime = time;
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                DrawTimeline();
            }
            else if (_isSelectingRange)
            {
                // Limits the selection to the gap around the anchor. The latest section end at or
                // before the anchor is the floor and the earliest section start at or after it is
                // the ceiling. With sections 10–20 and 40–50 and the anchor at 30, the drag stays
                // within 20–40.
                double allowedMin = 0.0;
                double allowedMax = _duration;
                foreach (var s in _sections)
                {
                    if (s.EndTime <= _dragStartTime)
                        allowedMin = Math.Max(allowedMin, s.EndTime);
                    if (s.StartTime >= _dragStartTime)
                        allowedMax = Math.Min(allowedMax, s.StartTime);
                }

                _currentTime = Math.Clamp(time, allowedMin, allowedMax);

                // Snaps away from the anchor: moving right uses the next keyframe and moving left
                // the previous one. The result is clamped again, so a keyframe beyond a
                // neighbouring section gives way to that section's boundary.
                if ((KeyframeSnapToggle.IsChecked ?? false) && _keyframes != null && _keyframes.Timestamps.Count > 0)
                {
                    if (_currentTime >= _dragStartTime)
                    {
                        double nextK = _keyframes.FindNextKeyframe(_currentTime);
                        _currentTime = Math.Clamp(nextK, allowedMin, allowedMax);
                    }
                    else
                    {
                        double prevK = _keyframes.FindPreviousKeyframe(_currentTime);
                        _currentTime = Math.Clamp(prevK, allowedMin, allowedMax);
                    }
                }

                // Movements of 0.01 s or less leave the range unchanged. Min/Max keep start before
                // end whichever way the pointer moved.
                if (Math.Abs(_currentTime - _dragStartTime) > 0.01)
                {
                    _trimStartTime = Math.Min(_dragStartTime, _currentTime);
                    _trimEndTime = Math.Max(_dragStartTime, _currentTime);
                }

                CurrentTimeLabel.Text = FormatTime(_currentTime);
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                DrawTimeline();
            }
            else if (_isDraggingStartHandle)
            {
                // The floor is the latest section end at or before the current end, so the start
                // handle cannot be dragged into the preceding section.
                double minS = 0.0;
                foreach (var s in _sections)
                {
                    if (s.EndTime <= _trimEndTime) minS = Math.Max(minS, s.EndTime);
                }

                // With snapping on, the start moves to the next keyframe after the pointer time
                // before any limit is applied.
                if ((KeyframeSnapToggle.IsChecked ?? false) && _keyframes != null)
                {
                    time = _keyframes.FindNextKeyframe(time);
                }

                time = Math.Max(minS, time);
                // If the start reaches the end, it is pulled back to 50 ms before the end, but
                // never below the floor. For an end at 12.0 s the start becomes 11.95 s.
                if (_trimEndTime >= 0 && time >= _trimEndTime)
                {
                    time = _trimEndTime - MinSectionDuration;
                    time = Math.Max(minS, time);
                }
                _trimStartTime = Math.Max(0, time);
                _currentTime = _trimStartTime;
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                DrawTimeline();
            }
            else if (_isDraggingEndHandle)
            {
                // Mirror of the start-handle case: the ceiling is the earliest section start at or
                // after the current start (none while the start is unset), and snapping uses the
                // previous keyframe.
                double maxE = _duration;
                foreach (var s in _sections)
                {
                    if (_trimStartTime >= 0 && s.StartTime >= _trimStartTime) maxE = Math.Min(maxE, s.StartTime);
                }

                if ((KeyframeSnapToggle.IsChecked ?? false) && _keyframes != null)
                {
                    time = _keyframes.FindPreviousKeyframe(time);
                }

                // If the end reaches the start it is pushed to start + 50 ms, capped at the
                // ceiling, and finally at _duration.
                time = Math.Min(maxE, time);
                if (_trimStartTime >= 0 && time <= _trimStartTime)
                {
                    time = _trimStartTime + MinSectionDuration;
                    time = Math.Min(maxE, time);
                }
                _trimEndTime = Math.Min(_duration, time);
                _currentTime = _trimEndTime;
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                DrawTimeline();
            }
        }

        /// <summary>
        /// Releases capture and clears whichever drag flag was set. After a range selection or a
        /// handle drag the playhead returns to the range start, so pressing play previews the range
        /// from its beginning.
        /// </summary>
        private void OnTimelineMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (TimelineCanvas.IsMouseCaptured)
            {
                TimelineCanvas.ReleaseMouseCapture();
            }

            if (_isDraggingTimeline)
            {
                _isDraggingTimeline = false;
            }
            
            if (_isSelectingRange)
            {
                _isSelectingRange = false;
                if (_trimStartTime >= 0 && _trimEndTime >= 0 && _trimEndTime > _trimStartTime)
                {
                    // The rewind happens only for a non-empty range; a press without movement
                    // leaves the playhead at the anchor.
                    _currentTime = _trimStartTime; // Rewind playhead to start of selected range
                }
            }
            if (_isDraggingStartHandle)
            {
                _isDraggingStartHandle = false;
                _currentTime = _trimStartTime; // Rewind playhead to handle position
            }
            // An end-handle drag also rewinds to the start when one is set, so the playhead does
            // not stay at the end just dragged.
            if (_isDraggingEndHandle)
            {
                _isDraggingEndHandle = false;
                _currentTime = _trimStartTime >= 0 ? _trimStartTime : _currentTime; // Rewind playhead
            }

            // The seek and redraw run for every mouse-up on the canvas, including a press that
            // only scrubbed the ruler.
            VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
            DrawTimeline();
        }

        // ============================================================
        // Playback Controls
        // ============================================================

        private void OnPlay(object sender, RoutedEventArgs e)
        {
            TogglePlayback();
        }

        /// <summary>
        /// Toggles on _isPlaying. Before playing in section-only mode, the position jumps into a
        /// section; in normal mode a finished video restarts from zero. The player calls are not
        /// awaited.
        /// </summary>
        private void TogglePlayback()
        {
            if (VideoPlayer.Source == null) return;

            if (_isPlaying)
            {
                VideoPlayer.Pause();
                _playbackTimer.Stop();
                _isPlaying = false;
                PlayButton.Content = "▶ Play";
                UpdateEncodeModeLabel();
            }
            else
            {
                // If the current position lies in no section, it jumps to the first section in
                // list order that starts later. If there is none, it goes to the first section in
                // the list, so the preview wraps around.
                if (PlaySelectedSectionsOnlyToggle.IsChecked == true && _sections.Count > 0)
                {
                    // Check if current position is before or inside any section. Otherwise skip to first section.
                    // Reads the player's own position rather than _currentTime, which may lag by
                    // up to one timer tick.
                    double cur = VideoPlayer.Position.TotalSeconds;
                    bool isInside = _sections.Any(s => cur >= s.StartTime && cur <= s.EndTime);
                    if (!isInside)
                    {
                        var nextSection = _sections.FirstOrDefault(s => s.StartTime > cur);
                        if (nextSection != null)
                        {
                            VideoPlayer.Position = TimeSpan.FromSeconds(nextSection.StartTime);
                        }
                        else
                        {
                            VideoPlayer.Position = TimeSpan.FromSeconds(_sections[0].StartTime);
                        }
                    }
                }
                else
                {
                    // Replay from start if standard playback and at end
                    if (VideoPlayer.NaturalDuration is not null && VideoPlayer.Position >= VideoPlayer.NaturalDuration)
                    {
                        // Without this rewind, pressing play at the end would have nothing left to
                        // play.
                        VideoPlayer.Position = TimeSpan.Zero;
                    }
                }

                // Once started, the timer keeps _currentTime in step and enforces the section-only
                // preview on each tick. The encode label shows "Playing..." until a stop or pause
                // refreshes it.
                VideoPlayer.Play();
                _playbackTimer.Start();
                _isPlaying = true;
                PlayButton.Content = "⏸ Pause";
                EncodeModeLabel.Text = "Playing...";
                EncodeModeLabel.Foreground = new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// Pauses the player and the timer and resets the button text.
        /// </summary>
        private void OnPause(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Pause();
            _playbackTimer.Stop();
            PlayButton.Content = "▶ Play";
        }

        /// <summary>
        /// Stops and then seeks: to the first listed section's start in section-only mode,
        /// otherwise to zero.
        /// </summary>
        private void OnStop(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Stop();
            _playbackTimer.Stop();
            _isPlaying = false;
            if (PlaySelectedSectionsOnlyToggle.IsChecked == true && _sections.Count > 0)
            {
                _currentTime = _sections[0].StartTime;
            }
            else
            {
                _currentTime = 0;
            }
            CurrentTimeLabel.Text = FormatTime(_currentTime);
            VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
            PlayButton.Content = _isJapanese ? "▶ 再生" : "▶ Play";
            UpdateEncodeModeLabel();
            DrawTimeline();
        }

        /// <summary>
        /// Moves the playhead to zero even without a loaded video; the redraw then leaves the
        /// canvas empty.
        /// </summary>
        private void OnGoToStart(object sender, RoutedEventArgs e)
        {
            _currentTime = 0;
            VideoPlayer.Position = TimeSpan.Zero;
            CurrentTimeLabel.Text = FormatTime(0);
            DrawTimeline();
        }

        /// <summary>
        /// Does nothing when no video is loaded, because _duration is zero.
        /// </summary>
        private void OnGoToEnd(object sender, RoutedEventArgs e)
        {
            if (_duration > 0)
            {
                _currentTime = _duration;
                VideoPlayer.Position = TimeSpan.FromSeconds(_duration);
                CurrentTimeLabel.Text = FormatTime(_duration);
                DrawTimeline();
            }
        }

        /// <summary>
        /// Every 50 ms during playback this copies the player position into _currentTime, capped at
        /// the duration, and redraws. In section-only mode a position outside all sections jumps to
        /// the next section that starts later, or stops playback at the last listed section's end
        /// when none remains.
        /// </summary>
        private void OnPlaybackTick(object? sender, EventArgs e)
        {
            if (VideoPlayer.Source is null) return;

            _currentTime = VideoPlayer.Position.TotalSeconds;
            if (_currentTime > _duration) _currentTime = _duration;

            // Example: with sections 5–10 and 20–25, a tick at 10.04 s is outside both and jumps
            // to 20 s. A tick past 25 s finds no later section, so playback stops and the playhead
            // is placed at 25 s.
            if (PlaySelectedSectionsOnlyToggle.IsChecked == true && _sections.Count > 0)
            {
                bool isInside = _sections.Any(s => _currentTime >= s.StartTime && _currentTime <= s.EndTime);
                if (!isInside)
                {
                    var nextSection = _sections.FirstOrDefault(s => s.StartTime > _currentTime);
                    if (nextSection != null)
                    {
                        _currentTime = nextSection.StartTime;
                        VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                    }
                    else
                    {
                        _playbackTimer.Stop();
                        _isPlaying = false;
                        VideoPlayer.Pause();
                        PlayButton.Content = _isJapanese ? "▶ 再生" : "▶ Play";
                        UpdateEncodeModeLabel();
                        _currentTime = _sections.Last().EndTime;
                        VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                    }
                }
            }

            // The label and canvas update on every tick, so the whole timeline is rebuilt about 20
            // times per second.
            CurrentTimeLabel.Text = FormatTime(_currentTime);
            DrawTimeline();

            // Handled by MediaEnded event, but safe check
            if (VideoPlayer.NaturalDuration is not null && VideoPlayer.Position >= VideoPlayer.NaturalDuration)
            {
                // Stops the timer if the player reports its end position and MediaEnded has not
                // already done so.
                _playbackTimer.Stop();
                _isPlaying = false;
                UpdateEncodeModeLabel();
            }
        }

        // ============================================================
        // Trim Controls
        // ============================================================

        private void OnSetStart(object sender, RoutedEventArgs e)
        {
            // Uses the playhead, clamped to the video length. A point on or inside a committed
            // section is refused with a Japanese-only message.
            double targetTime = Math.Clamp(_currentTime, 0, _duration);
            if (_sections.Any(s => targetTime >= s.StartTime && targetTime <= s.EndTime))
            {
                MessageBox.Show(
                    "指定された開始点は、すでに登録されているセクションの内部です。",
                    "重複の防止", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only the start is set; its order against the end is not checked here, because
            // OnAddSection sorts the two with Min/Max.
            _trimStartTime = targetTime;
            StatusLabel.Text = "Start set to: " + FormatTime(_trimStartTime);
            DrawTimeline();
        }

        private void OnSetEnd(object sender, RoutedEventArgs e)
        {
            // Mirror of OnSetStart for the end point, with the same inclusive inside-section test.
            double targetTime = Math.Clamp(_currentTime, 0, _duration);
            if (_sections.Any(s => targetTime >= s.StartTime && targetTime <= s.EndTime))
            {
                MessageBox.Show(
                    "指定された終了点は、すでに登録されているセクションの内部です。",
                    "重複の防止", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _trimEndTime = targetTime;
            StatusLabel.Text = "End set to: " + FormatTime(_trimEndTime);
            DrawTimeline();
        }

        /// <summary>
        /// Commits the pending range. Unset ends mean the whole video, the ends are ordered and
        /// optionally snapped like the timeline preview, and the result is rejected if it overlaps
        /// a committed section or is shorter than 50 ms.
        /// </summary>
        private void OnAddSection(object sender, RoutedEventArgs e)
        {
            if (_metadata is null || _keyframes is null)
            {
                MessageBox.Show("Please load a video first.", "No Video",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With neither end set, Enter or the button adds the full video as one section.
            double startTime = _trimStartTime >= 0 ? _trimStartTime : 0;
            double endTime = _trimEndTime >= 0 ? _trimEndTime : _duration;

            // Ensure start < end
            double actualStart = Math.Min(startTime, endTime);
            double actualEnd = Math.Max(startTime, endTime);

            // Snap ranges to nearest surrounding keyframes if snap is enabled
            if (_keyframes is not null)
            {
                if ((KeyframeSnapToggle.IsChecked ?? false) && _keyframes.Timestamps.Count > 0)
                {
                    // The start moves forward to FindNextKeyframe and the end back to
                    // FindPreviousKeyframe. If that pair is still ordered it is committed as is.
                    double snappedStart = _keyframes.FindNextKeyframe(actualStart);
                    double snappedEnd = _keyframes.FindPreviousKeyframe(actualEnd);

                    if (snappedStart < snappedEnd)
                    {
                        // Perfectly mapped to surrounding keyframe boundaries
                        actualStart = snappedStart;
                        actualEnd = snappedEnd;
                    }
                    else
                    {
                        // Otherwise, shrink the range to the closest internal keyframes 
                        double innerS = _keyframes.FindPreviousKeyframe(actualStart);
                        double innerE = _keyframes.FindNextKeyframe(actualEnd);
                        // Fallback when the first pair is not ordered: the opposite lookups are
                        // used if they are ordered and the end is positive. Otherwise the
                        // unsnapped range is kept.
                        if (innerS < innerE && innerE > 0)
                        {
                            actualStart = innerS;
                            actualEnd = innerE;
                        }
                    }
                }
            }

            // The overlap test is strict, so touching is allowed. Against an existing 10–20, a new
            // 20–30 gives max 20 < min 20, which is false, so it is accepted; a new 15–25 gives 15
            // < 20 and is refused.
            bool isOverlap = _sections.Any(s => Math.Max(actualStart, s.StartTime) < Math.Min(actualEnd, s.EndTime));
            if (isOverlap)
            {
                MessageBox.Show(
                    "指定された範囲は、すでに登録されているセクションと重複しています。",
                    "範囲の重複", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Order is set to the current count, so a new section is appended at the end of the
            // list even if it lies earlier in time.
            var section = new TrimSection(actualStart, actualEnd, _sections.Count);
            // The length check comes after the overlap check, so an overlapping range shows the
            // overlap message even when it is also too short.
            if (section.Duration < MinSectionDuration)
            {
                MessageBox.Show($"Section must be at least {MinSectionDuration * 1000:F0}ms long.",
                    "Invalid Section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The list, timeline and label are refreshed, and the pending range is cleared so the
            // next selection starts fresh.
            _sections.Add(section);
            RefreshSectionList();
            _trimStartTime = -1;
            _trimEndTime = -1;
            DrawTimeline();
            UpdateEncodeModeLabel();
            StatusLabel.Text = $"Section {_sections.Count} added: {FormatTime(section.StartTime)} → {FormatTime(section.EndTime)} ({FormatTime(section.Duration)})";
        }

        /// <summary>
        /// Rebuilds every list row from _sections in order, so row index and section index match,
        /// which OnRemoveSection relies on. The row colour is green only when AnalyzeSection
        /// reports Green; any other status, including the default-constructed analysis used when
        /// no keyframes are loaded, is orange.
        /// </summary>
        private void RefreshSectionList()
        {
            // Clear list and reset items source to avoid PropertyDescriptor lookup exceptions on mixed anonymous types
            SectionList.ItemsSource = null;
            // The same list instance is refilled, so the source is detached first; reassigning it
            // afterwards makes the ListBox build its rows again.
            _displayItems.Clear();

            for (int i = 0; i < _sections.Count; i++)
            {
                var s = _sections[i];
                var analysis = _keyframes is not null ? _engine.AnalyzeSection(s, _keyframes) : new SectionAnalysis();
                
                // Row numbers are 1-based (#1, #2, …), while Order is 0-based.
                _displayItems.Add(new SectionDisplayItem
                {
                    Section = s,
                    OrderText = $"#{i+1}",
                    DisplayText = FormatTime(s.StartTime) + " → " + FormatTime(s.EndTime),
                    DurationText = FormatTime(s.Duration),
                    StatusColor = analysis.Status == SectionEncodeStatus.Green 
                        ? new SolidColorBrush(Colors.Green) 
                        : new SolidColorBrush(Colors.Orange)
                });
            }
            
            SectionList.ItemsSource = _displayItems;
            // The count text is English-only and empty when there are no sections; "s" is added
            // from two sections on.
            SectionCountLabel.Text = _sections.Count > 0 ? $"{_sections.Count} section{(_sections.Count > 1 ? "s" : "")} selected" : "";
        }

        private void OnRemoveSection(object sender, RoutedEventArgs e)
        {
            // The selected row index is used directly as the _sections index, which holds because
            // RefreshSectionList builds rows in list order.
            int idx = SectionList.SelectedIndex;
            if (idx >= 0 && idx < _sections.Count)
            {
                // The selection is cleared before the list changes so that the old selected row is
                // not carried into the rebuilt list.
                SectionList.SelectedIndex = -1; // Clear selection first
                _sections.RemoveAt(idx);
                  
                // Renumber
                for (int i = 0; i < _sections.Count; i++)
                    _sections[i].Order = i;

                // After removal the remaining sections are renumbered to 0…n-1, then the list,
                // timeline and encode label are refreshed to match.
                RefreshSectionList();
                DrawTimeline();
                UpdateEncodeModeLabel();
            }
        }

        /// <summary>
        /// Removes every section but keeps the pending trim range and the playhead.
        /// </summary>
        private void OnClearSections(object sender, RoutedEventArgs e)
        {
            SectionList.SelectedIndex = -1; // Clear selection first
            _sections.Clear();
            RefreshSectionList();
            DrawTimeline();
            UpdateEncodeModeLabel();
        }

        private void OnSectionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changed - do not jump the player playhead automatically.
            // An explicit double-click is required to seek the player to this section.
        }

        /// <summary>
        /// Seeking is tied to double-click so that changing the selection alone never moves the
        /// playhead.
        /// </summary>
        private void OnSectionDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SectionList.SelectedItem is SectionDisplayItem item)
            {
                _currentTime = item.Section.StartTime;
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                DrawTimeline();
            }
        }

        /// <summary>
        /// Allows a move effect everywhere over the list, so the drop handler alone decides whether
        /// a reorder happens.
        /// </summary>
        private void OnSectionDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void OnSectionDragEnter(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Starts the reorder drag that OnSectionDrop completes, carrying the selected row's index
        /// as text, when the pointer moves with the left button held over that row.
        /// </summary>
        private void OnSectionMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed &&
                ItemsControl.ContainerFromElement(SectionList, (DependencyObject)e.OriginalSource) is ListBoxItem { IsSelected: true })
            {
                DragDrop.DoDragDrop(SectionList, SectionList.SelectedIndex.ToString(), DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Expects the dragged row's index as text. The target row is estimated from the drop
        /// height at about 35 px per row and clamped to the list, so a drop at y = 80 targets index
        /// 2.
        /// </summary>
        private void OnSectionDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.StringFormat) && 
                int.TryParse(e.Data.GetData(DataFormats.StringFormat) as string, out int oldIndex))
            {
                // Calculate target index based on drop location relative to ListBox
                var pos = e.GetPosition(SectionList);
                int newIndex = (int)Math.Min(pos.Y / 35, _sections.Count - 1); // Approximate item height
                newIndex = Math.Max(0, newIndex);

                // A drop on the same row or an invalid source index changes nothing.
                if (oldIndex != newIndex && oldIndex >= 0 && oldIndex < _sections.Count)
                {
                    // The section is removed and then inserted at the target index counted in the
                    // shortened list, after which all Order values are renumbered.
                    var item = _sections[oldIndex];
                    _sections.RemoveAt(oldIndex);
                    _sections.Insert(newIndex, item);
                    
                    // Renumber
                    for (int i = 0; i < _sections.Count; i++)
                        _sections[i].Order = i;
                    
                    RefreshSectionList();
                    DrawTimeline();
                }
            }
        }

        // ============================================================
        // Crop Controls
        // ============================================================

        private void OnCropModeChanged(object sender, RoutedEventArgs e)
        {
            // The crop toggle shows or hides the info label, overlay canvas and warning banner
            // together.
            _isCropMode = CropModeToggle.IsChecked ?? false;
            CropInfoLabel.Visibility = _isCropMode ? Visibility.Visible : Visibility.Collapsed;
            CropCanvas.Visibility = _isCropMode ? Visibility.Visible : Visibility.Collapsed;
            CropWarningBanner.Visibility = _isCropMode ? Visibility.Visible : Visibility.Collapsed;

            // In crop mode the encode label is overridden and an almost transparent background
            // (alpha 1) is set. The canvas background is non-null only after this, which makes its
            // empty areas hit-testable and lets presses over the video start a crop drag.
            if (_isCropMode)
            {
                EncodeModeLabel.Text = "Crop Mode (Full Re-encode)";
                EncodeModeLabel.Foreground = new SolidColorBrush(Colors.Orange);
                
                // Make the crop canvas cover the whole video element to capture mouse gestures, 
                // but do not draw anything until user drags.
                if (VideoPlayer.Source != null)
                {
                    CropCanvas.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)); // transparent but hit-testable
                }
            }
            else
            {
                // Turning crop off discards the rectangle and returns the encode label to the
                // section-based text.
                _cropInfo = null;
                CropRect.Visibility = Visibility.Collapsed;
                CropDimLabel.Visibility = Visibility.Collapsed;
                CropInfoLabel.Text = "";
                UpdateEncodeModeLabel();
            }
        }

        /// <summary>
        /// Returns the letterboxed area where the video is actually drawn inside the crop canvas. A
        /// 1920×1080 video in an 800×600 canvas gives container ratio 1.33 &lt; 1.78, so the area
        /// is 800×450 at y = 75. It returns an empty rect when any size is unknown, and callers
        /// test for that.
        /// </summary>
        private Rect GetVideoDisplayRect()
        {
            if (VideoPlayer.NaturalVideoWidth <= 0 || VideoPlayer.NaturalVideoHeight <= 0 || CropCanvas.ActualWidth <= 0 || CropCanvas.ActualHeight <= 0)
            {
                return new Rect(0, 0, 0, 0);
            }

            // The aspect ratio comes from the decoded frame size the player reports, not from the
            // probe metadata.
            double videoAspect = (double)VideoPlayer.NaturalVideoWidth / VideoPlayer.NaturalVideoHeight;
            double containerWidth = CropCanvas.ActualWidth;
            double containerHeight = CropCanvas.ActualHeight;

            double displayWidth, displayHeight, displayX, displayY;
            // A wider container fits the height and centres horizontally; otherwise the width fits
            // and the video is centred vertically.
            if (containerWidth / containerHeight > videoAspect)
            {
                displayHeight = containerHeight;
                displayWidth = containerHeight * videoAspect;
                displayX = (containerWidth - displayWidth) / 2.0;
                displayY = 0;
            }
            else
            {
                displayWidth = containerWidth;
                displayHeight = containerWidth / videoAspect;
                displayX = 0;
                displayY = (containerHeight - displayHeight) / 2.0;
            }

            return new Rect(displayX, displayY, displayWidth, displayHeight);
        }

        /// <summary>
        /// Picks the gesture for a press or hover. Within 8 px of two edges gives a corner; one
        /// edge within the rectangle's extended band gives that edge; strictly inside gives Move;
        /// anything else, or no visible rectangle, starts a new rectangle.
        /// </summary>
        private CropDragMode GetCropDragMode(System.Windows.Point mousePos)
        {
            if (!_isCropMode || CropRect.Visibility != Visibility.Visible || CropRect.Width <= 0 || CropRect.Height <= 0)
            {
                return CropDragMode.Create;
            }

            // Canvas.GetLeft/Top give the rectangle's stored position; Width and Height are its
            // current size.
            double xC = Canvas.GetLeft(CropRect);
            double yC = Canvas.GetTop(CropRect);
            double wC = CropRect.Width;
            double hC = CropRect.Height;
            double rightC = xC + wC;
            double bottomC = yC + hC;

            const double threshold = 8.0;

            bool nearLeft = Math.Abs(mousePos.X - xC) <= threshold;
            bool nearRight = Math.Abs(mousePos.X - rightC) <= threshold;
            bool nearTop = Math.Abs(mousePos.Y - yC) <= threshold;
            bool nearBottom = Math.Abs(mousePos.Y - bottomC) <= threshold;

            // The edge bands extend 8 px beyond the rectangle, so grabbing just outside an edge
            // still resizes instead of starting a new rectangle.
            bool withinVerticalBand = mousePos.Y >= yC - threshold && mousePos.Y <= bottomC + threshold;
            bool withinHorizontalBand = mousePos.X >= xC - threshold && mousePos.X <= rightC + threshold;

            // Corners are tested before single edges because a corner press also matches both edge
            // tests.
            if (nearLeft && nearTop) return CropDragMode.ResizeTopLeft;
            if (nearRight && nearTop) return CropDragMode.ResizeTopRight;
            if (nearLeft && nearBottom) return CropDragMode.ResizeBottomLeft;
            if (nearRight && nearBottom) return CropDragMode.ResizeBottomRight;

            if (nearLeft && withinVerticalBand) return CropDragMode.ResizeLeft;
            if (nearRight && withinVerticalBand) return CropDragMode.ResizeRight;
            if (nearTop && withinHorizontalBand) return CropDragMode.ResizeTop;
            if (nearBottom && withinHorizontalBand) return CropDragMode.ResizeBottom;

            // Inside but not near borders -> Move
            if (mousePos.X > xC && mousePos.X < rightC && mousePos.Y > yC && mousePos.Y < bottomC)
            {
                return CropDragMode.Move;
            }

            // Outside the rectangle and away from its edges, a press starts a fresh rectangle and
            // the old one is replaced.
            return CropDragMode.Create;
        }

        /// <summary>
        /// Shows the cursor for the gesture a press would start at this point: arrows for move and
        /// resize, a cross for a new rectangle.
        /// </summary>
        private void UpdateCropCursor(System.Windows.Point mousePos)
        {
            switch (GetCropDragMode(mousePos))
            {
                case CropDragMode.Move:
                    CropCanvas.Cursor = System.Windows.Input.Cursors.SizeAll;
                    break;
                case CropDragMode.ResizeLeft:
                case CropDragMode.ResizeRight:
                    CropCanvas.Cursor = System.Windows.Input.Cursors.SizeWE;
                    break;
                case CropDragMode.ResizeTop:
                case CropDragMode.ResizeBottom:
                    CropCanvas.Cursor = System.Windows.Input.Cursors.SizeNS;
                    break;
                case CropDragMode.ResizeTopLeft:
                case CropDragMode.ResizeBottomRight:
                    CropCanvas.Cursor = System.Windows.Input.Cursors.SizeNWSE;
                    break;
                case CropDragMode.ResizeTopRight:
                case CropDragMode.ResizeBottomLeft:
                    CropCanvas.Cursor = System.Windows.Input.Cursors.SizeNESW;
                    break;
                default:
                    CropCanvas.Cursor = System.Windows.Input.Cursors.Cross;
                    break;
            }
        }

        private void OnCropMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Works only in crop mode with a loaded source whose display area is known.
            if (!_isCropMode || VideoPlayer.Source == null) return;
            var displayRect = GetVideoDisplayRect();
            if (displayRect.Width <= 0 || displayRect.Height <= 0) return;

            // The press point is clamped to the display area for the rectangle's origin, but the
            // gesture is chosen from the unclamped point, so edge grabs near the video border
            // still work.
            var pos = e.GetPosition(CropCanvas);

            // Clamp mouse down start point strictly within the displayed video area
            var startPos = new System.Windows.Point(
                Math.Clamp(pos.X, displayRect.X, displayRect.X + displayRect.Width),
                Math.Clamp(pos.Y, displayRect.Y, displayRect.Y + displayRect.Height));

            _cropDragMode = GetCropDragMode(pos);
            _cropLastMousePos = startPos;

            // A new rectangle starts at zero size at the clamped point and grows as the pointer
            // moves; its size label becomes visible immediately.
            if (_cropDragMode == CropDragMode.Create)
            {
                _isDraggingCrop = true;
                _cropStart = new System.Windows.Point(startPos.X, startPos.Y);

                Canvas.SetLeft(CropRect, _cropStart.X);
                Canvas.SetTop(CropRect, _cropStart.Y);
                CropRect.Width = 0;
                CropRect.Height = 0;
                CropRect.Visibility = Visibility.Visible;
                CropDimLabel.Visibility = Visibility.Visible;
            }
            else
            {
                // Other gestures keep the existing rectangle and change it by deltas from
                // _cropLastMousePos in OnCropMouseMove.
                _isDraggingCrop = true;
                double l = Canvas.GetLeft(CropRect);
                double t = Canvas.GetTop(CropRect);
                // Canvas.Left/Top return NaN when never set, so those are read as 0.
                _cropInitialRect = new Rect(double.IsNaN(l) ? 0 : l, double.IsNaN(t) ? 0 : t, CropRect.Width, CropRect.Height);
            }
            CropCanvas.CaptureMouse();
        }

        /// <summary>
        /// When no drag is active this only updates the hover cursor. During a drag it clamps the
        /// pointer to the displayed video, changes the rectangle for the current gesture, and shows
        /// the size the rectangle would have in source pixels.
        /// </summary>
        private void OnCropMouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(CropCanvas);
            if (!_isDraggingCrop)
            {
                if (_isCropMode && VideoPlayer.Source != null)
                {
                    UpdateCropCursor(pos);
                }
                return;
            }

            // Leaves the rectangle unchanged if the display area is not known yet.
            var displayRect = GetVideoDisplayRect();
            if (displayRect.Width <= 0 || displayRect.Height <= 0) return;

            // Clamp mouse position within the video canvas
            double posX = Math.Clamp(pos.X, displayRect.X, displayRect.X + displayRect.Width);
            double posY = Math.Clamp(pos.Y, displayRect.Y, displayRect.Y + displayRect.Height);

            // The corner at the press stays fixed; Min and Abs normalise the rectangle so it can
            // be drawn in any direction.
            if (_cropDragMode == CropDragMode.Create)
            {
                double x = Math.Min(_cropStart.X, posX);
                double y = Math.Min(_cropStart.Y, posY);
                double w = Math.Abs(posX - _cropStart.X);
                double h = Math.Abs(posY - _cropStart.Y);

                Canvas.SetLeft(CropRect, x);
                Canvas.SetTop(CropRect, y);
                CropRect.Width = w;
                CropRect.Height = h;
            }
            else
            {
                // Deltas come from the last clamped position, so once the pointer passes the video
                // edge no further movement is applied.
                double dx = posX - _cropLastMousePos.X;
                double dy = posY - _cropLastMousePos.Y;

                double curL = Canvas.GetLeft(CropRect);
                double curT = Canvas.GetTop(CropRect);
                double curW = CropRect.Width;
                double curH = CropRect.Height;

                switch (_cropDragMode)
                {
                    // Move keeps the size and clamps the top-left so the whole rectangle stays
                    // inside the display area.
                    case CropDragMode.Move:
                        curL += dx;
                        curT += dy;
                        curL = Math.Clamp(curL, displayRect.X, displayRect.X + displayRect.Width - curW);
                        curT = Math.Clamp(curT, displayRect.Y, displayRect.Y + displayRect.Height - curH);
                        break;
                    // The left edge moves while the right edge stays fixed, keeping at least 5 px
                    // of width. With curL 100, curW 200 and dx -30, newL is 70 and the width
                    // becomes 230, if the display area starts at or before 70.
                    case CropDragMode.ResizeLeft:
                        double newL = Math.Clamp(curL + dx, displayRect.X, curL + curW - 5);
                        curW -= (newL - curL);
                        curL = newL;
                        break;
                    case CropDragMode.ResizeRight:
                        // The right edge is limited by the display area and by the 5 px minimum;
                        // the left edge does not move.
                        curW = Math.Clamp(curW + dx, 5, displayRect.X + displayRect.Width - curL);
                        break;
                    case CropDragMode.ResizeTop:
                        double newT = Math.Clamp(curT + dy, displayRect.Y, curT + curH - 5);
                        curH -= (newT - curT);
                        curT = newT;
                        break;
                    case CropDragMode.ResizeBottom:
                        curH = Math.Clamp(curH + dy, 5, displayRect.Y + displayRect.Height - curT);
                        break;
                    // Corner cases combine the matching horizontal and vertical edge rules
                    // unchanged.
                    case CropDragMode.ResizeTopLeft:
                        newL = Math.Clamp(curL + dx, displayRect.X, curL + curW - 5);
                        curW -= (newL - curL);
                        curL = newL;
                        newT = Math.Clamp(curT + dy, displayRect.Y, curT + curH - 5);
                        curH -= (newT - curT);
                        curT = newT;
                        break;
                    case CropDragMode.ResizeTopRight:
                        curW = Math.Clamp(curW + dx, 5, displayRect.X + displayRect.Width - curL);
                        newT = Math.Clamp(curT + dy, displayRect.Y, curT + curH - 5);
                        curH -= (newT - curT);
                        curT = newT;
                        break;
                    case CropDragMode.ResizeBottomLeft:
                        newL = Math.Clamp(curL + dx, displayRect.X, curL + curW - 5);
                        curW -= (newL - curL);
                        curL = newL;
                        curH = Math.Clamp(curH + dy, 5, displayRect.Y + displayRect.Height - curT);
                        break;
                    case CropDragMode.ResizeBottomRight:
                        curW = Math.Clamp(curW + dx, 5, displayRect.X + displayRect.Width - curL);
                        curH = Math.Clamp(curH + dy, 5, displayRect.Y + displayRect.Height - curT);
                        break;
                }

                Canvas.SetLeft(CropRect, curL);
                Canvas.SetTop(CropRect, curT);
                CropRect.Width = curW;
                CropRect.Height = curH;

                // Updated only for move and resize; a new rectangle always measures from the fixed
                // _cropStart.
                _cropLastMousePos = new System.Windows.Point(posX, posY);
            }

            // Shows the size in source pixels next to the rectangle's right edge, updating live
            // during any gesture.
            double cropLeft = Canvas.GetLeft(CropRect);
            double cropTop = Canvas.GetTop(CropRect);
            double cropW = CropRect.Width;
            double cropH = CropRect.Height;

            // Scale: actual video pixels per display pixel
            double scaleX = VideoPlayer.NaturalVideoWidth / displayRect.Width;
            // Source pixels per display pixel. With 1080 source rows shown in 450 display pixels,
            // scaleY is 2.4, so a 100 px high rectangle reads as 240.
            double scaleY = VideoPlayer.NaturalVideoHeight / displayRect.Height;

            // Truncated to int. Rounding to even sizes happens only on mouse-up, so the live label
            // can show an odd size.
            int actualW = (int)(cropW * scaleX);
            int actualH = (int)(cropH * scaleY);

            CropDimLabel.Text = $"{actualW} x {actualH}";
            Canvas.SetLeft(CropDimLabel, cropLeft + cropW + 5);
            Canvas.SetTop(CropDimLabel, cropTop);
        }

        /// <summary>
        /// Ends the drag and turns the on-screen rectangle into _cropInfo in source pixels.
        /// Rectangles of 5 display pixels or less in either direction, or that collapse to zero
        /// after conversion, are discarded.
        /// </summary>
        private void OnCropMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingCrop) return;
            _isDraggingCrop = false;
            _cropDragMode = CropDragMode.None;
            CropCanvas.ReleaseMouseCapture();

            // If the display area is unknown at release, the previous _cropInfo stays untouched.
            var displayRect = GetVideoDisplayRect();
            if (displayRect.Width <= 0 || displayRect.Height <= 0) return;

            if (CropRect.Width > 5 && CropRect.Height > 5)
            {
                double scaleX = VideoPlayer.NaturalVideoWidth / displayRect.Width;
                double scaleY = VideoPlayer.NaturalVideoHeight / displayRect.Height;

                double cropLeft = Canvas.GetLeft(CropRect);
                double cropTop = Canvas.GetTop(CropRect);
                // Offsets are measured from the display area's origin, not the canvas, so the
                // letterbox bars are not counted.
                int x = (int)((cropLeft - displayRect.X) * scaleX);
                int y = (int)((cropTop - displayRect.Y) * scaleY);
                int w = (int)(CropRect.Width * scaleX);
                int h = (int)(CropRect.Height * scaleY);

                // Clamping keeps the origin inside the frame, and the width and height are then
                // cut so the rectangle does not run past the right or bottom edge.
                x = Math.Clamp(x, 0, VideoPlayer.NaturalVideoWidth);
                y = Math.Clamp(y, 0, VideoPlayer.NaturalVideoHeight);
                w = Math.Min(w, VideoPlayer.NaturalVideoWidth - x);
                h = Math.Min(h, VideoPlayer.NaturalVideoHeight - y);

                // Ensure even dimensions (FFmpeg requirement)
                w = (w / 2) * 2;
                // Example: a 100.5 px high display rectangle at scale 2.4 gives 241.2, truncated
                // to 241 and then rounded down to 240.
                h = (h / 2) * 2;

                // Only a non-empty result becomes _cropInfo; otherwise the overlay is hidden as if
                // no rectangle had been drawn.
                if (w > 0 && h > 0)
                {
                    _cropInfo = new CropInfo(x, y, w, h);
                    CropInfoLabel.Text = $"Crop: {w}x{h} at ({x},{y})";
                }
                else
                {
                    _cropInfo = null;
                    CropRect.Visibility = Visibility.Collapsed;
                    CropDimLabel.Visibility = Visibility.Collapsed;
                    CropInfoLabel.Text = "";
                }
            }
            else
            {
                // Too small to use, so it is treated as a click: the rectangle and any earlier
                // crop are removed.
                CropRect.Visibility = Visibility.Collapsed;
                CropDimLabel.Visibility = Visibility.Collapsed;
                _cropInfo = null;
                CropInfoLabel.Text = "";
            }
        }

        // ============================================================
        // Export
        // ============================================================

        private async void OnExport(object sender, RoutedEventArgs e)
        {
            // Export needs a loaded video with keyframes and at least one section; in crop mode it
            // also needs a finished crop rectangle.
            if (_metadata is null || _keyframes is null || _sections.Count == 0)
            {
                MessageBox.Show("Please load a video and add at least one section to export.",
                    "No Sections", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_isCropMode && _cropInfo is null)
            {
                MessageBox.Show("Please define a crop area on the video preview first.",
                    "No Crop Area", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Crop export re-encodes everything, so it asks for confirmation before the save
            // dialog opens.
            if (_isCropMode)
            {
                var confirmResult = MessageBox.Show(
                    "Crop mode is enabled. This will perform a full re-encode of the video, which will take significantly longer than smart render mode.\n\nDo you want to continue?",
                    "Crop Mode Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirmResult != MessageBoxResult.Yes) return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "MP4 files|*.mp4",
                DefaultExt = ".mp4",
                Title = "Save trimmed video as"
            };

            // Cancelling the save dialog leaves the UI as it was; nothing has been disabled yet.
            if (dialog.ShowDialog() != true) return;

            // The export button is disabled for the duration of the export so a second export
            // cannot start at the same time.
            ExportButton.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 0;
            ProgressLabel.Text = "Preparing export...";

            try
            {
                // Check for VFR
                string inputPath = VideoPlayer.Source?.LocalPath ?? "";
                // The input path is taken from the player's source URI rather than
                // _currentVideoPath. The variable-frame-rate result is passed to the engine with
                // the sections.
                bool isVFR = await _ffmpeg.IsVfrAsync(inputPath);

                // The engine reports progress as a fraction from 0 to 1, which is scaled to 0–100
                // for the bar and label. Progress created on the UI thread posts its callback to
                // the UI context, and Dispatcher.Invoke there runs it directly.
                var progress = new Progress<double>(pct =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = pct * 100;
                        ProgressLabel.Text = $"Exporting... {pct * 100:F0}%";
                    });
                });

                TrimResult result;
                // Both branches call the same engine method; passing a crop selects the full
                // re-encode, and passing null leaves the choice to the engine's smart render.
                if (_isCropMode && _cropInfo is not null)
                {
                    StatusLabel.Text = "Exporting with crop (full re-encode)...";
                    result = await _engine.RenderSectionsAsync(inputPath, dialog.FileName,
                        _sections, _metadata, _keyframes, isVFR, _cropInfo, progress);
                }
                else
                {
                    StatusLabel.Text = "Exporting with smart render...";
                    result = await _engine.RenderSectionsAsync(inputPath, dialog.FileName,
                        _sections, _metadata, _keyframes, isVFR, null, progress);
                }

                // A failure reported by the engine shows its ErrorMessage; exceptions are caught
                // separately below.
                if (result.Success)
                {
                    ProgressBar.Value = 100;
                    ProgressLabel.Text = "Export complete!";
                    StatusLabel.Text = $"Export complete: {dialog.FileName}";
                    MessageBox.Show(
                        $"Export completed successfully!\n\nOutput: {dialog.FileName}",
                        "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    StatusLabel.Text = $"Export failed: {result.ErrorMessage}";
                    MessageBox.Show($"Export failed:\n\n{result.ErrorMessage}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                StatusLabel.Text = $"Export error: {ex.Message}";
                MessageBox.Show($"Export error:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button is enabled again first; the bar and its final text stay visible for
                // another 1.5 s before they are hidden, so the result can be read.
                ExportButton.IsEnabled = true;
                await Task.Delay(1500);
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressLabel.Text = "";
            }
        }

        // ============================================================
        // Menu & Window Handlers
        // ============================================================

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            // The localized about text with features and the licence notice for the bundled FFmpeg
            // executables.
            string aboutMsg = _isJapanese
                ? "Super Fast Video Trimmer v1.0\n\n" +
                  "Windows向けの超軽量・高速ビデオトリミングアプリ。\n\n" +
                  "主な機能:\n" +
                  "  - スマートレンダリング: 部分再エンコードによる無劣化カット処理\n" +
                  "  - 複数セクションの切り出しと結合\n" +
                  "  - 矩形クロップモード\n" +
                  "  - 無劣化コピー用キーフレームスナップ\n\n" +
                  "Copyright:\n" +
                  "  © 2026 Example Developer. All rights reserved.\n\n" +
                  "Visit Homepage:\n" +
                  "  https://homepage.example/\n\n" +
                  "ライセンス通知:\n" +
                  "\n" +
                  "本アプリケーションは、GNU Lesser General Public License (LGPL) バージョン2.1に基づいてライセンスされたFFmpegバイナリを使用しています。\n" +
                  "\n" +
                  "  - FFmpegはFFmpeg開発チームの著作物です (https://ffmpeg.org)\n" +
                  "  - 本アプリケーションはFFmpegのソースコードを改変していません\n" +
                  "  - ユーザーは、同梱されているffmpeg.exe / ffprobe.exeを同バージョンの互換性のあるビルドに置き換える権利を有します"
                : "Super Fast Video Trimmer v1.0\n\n" +
                  "Ultra-lightweight, high-speed video trimming for Windows.\n\n" +
                  "Features:\n" +
                  "  - Smart Rendering: Partial re-encode for instant cuts\n" +
                  "  - Multi-section trim & combine\n" +
                  "  - Rectangular crop mode\n" +
                  "  - Keyframe snap for lossless copy\n\n" +
                  "Copyright:\n" +
                  "  © 2026 Example Developer. All rights reserved.\n\n" +
                  "Visit Homepage:\n" +
                  "  https://homepage.example/\n\n" +
                  "License Notice:\n" +
                  "\n" +
                  "This application uses FFmpeg binaries licensed under the GNU Lesser General Public License (LGPL) version 2.1.\n" +
                  "\n" +
                  "  - FFmpeg is the work of the FFmpeg development team (https://ffmpeg.org)\n" +
                  "  - This application does not modify the FFmpeg source code\n" +
                  "  - Users have the right to replace the bundled ffmpeg.exe / ffprobe.exe with a compatible build of the same version";
            // The dialog title follows the current language, like the text above it.
            string aboutTitle = _isJapanese ? "バージョン情報 - Super Fast Video Trimmer" : "About - Super Fast Video Trimmer";
            MessageBox.Show(aboutMsg, aboutTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes through the normal path, so OnWindowClosing still stops playback.
        /// </summary>
        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops the timer and the player before the window goes away, so no tick touches controls
        /// that are being torn down.
        /// </summary>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _playbackTimer.Stop();
            VideoPlayer.Stop();
        }

        /// <summary>
        /// Lets the custom title bar move the window. DragMove is called only for the left button,
        /// since it requires that button to be down.
        /// </summary>
        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Minimises the window from the custom title bar button.
        /// </summary>
        private void OnMinimizeWindowClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Switches between maximized and normal on each click.
        /// </summary>
        private void OnMaximizeWindowClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnCloseWindowClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Turning the section-only preview on moves the playhead to the first listed section, so
        /// playback starts inside the preview.
        /// </summary>
        private void OnPlaySelectedSectionsOnlyChecked(object sender, RoutedEventArgs e)
        {
            if (_sections.Count > 0)
            {
                _currentTime = _sections[0].StartTime;
                VideoPlayer.Position = TimeSpan.FromSeconds(_currentTime);
                CurrentTimeLabel.Text = FormatTime(_currentTime);
                DrawTimeline();
            }
        }
        /// <summary>
        /// Crop mode always wins. Otherwise "Partial Re-encode" appears when any section is
        /// classified Orange, and "Full Copy" when none is. All texts here are
        /// English-only.
        /// </summary>
        private void UpdateEncodeModeLabel()
        {
            if (_isCropMode)
            {
                EncodeModeLabel.Text = "Crop Mode (Full Re-encode)";
                EncodeModeLabel.Foreground = new SolidColorBrush(Colors.Orange);
            }
            else if (_sections.Count == 0 || _keyframes is null)
            {
                EncodeModeLabel.Text = "Ready";
                EncodeModeLabel.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                // Runs AnalyzeSection for each section on every refresh until one needs
                // re-encoding.
                bool needsReencoding = _sections.Any(s => _engine.AnalyzeSection(s, _keyframes).Status == SectionEncodeStatus.Orange);
                EncodeModeLabel.Text = needsReencoding ? "Partial Re-encode" : "Full Copy (Fastest)";
                EncodeModeLabel.Foreground = needsReencoding
                    ? new SolidColorBrush(Colors.Orange)
                    : new SolidColorBrush(Colors.Green);
            }
        }

        // ============================================================
        // Helpers
        // ============================================================

        private string FormatTime(double seconds)
        {
            // Formats as hours:minutes:seconds.milliseconds with the invariant culture, so 75.5 s
            // becomes 00:01:15.500. The hh part shows only the hours component, so whole days are
            // not shown.
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.ToString(@"hh\:mm\:ss\.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The settings file sits in its own folder under the user's roaming application data.
        /// </summary>
        private static string GetSettingsFilePath()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SuperFastVideoTrimmer");
            return Path.Combine(appFolder, "settings.txt");
        }

        /// <summary>
        /// The file holds only "ja" or "en". Any other content, a missing file or a read error
        /// falls through to the UI culture, where any culture name starting with "ja" selects
        /// Japanese.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string filePath = GetSettingsFilePath();
                if (File.Exists(filePath))
                {
                    string lang = File.ReadAllText(filePath).Trim();
                    if (lang == "ja")
                    {
                        _isJapanese = true;
                        return;
                    }
                    else if (lang == "en")
                    {
                        _isJapanese = false;
                        return;
                    }
                }
            }
            catch { }

            // Default to system culture
            _isJapanese = System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the folder on first save. Errors are swallowed, so a failed write only means the
        /// choice is not remembered at the next start.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string filePath = GetSettingsFilePath();
                string? dir = Path.GetDirectoryName(filePath);
                if (dir != null && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Writes just the language code, the same two values LoadSettings accepts.
                File.WriteAllText(filePath, _isJapanese ? "ja" : "en");
            }
            catch { }
        }
    }
}
