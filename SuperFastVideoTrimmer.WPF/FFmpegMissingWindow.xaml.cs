/*
 * Shows a help window in Japanese or English for installing the media engine and lets the user
 * re-check the installation. The constructor fills every label, the two hyperlinks open their
 * addresses through the shell, and the recheck handler probes the executables through the supplied
 * FFmpegWrapper and repeats the startup library search. On success it updates FFME's library
 * folder, sets FFmpegFound and App.FFmpegDllsFound, and shows the green confirmation. Otherwise it
 * reports in orange which part is still missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using SuperFastVideoTrimmer.Core;

namespace SuperFastVideoTrimmer.WPF
{
    public partial class FFmpegMissingWindow : Window
    {
        /// <summary>
        /// Shared with the caller; recheck repoints its executable paths, and the last pair set
        /// stays in place even when both checks fail.
        /// </summary>
        private readonly FFmpegWrapper _ffmpeg;
        /// <summary>
        /// Chosen once at construction; it selects both the static labels and every status message
        /// the recheck writes later.
        /// </summary>
        private bool _isJapanese;

        /// <summary>
        /// Becomes true only when executables and libraries are both found, and nothing sets it
        /// back to false, so it can still be read after the window closes.
        /// </summary>
        public bool FFmpegFound { get; private set; } = false;

        public FFmpegMissingWindow(FFmpegWrapper ffmpeg, bool isJapanese)
        {
            // Must run before ApplyLanguage, which writes into the named elements this call
            // creates.
            InitializeComponent();
            _ffmpeg = ffmpeg;
            _isJapanese = isJapanese;

            // Gives CenterOwner a window to center on.
            this.Owner = Application.Current.MainWindow;

            ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            if (_isJapanese)
            {
                this.Title = "FFmpeg が見つかりません (FFmpeg Not Found)";
                TitleText.Text = "FFmpeg が見つかりません";
                SubtitleText.Text = "ビデオの再生および処理エンジンが必要です";
                MessageText.Text = "ビデオ処理・再生エンジン (FFmpeg) が見つかりません。本アプリを使用するには、FFmpeg 4.4 の共有バイナリ (Shared Build) をダウンロードし、アプリの \\bin フォルダまたは \\ffmpeg フォルダに配置する必要があります。";
                DownloadLinksHeader.Text = "ダウンロードリンク:";
                // A Hyperlink has no plain text property, so its inline content is cleared and
                // replaced; without the Clear, a second call would append a duplicate label.
                OfficialLink.Inlines.Clear();
                OfficialLink.Inlines.Add("FFmpeg 公式ダウンロードページ (ffmpeg.org)");
                GyanLink.Inlines.Clear();
                GyanLink.Inlines.Add("FFmpeg 4.4.1 共有ビルド (GitHub GyanD) - 推奨 (ffmpeg-4.4.1-full_build-shared.7z を選択)");
                InstructionsHeader.Text = "セットアップ手順:";
                InstStep1.Text = "1. 上記リンクから FFmpeg 4.4 系の Shared Build (共有ビルド) をダウンロードします";
                InstStep2.Text = "2. アーカイブから ffmpeg.exe, ffprobe.exe および すべての .dll ファイル群 (avcodec-58.dll 等) を解凍します";
                InstStep3.Text = "3. 解凍したすべてのファイル (exeとdll) を、アプリと同じ場所の \\bin フォルダに配置します";
                InstStep4.Text = "4. 下の「再チェック (Re-check)」ボタンをクリックします";
                FoundMessageText.Text = "FFmpeg が検出されました！このウィンドウを閉じてアプリを開始できます。";
                RecheckButton.Content = "再チェック (Re-check)";
                CloseButton.Content = "閉じる";
            }
            else
            {
                this.Title = "FFmpeg Not Found";
                TitleText.Text = "FFmpeg Not Found";
                SubtitleText.Text = "Video playback and processing engine is required";
                MessageText.Text = "Could not find video processing and playback engine (FFmpeg). To use this app, download FFmpeg 4.4 Shared Build and place it in the app's \\bin or \\ffmpeg directory.";
                DownloadLinksHeader.Text = "Download Links:";
                OfficialLink.Inlines.Clear();
                OfficialLink.Inlines.Add("FFmpeg Official Download Page (ffmpeg.org)");
                GyanLink.Inlines.Clear();
                GyanLink.Inlines.Add("FFmpeg 4.4.1 Shared Build (GitHub GyanD) - Recommended (Select ffmpeg-4.4.1-full_build-shared.7z)");
                InstructionsHeader.Text = "Setup Instructions:";
                InstStep1.Text = "1. Download FFmpeg 4.4 Shared Build from the link above";
                InstStep2.Text = "2. Extract ffmpeg.exe, ffprobe.exe and all .dll files (avcodec-58.dll, etc.) from the archive";
                InstStep3.Text = "3. Place all extracted files (exe and dll) in the \\bin directory at the same location as the app";
                InstStep4.Text = "4. Click the \"Recheck\" button below";
                FoundMessageText.Text = "FFmpeg detected! You can close this window and start the application.";
                RecheckButton.Content = "Recheck";
                CloseButton.Content = "Close";
            }
        }

        /// <summary>
        /// Hands the link's address to the shell so the default handler opens it, and marks the
        /// event handled either way; a failure is reported in English whatever language was chosen.
        /// </summary>
        private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open link: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        private void OnRecheckClick(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole check and is re-enabled in finally, even
            // after an exception; any earlier success box is hidden first.
            RecheckButton.IsEnabled = false;
            StatusText.Text = _isJapanese ? "FFmpegのチェック中..." : "Checking for FFmpeg...";
            StatusText.Visibility = Visibility.Visible;
            FoundBorder.Visibility = Visibility.Collapsed;

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string binExe = Path.Combine(baseDir, "bin", "ffmpeg");
                string binProbe = Path.Combine(baseDir, "bin", "ffprobe");

                // Update paths in wrapper
                _ffmpeg.UpdatePaths(binExe, binProbe);

                // Check whether executables exist in bin
                bool executablesFound = _ffmpeg.CheckAllExist();

                // Fallback: check executables directly in PATH if not found in bin
                if (!executablesFound)
                {
                    // Bare names are tried only when the bin pair fails; whether they are looked
                    // up on the search path depends on FFmpegWrapper.
                    _ffmpeg.UpdatePaths("ffmpeg", "ffprobe");
                    executablesFound = _ffmpeg.CheckAllExist();
                }

                // Check whether DLLs (avcodec-58.dll) exist in any search path
                string[] searchPaths = {
                    Path.Combine(baseDir, "ffmpeg"),
                    Path.Combine(baseDir, "bin", "ffmpeg"),
                    Path.Combine(baseDir, "bin"),
                    baseDir
                };
                // Same folders in the same order as App.OnStartup, so a change to one search must
                // be mirrored in the other; the first match wins.
                string? foundDllPath = null;
                bool dllsFound = false;
                foreach (var path in searchPaths)
                {
                    if (Directory.Exists(path) && Directory.GetFiles(path, "avcodec-58.dll").Length > 0)
                    {
                        foundDllPath = path;
                        dllsFound = true;
                        break;
                    }
                }

                // FFME's folder changes only when libraries were found, so a failed recheck leaves
                // the startup choice in place.
                if (dllsFound)
                {
                    Unosquare.FFME.Library.FFmpegDirectory = foundDllPath ?? baseDir;
                }

                // Both parts are needed; for example, ffmpeg and ffprobe in bin with no
                // avcodec-58.dll anywhere gives executablesFound true and dllsFound false, which
                // takes the last message branch below.
                if (executablesFound && dllsFound)
                {
                    FFmpegFound = true;
                    // App's setter is private, so the flag is set through reflection; the
                    // null-conditional skips the call if the property cannot be found.
                    typeof(App).GetProperty("FFmpegDllsFound", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.SetValue(null, true);
                    StatusText.Visibility = Visibility.Collapsed;
                    FoundBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    if (!executablesFound && !dllsFound)
                    {
                        StatusText.Text = _isJapanese ? "FFmpeg 4.4の実行ファイル(exe)とDLL群がまだ見つかりません。すべてのファイルを \\bin フォルダに配置してください。" : "FFmpeg 4.4 executables (exe) and DLLs not found yet. Please place all files in the \\bin folder.";
                    }
                    else if (!executablesFound)
                    {
                        StatusText.Text = _isJapanese ? "FFmpegの実行ファイル (ffmpeg.exe, ffprobe.exe) が見つかりません。\\bin フォルダに配置されているか確認してください。" : "FFmpeg executables (ffmpeg.exe, ffprobe.exe) not found. Check if they are placed in the \\bin folder.";
                    }
                    else
                    {
                        StatusText.Text = _isJapanese ? "FFmpeg 4.4の共有DLL群 (avcodec-58.dll 等) が見つかりません。FFmpeg 4.4系の共有ビルド (Shared Build) をダウンロードしたか確認してください。" : "FFmpeg 4.4 shared DLLs (avcodec-58.dll, etc.) not found. Verify you downloaded the FFmpeg 4.4 Shared Build.";
                    }
                    // Failure messages are orange and exceptions red; the colour is not reset when
                    // a recheck starts, so the checking message shows in the last colour used.
                    StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Orange);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = _isJapanese ? "チェック中にエラーが発生しました: " + ex.Message : "Error during check: " + ex.Message;
                StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            finally
            {
                RecheckButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Closing leaves FFmpegFound as the last recheck set it.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
