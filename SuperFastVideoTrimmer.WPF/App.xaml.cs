/*
 * Finds the first folder holding avcodec-58.dll at startup, records the result in FFmpegDllsFound
 * and points FFME's FFmpegDirectory at that folder.
 */
using System;
using System.Windows;
using System.IO;

namespace SuperFastVideoTrimmer.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays false unless a search folder holds the library; FFmpegMissingWindow sets it
        /// through reflection after a successful recheck.
        /// </summary>
        public static bool FFmpegDllsFound { get; private set; } = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Setup FFmpeg DLL path for library (supports FFmpeg 4.4 shared DLLs)
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] searchPaths = {
                Path.Combine(baseDir, "ffmpeg"),
                Path.Combine(baseDir, "bin", "ffmpeg"),
                Path.Combine(baseDir, "bin"),
                baseDir
            };

            string? foundDllPath = null;
            // Folders are tried in order and the first match wins, so a copy in ffmpeg shadows one
            // in bin.
            foreach (var path in searchPaths)
            {
                if (Directory.Exists(path) && Directory.GetFiles(path, "avcodec-58.dll").Length > 0)
                {
                    foundDllPath = path;
                    FFmpegDllsFound = true;
                    break;
                }
            }

            Unosquare.FFME.Library.FFmpegDirectory = foundDllPath ?? baseDir;
        }
    }
}
