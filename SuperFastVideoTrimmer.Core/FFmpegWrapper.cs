/*
 * Runs the external ffprobe and ffmpeg programs to inspect a video and cut it. The probing methods
 * run ffprobe and parse its JSON or CSV output into stream metadata, keyframe times, a duration
 * and a frame-rate check, and the render methods take those results as inputs. Smart render writes
 * up to three temporary parts next to the input: a re-encoded head, a stream-copied body and a
 * re-encoded tail. It then joins them with the concat demuxer, or copies the single part, and
 * deletes the parts afterwards. Crop render re-encodes every section through a crop filter and
 * joins the parts the same way, and every external run goes through RunProcessAsync, which throws
 * on a non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using Newtonsoft.Json;
using SuperFastVideoTrimmer.Core.Models;
using System.Linq;

namespace SuperFastVideoTrimmer.Core
{
    public class FFmpegWrapper
    {
        /// <summary>
        /// Both tool paths can be changed through UpdatePaths, and every later call reads the
        /// current values, so a new path takes effect on the next run without rebuilding the
        /// object.
        /// </summary>
        private string _ffmpegPath;
        private string _ffprobePath;

        public string FFmpegPath => _ffmpegPath;
        public string FFprobePath => _ffprobePath;

        /// <summary>
        /// The defaults are bare program names, which are resolved through the system PATH when a
        /// process is started.
        /// </summary>
        public FFmpegWrapper(string ffmpegPath = "ffmpeg", string ffprobePath = "ffprobe")
        {
            _ffmpegPath = ffmpegPath;
            _ffprobePath = ffprobePath;
        }

        /// <summary>
        /// Check whether the FFmpeg executable exists at its path or can be run from the system PATH.
        /// </summary>
        public bool CheckFFmpegExists()
        {
            // Tries the path as given, then with ".exe" appended, and only then launches the
            // program, so a bare name such as the default "ffmpeg" is still found through PATH.
            return File.Exists(_ffmpegPath) || File.Exists(_ffmpegPath + ".exe") || IsInSystemPath(_ffmpegPath);
        }

        public bool CheckFFprobeExists()
        {
            return File.Exists(_ffprobePath) || File.Exists(_ffprobePath + ".exe") || IsInSystemPath(_ffprobePath);
        }

        /// <summary>
        /// Short-circuits, so ffprobe is not probed when ffmpeg is missing.
        /// </summary>
        public bool CheckAllExist() => CheckFFmpegExists() && CheckFFprobeExists();

        public void UpdatePaths(string ffmpegPath, string ffprobePath)
        {
            _ffmpegPath = ffmpegPath;
            _ffprobePath = ffprobePath;
        }

        /// <summary>
        /// Runs the executable with "-version" and treats exit code 0 as present. A start failure
        /// throws and is caught, giving false. If the process has not exited within the 3 second
        /// wait, reading ExitCode throws InvalidOperationException, which also ends in false.
        /// </summary>
        private bool IsInSystemPath(string executable)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (process != null)
                {
                    process.WaitForExit(3000);
                    return process.ExitCode == 0;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Get detailed video metadata (profile, level, pix_fmt, frame rate) using ffprobe JSON output.
        /// </summary>
        public async Task<VideoMetadata> GetVideoMetadataAsync(string inputPath)
        {
            // Runs ffprobe twice, once for the first video stream (v:0) and once for the first
            // audio stream (a:0), so Streams holds at most one of each, video first. A failing
            // ffprobe run throws from RunProcessAsync and is not caught here.
            var metadata = new VideoMetadata();

            // 1. Get Video Streams
            // -of json outputs structured objects which are extremely easy to parse
            string argsVideo = $"-v error -select_streams v:0 -show_entries stream=codec_name,profile,level,pix_fmt,r_frame_rate,color_space,color_primaries,color_trc -of json \"{inputPath}\"";
            string outputVideo = await RunProcessAsync(_ffprobePath, argsVideo);

            // The JSON is read dynamically, so an absent field comes back null and the
            // ?.ToString() chains keep it null, or turn it into "" for CodecName.
            dynamic? parsedVideo = JsonConvert.DeserializeObject(outputVideo);
            if (parsedVideo?.streams != null)
            {
                foreach (var stream in parsedVideo.streams)
                {
                    metadata.Streams.Add(new StreamInfo
                    {
                        CodecType = "video",
                        CodecName = stream.codec_name?.ToString() ?? "",
                        Profile = stream.profile?.ToString(),
                        Level = stream.level?.ToString(),
                        PixelFormat = stream.pix_fmt?.ToString(),
                        FrameRate = stream.r_frame_rate?.ToString(),
                        ColorSpace = stream.color_space?.ToString(),
                        ColorPrimaries = stream.color_primaries?.ToString(),
                        ColorTransferCharacteristic = stream.color_trc?.ToString()
                    });
                }
            }

            // 2. Get Audio Streams
            string argsAudio = $"-v error -select_streams a:0 -show_entries stream=codec_name,sample_rate,channels -of json \"{inputPath}\"";
            // If no audio stream matches, no audio entry is added, and callers then see only the
            // video stream.
            string outputAudio = await RunProcessAsync(_ffprobePath, argsAudio);

            dynamic? parsedAudio = JsonConvert.DeserializeObject(outputAudio);
            if (parsedAudio?.streams != null)
            {
                foreach (var stream in parsedAudio.streams)
                {
                    // Channels arrives as a JSON integer and is cast to int; when it is absent the
                    // property stays null rather than 0.
                    metadata.Streams.Add(new StreamInfo
                    {
                        CodecType = "audio",
                        CodecName = stream.codec_name?.ToString() ?? "",
                        SampleRate = stream.sample_rate?.ToString(),
                        Channels = stream.channels != null ? (int)stream.channels : (int?)null
                    });
                }
            }

            return metadata;
        }

        /// <summary>
        /// Get all video keyframes with high precision using ffprobe.
        /// </summary>
        public async Task<KeyframeInfo> GetKeyframesAsync(string inputPath)
        {
            // Let the decoder skip non-key frames so only keyframe timestamps are reported
            string args = $"-v error -skip_frame nokey -select_streams v:0 -show_entries frame=pts_time -of csv=p=0 \"{inputPath}\"";
            
            // With -skip_frame nokey only keyframes are decoded, and csv=p=0 prints one bare
            // pts_time value per line without the section name.
            string output = await RunProcessAsync(_ffprobePath, args);
            var timestamps = new List<double>();

            // Split by lines and parse
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                string cleanLine = line.Trim();
                if (string.IsNullOrEmpty(cleanLine)) continue;

                // Only the first comma field is taken, so a line with extra fields still parses.
                // The invariant culture keeps a value such as "2.002" from being misread in
                // locales that use a comma as the decimal separator.
                string ptsStr = cleanLine.Split(',')[0].Trim();
                if (double.TryParse(ptsStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double pts))
                {
                    timestamps.Add(pts);
                }
            }

            // Finding zero or one keyframe triggers a second, slower pass that reads every frame
            // and prints key_frame and pts_time pairs. A row counts only when its first field
            // is "1" and its second parses, so "1,4.004" adds 4.004 while "0,4.037" is skipped.
            if (timestamps.Count <= 1)
            {
                // Fallback: read every frame and keep those flagged as keyframes
                timestamps.Clear();
                string fallbackArgs = $"-v error -select_streams v:0 -show_entries frame=key_frame,pts_time -of csv=p=0 \"{inputPath}\"";
                string fallbackOutput = await RunProcessAsync(_ffprobePath, fallbackArgs);
                string[] fallbackLines = fallbackOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in fallbackLines)
                {
                    string cleanLine = line.Trim();
                    if (string.IsNullOrEmpty(cleanLine)) continue;
                    string[] parts = cleanLine.Split(',');
                    if (parts.Length >= 2 && parts[0].Trim() == "1" && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pts))
                    {
                        timestamps.Add(pts);
                    }
                }
            }

            // Safeguard: make sure we always have at least one keyframe
            if (timestamps.Count == 0)
            {
                // KeyframeInfo never receives an empty list, because a file that yields no
                // parseable times is treated as having a single keyframe at 0.0.
                timestamps.Add(0.0);
            }

            // Remove duplicates and sort
            timestamps = timestamps
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            // Timestamps reach KeyframeInfo sorted ascending with exact duplicates removed; for
            // example 2.0, 0.0, 2.0 becomes 0.0, 2.0.
            return new KeyframeInfo(timestamps);
        }

        public async Task<double> GetDurationAsync(string inputPath)
        {
            string args = $"-v error -show_entries format=duration -of csv=p=0 \"{inputPath}\"";
            string output = await RunProcessAsync(_ffprobePath, args);
            // Output such as "N/A" or an empty string fails the parse and gives 0, so a return of
            // 0 stands for both a zero and an unparsable duration.
            if (double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double duration))
            {
                return duration;
            }
            return 0;
        }

        /// <summary>
        /// Heuristically checks if a video file is encoded as Variable Frame Rate (VFR).
        /// This is extremely common for mobile or screen-recorded videos.
        /// When concatenating VFR files with "-c copy" and making strict CFR assumptions, sync drift occurs.
        /// </summary>
        public async Task<bool> IsVfrAsync(string inputPath)
        {
            // Check r_frame_rate versus avg_frame_rate
            string args = $"-v error -select_streams v:0 -show_entries stream=r_frame_rate,avg_frame_rate -of json \"{inputPath}\"";
            // This call sits outside the try, so a failing ffprobe run throws to the caller
            // instead of returning false.
            string output = await RunProcessAsync(_ffprobePath, args);
            
            try
            {
                dynamic? parsed = JsonConvert.DeserializeObject(output);
                // Only the first stream entry is read. With no video stream, stream is null and
                // the result is false, and any parse or dynamic binding error is swallowed by the
                // catch and also yields false.
                dynamic? stream = parsed?.streams?[0];
                if (stream == null)
                    return false;

                string rFrameRate = stream.r_frame_rate?.ToString() ?? "";
                string avgFrameRate = stream.avg_frame_rate?.ToString() ?? "";

                double rFps = ParseFrameRate(rFrameRate);
                double avgFps = ParseFrameRate(avgFrameRate);

                // If frame rates differ by more than 1%, the video is likely VFR
                if (rFps > 0 && avgFps > 0)
                {
                    // The relative difference is measured against r_frame_rate with a 1%
                    // threshold. For example, r 30 and avg 29.5 give 0.5 / 30 ≈ 0.0167, which is
                    // above 0.01, so the file counts as VFR. 30000/1001 against an average of
                    // 29.97 differ by far less, so that file counts as CFR. If either rate parses
                    // to 0, the check is skipped and false is returned.
                    return Math.Abs(rFps - avgFps) / rFps > 0.01;
                }
            }
            catch { }

            return false; // Likely CFR
        }

        // Parse fractional FPS values (e.g. "30000/1001")
        private double ParseFrameRate(string frameRateStr)
        {
            // For example, "30000/1001" gives about 29.97 and "25" gives 25. A zero denominator
            // such as "0/0" fails the den > 0 test, then fails the plain parse because of the
            // slash, and returns 0.
            if (string.IsNullOrEmpty(frameRateStr)) return 0;
            if (frameRateStr.Contains('/'))
            {
                string[] parts = frameRateStr.Split('/');
                if (parts.Length == 2 && 
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double num) && 
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double den) && 
                    den > 0)
                {
                    return num / den;
                }
            }
            if (double.TryParse(frameRateStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                return val;
            }
            return 0;
        }

        /// <summary>
        /// Smart rendering: trims, re-encodes only boundary fragments
        /// to a matching profile, and copies core GOPs losslessly.
        /// </summary>
        public async Task<TrimResult> ExecuteSmartRenderAsync(
            string inputPath,
            string outputPath,
            TrimSection section,
            KeyframeInfo keyframes,
            VideoMetadata metadata,
            bool isVfr,
            double? targetFrameRate = null,
            IProgress<double>? progress = null)
        {
            // The first video stream's profile, level and pixel format are used to match the
            // re-encoded parts to the copied body; without a video stream the profile arguments
            // are empty.
            var videoStream = metadata.Streams.FirstOrDefault(s => s.CodecType == "video");
            // The re-encoded parts are written in the source's own codecs, so they can be joined
            // to the copied body by stream copy. ffmpeg picks its default encoder for a codec name
            // (libx264 for h264, libx265 for hevc); for opus and vorbis that one is experimental,
            // so libopus or libvorbis is named instead.
            var audioStream = metadata.Streams.FirstOrDefault(s => s.CodecType == "audio");
            string videoCodec = IsPlainToken(videoStream?.CodecName) ? videoStream!.CodecName : "libx264";
            string audioParam = audioStream?.CodecName is "opus" or "vorbis" ? $" -c:a lib{audioStream.CodecName}" : IsPlainToken(audioStream?.CodecName) ? $" -c:a {audioStream!.CodecName}" : "";
            var partFiles = new List<string>();
            int fileIndex = 0;

            try
            {
                // The section is split at kNextStart and kPreEnd: the head runs from StartTime to
                // kNextStart, the body from kNextStart to kPreEnd, and the tail from kPreEnd to
                // EndTime. For example, if kNextStart is 2.0 and kPreEnd is 4.0 for a 1.5–5.0
                // section, the head re-encodes 1.5–2.0, the body copies 2.0–4.0 and the tail
                // re-encodes 4.0–5.0.
                double kNextStart = keyframes.FindNextKeyframe(section.StartTime);
                double kPreEnd = keyframes.FindPreviousKeyframe(section.EndTime);

                // A boundary within 0.001 s of a keyframe counts as on it, and that side is not
                // re-encoded.
                bool isStartOnKeyframe = keyframes.IsOnKeyframe(section.StartTime, 0.001);
                bool isEndOnKeyframe = keyframes.IsOnKeyframe(section.EndTime, 0.001);

                bool needsHeadReencode = !isStartOnKeyframe;
                bool needsTailReencode = !isEndOnKeyframe;

                // Special scenario: both boundaries fall in the SAME GOP, meaning there are no full keyframes
                // to copy inside. Re-encode both boundaries as one continuous block!
                bool sameGop = (needsHeadReencode && needsTailReencode && kNextStart >= kPreEnd);
                // For example, with both cut points off keyframes, kNextStart at 3.0 and kPreEnd
                // at 2.0, kNextStart >= kPreEnd holds. The whole section is then re-encoded in one
                // pass rather than split into overlapping head and tail parts.
                if (sameGop)
                {
                    string wholePart = GetTempPath(inputPath, "whole", ref fileIndex);
                    string profileArgs = BuildProfileArgs(videoStream);
                    // For VFR sources, -fps_mode cfr makes the re-encoded output constant frame
                    // rate.
                    string cfrParam = isVfr ? " -fps_mode cfr" : "";
                    string argsWhole = $"-y -ss {section.StartTime.ToString(CultureInfo.InvariantCulture)} " +
                                       $"-to {section.EndTime.ToString(CultureInfo.InvariantCulture)} " +
                                       $"-i \"{inputPath}\" -c:v {videoCodec}{audioParam} {profileArgs}{cfrParam} " +
                                       $"-avoid_negative_ts make_zero -async 1 \"{wholePart}\"";
                    // Placing -ss and -to before -i makes them input options, so ffmpeg seeks in
                    // the source. -avoid_negative_ts make_zero shifts the part's timestamps so
                    // each part begins at zero before the parts are joined.
                    partFiles.Add(wholePart);
                    await RunProcessAsync(_ffmpegPath, argsWhole);
                }
                else
                {
                    // 1. HEAD part: Re-encode from requested start up to next keyframe
                    if (needsHeadReencode && kNextStart > section.StartTime)
                    {
                        // The head is written only when kNextStart lies after StartTime; otherwise
                        // there is nothing between the cut and the keyframe to re-encode.
                        string headPart = GetTempPath(inputPath, "head", ref fileIndex);
                        string profileArgs = BuildProfileArgs(videoStream);
                        string cfrParam = isVfr ? " -fps_mode cfr" : "";
                        string argsHead = $"-y -ss {section.StartTime.ToString(CultureInfo.InvariantCulture)} " +
                                          $"-to {kNextStart.ToString(CultureInfo.InvariantCulture)} " +
                                          $"-i \"{inputPath}\" -c:v {videoCodec}{audioParam} {profileArgs}{cfrParam} " +
                                          $"-avoid_negative_ts make_zero -async 1 \"{headPart}\"";
                        partFiles.Add(headPart);
                        await RunProcessAsync(_ffmpegPath, argsHead);
                    }

                    // 2. BODY part: Lossless copy from next keyframe to previous keyframe
                    if (kNextStart < kPreEnd)
                    {
                        string bodyPart = GetTempPath(inputPath, "body", ref fileIndex);
                        // This is a stream copy with no encoder settings, so the packets between
                        // the two keyframes are kept as they are, audio included. ffmpeg seeks a
                        // Matroska input with B-frames to the keyframe before kNextStart, so
                        // -copypriorss 0 drops the packets before kNextStart.
                        string argsBody = $"-y -ss {kNextStart.ToString(CultureInfo.InvariantCulture)} " +
                                          $"-to {kPreEnd.ToString(CultureInfo.InvariantCulture)} " +
                                          $"-i \"{inputPath}\" -c copy -copypriorss 0 -avoid_negative_ts make_zero \"{bodyPart}\"";
                        partFiles.Add(bodyPart);
                        await RunProcessAsync(_ffmpegPath, argsBody);
                    }

                    // 3. TAIL part: Re-encode from previous keyframe to requested end
                    if (needsTailReencode && kPreEnd < section.EndTime)
                    {
                        // The tail mirrors the head: it is encoded from kPreEnd with the same
                        // profile arguments, so it can be joined to the copied body by stream
                        // copy.
                        string tailPart = GetTempPath(inputPath, "tail", ref fileIndex);
                        string profileArgs = BuildProfileArgs(videoStream);
                        string cfrParam = isVfr ? " -fps_mode cfr" : "";
                        string argsTail = $"-y -ss {kPreEnd.ToString(CultureInfo.InvariantCulture)} " +
                                          $"-to {section.EndTime.ToString(CultureInfo.InvariantCulture)} " +
                                          $"-i \"{inputPath}\" -c:v {videoCodec}{audioParam} {profileArgs}{cfrParam} " +
                                          $"-avoid_negative_ts make_zero -async 1 \"{tailPart}\"";
                        partFiles.Add(tailPart);
                        await RunProcessAsync(_ffmpegPath, argsTail);
                    }
                }

                // The list is empty when no branch wrote a part, for example when both boundaries
                // sit on keyframes and kNextStart is not before kPreEnd; the whole section is then
                // stream-copied as it is.
                if (partFiles.Count == 0)
                {
                    // No video data in selection? Try lossless copy as fallback
                    string wholePart = GetTempPath(inputPath, "copy", ref fileIndex);
                    string argsWhole = $"-y -ss {section.StartTime.ToString(CultureInfo.InvariantCulture)} " +
                                       $"-to {section.EndTime.ToString(CultureInfo.InvariantCulture)} " +
                                       $"-i \"{inputPath}\" -c copy -copypriorss 0 -avoid_negative_ts make_zero \"{wholePart}\"";
                    partFiles.Add(wholePart);
                    await RunProcessAsync(_ffmpegPath, argsWhole);
                }

                // A single part is copied to the output, overwriting any existing file, and the
                // temporary part is then removed in finally.
                if (partFiles.Count == 1)
                {
                    // Only one fragment, just move/copy it
                    File.Copy(partFiles[0], outputPath, true);
                }
                else
                {
                    // Concat fragments with stream copy (since profiles are identical, this is 100% lossless)
                    await ConcatFilesAsync(partFiles, outputPath);
                }

                return new TrimResult { Success = true, OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                // Any failure, including a non-zero ffmpeg exit raised by RunProcessAsync, becomes
                // a failed result carrying the message rather than an exception.
                return new TrimResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // Clean up temporary part files
                foreach (var file in partFiles)
                {
                    // This runs on both success and failure and removes every part listed in
                    // partFiles.
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Execute crop rendering pipeline, re-encoding specified sections and crop-filtering.
        /// </summary>
        public async Task<TrimResult> ExecuteCropRenderAsync(string inputPath, string outputPath, List<TrimSection> sections, CropInfo crop, IProgress<double>? progress = null)
        {
            // Every section is re-encoded with the crop filter from CropInfo, using libx264 at CRF
            // 23 and re-encoded audio, so all parts share encoder settings and can be joined by stream
            // copy. Sections are processed in list order, which becomes their order in the output.
            var partFiles = new List<string>();
            try
            {
                int fileIndex = 0;
                // For crop mode, the output can have multiple sections concatenated
                // If there's only one section, we can crop it and export directly.
                // If there are multiple, we crop each one and concat.
                
                foreach (var sec in sections)
                {
                    // The shared fileIndex names the parts _crop_1, _crop_2 and so on, so parts
                    // from one call never collide.
                    string partFile = GetTempPath(inputPath, "crop", ref fileIndex);
                    string argsPart = $"-y -ss {sec.StartTime.ToString(CultureInfo.InvariantCulture)} " +
                                      $"-to {sec.EndTime.ToString(CultureInfo.InvariantCulture)} " +
                                      $"-i \"{inputPath}\" " +
                                      $"-vf \"{crop.ToFFmpegFilterString()}\" " +
                                      $"-c:v libx264 -crf 23 \"{partFile}\"";
                    
                    partFiles.Add(partFile);
                    await RunProcessAsync(_ffmpegPath, argsPart);
                    progress?.Report((double)partFiles.Count / sections.Count);
                }

                // An empty sections list leaves no parts and takes the concat branch with an empty
                // list.
                if (partFiles.Count == 1)
                {
                    File.Copy(partFiles[0], outputPath, true);
                }
                else
                {
                    await ConcatFilesAsync(partFiles, outputPath);
                }

                return new TrimResult { Success = true, OutputPath = outputPath };
            }
            catch (Exception ex)
            {
                return new TrimResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                foreach (var file in partFiles)
                {
                    if (File.Exists(file))
                    {
                        // Delete errors are swallowed here, so cleanup cannot replace the result
                        // that has already been chosen with an exception.
                        try { File.Delete(file); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Concat multiple files via FFmpeg concat demuxer.
        /// </summary>
        public async Task ConcatFilesAsync(List<string> inputFiles, string outputPath)
        {
            // The list file is written beside the output and deleted in finally, even when ffmpeg
            // fails.
            string listFile = Path.Combine(Path.GetDirectoryName(outputPath) ?? ".", "file_list.txt");
            var sb = new StringBuilder();
            foreach (var file in inputFiles)
            {
                // Each entry is an absolute path in single quotes, and an embedded quote is
                // written as '\'' (close the quote, add an escaped quote, reopen). For example,
                // /v/it's.mp4 becomes file '/v/it'\''s.mp4'.
                sb.AppendLine($"file '{Path.GetFullPath(file).Replace("'", "'\\''")}'");
            }
            await File.WriteAllTextAsync(listFile, sb.ToString());

            try
            {
                // -safe 0 lets the demuxer accept absolute paths, and -c copy joins the parts
                // without re-encoding, so the parts must share codec parameters.
                string args = $"-y -f concat -safe 0 -i \"{listFile}\" -c copy -avoid_negative_ts make_zero \"{outputPath}\"";
                await RunProcessAsync(_ffmpegPath, args);
            }
            finally
            {
                if (File.Exists(listFile))
                {
                    File.Delete(listFile);
                }
            }
        }

        /// <summary>
        /// Builds encoder options that match the source's profile, level and pixel format, so the
        /// re-encoded head and tail carry the same stream parameters as the copied body. It returns
        /// "" or a string starting with a space, which is appended right after the codec options.
        /// </summary>
        private string BuildProfileArgs(StreamInfo? videoStream)
        {
            if (videoStream == null) return "";
            var sb = new StringBuilder();

            // Mapping ffprobe profile names to libx264 command line options
            if (!string.IsNullOrEmpty(videoStream.Profile))
            {
                string p = videoStream.Profile.ToLowerInvariant();
                // The checks run in this order, so "Constrained Baseline" maps to baseline, "Main"
                // to main, and "High", "High 10" or "High 4:2:2" all map to high.
                if (p.Contains("baseline")) sb.Append(" -profile:v baseline");
                else if (p.Contains("main")) sb.Append(" -profile:v main");
                else if (p.Contains("high")) sb.Append(" -profile:v high");
                else
                {
                    // Fallback to direct name string
                    string sanitized = videoStream.Profile.Replace(" ", "");
                    // Any other profile has its spaces removed and is passed only if it is a plain
                    // token.
                    if (IsPlainToken(sanitized))
                        sb.Append($" -profile:v {sanitized}");
                }
            }

            // Level as reported by ffprobe, with spaces removed
            if (!string.IsNullOrEmpty(videoStream.Level))
            {
                // For example, a reported level of 41 is passed as "-level 41".
                string lvl = videoStream.Level.Replace(" ", "");
                if (IsPlainToken(lvl))
                {
                    sb.Append($" -level {lvl}");
                }
            }

            // Pixel Format (e.g. yuv420p)
            if (IsPlainToken(videoStream.PixelFormat))
            {
                // IsPlainToken also rejects null or empty values, so no separate check is needed
                // here.
                sb.Append($" -pix_fmt {videoStream.PixelFormat}");
            }

            return sb.ToString();
        }

        // A single command-line token made only of letters, digits, '_', '.' and ':'
        private static bool IsPlainToken(string? value)
        {
            // Checks values taken from probe output before they go into an argument string:
            // "yuv420p" and "4.1" pass, while "yuv420p -x" fails on the space and the '-'. Null or
            // empty values fail too.
            return !string.IsNullOrEmpty(value) &&
                   value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '.' || c == ':');
        }

        private string GetTempPath(string inputPath, string prefix, ref int index)
        {
            string dir = Path.GetDirectoryName(inputPath) ?? ".";
            string ext = Path.GetExtension(inputPath);
            // The index is incremented before use, so the first part is _head_1 and later parts in
            // the same call get higher numbers. For example, input /v/clip.mp4 with prefix "body"
            // and index 1 returns /v/_body_2.mp4 and leaves index at 2. Parts go next to the input
            // and, because every ffmpeg call passes -y, they replace any file with the same name.
            index++;
            return Path.Combine(dir, $"_{prefix}_{index}{ext}");
        }

        private async Task<string> RunProcessAsync(string fileName, string arguments)
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            // Both pipes are read concurrently, and the reads start before the wait for exit, so a
            // child that fills one pipe's buffer cannot stall while the parent waits.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            await process.WaitForExitAsync();

            string stdout = await stdoutTask;
            string stderr = await stderrTask;

            // A non-zero exit throws with the stderr text. The render methods rely on this to
            // abandon a job in their catch, and the probe methods let it propagate to their
            // callers.
            if (process.ExitCode != 0)
            {
                throw new Exception($"FFmpeg process failed with exit code {process.ExitCode}: {stderr}");
            }

            // Only stdout is returned, since ffprobe writes its JSON or CSV there; stderr is used
            // only for the exception message.
            return stdout;
        }
    }
}
