/*
 * Integration tests that run the core FFmpeg wrapper and smart render engine on real media files,
 * so ffmpeg and ffprobe must be on PATH. The Clips fixture is built once for the test class: it
 * generates its clips into a new temp directory, and it deletes that directory with everything in
 * it when disposed. Tests probe metadata, keyframes, duration and frame-rate mode, then render
 * sections. For each render they check the output's duration, codecs and size, that it decodes
 * without error, and that no underscore-prefixed part files remain next to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SuperFastVideoTrimmer.Core;
using SuperFastVideoTrimmer.Core.Models;
using Xunit;

namespace SuperFastVideoTrimmer.Tests
{
    /// <summary>
    /// Clips made once with ffmpeg's lavfi sources: 10 s at 25 fps with a keyframe every 2 s and
    /// an AAC tone (no B-frames, so stream copies cut cleanly), the same without audio, the same
    /// in HEVC with an MP3 tone, in MKV with B-frames and a Vorbis tone, and one whose frame
    /// timing changes half-way.
    /// </summary>
    public sealed class Clips : IDisposable
    {
        /// <summary>
        /// Each fixture instance gets a fresh directory with an "sfvt" prefix. Main, Silent and Vfr
        /// are exposed as paths, while the HEVC and MKV clips are reached by file name through
        /// Output.
        /// </summary>
        public string Dir { get; } = Directory.CreateTempSubdirectory("sfvt").FullName;
        public string Main => Path.Combine(Dir, "main.mp4");
        public string Silent => Path.Combine(Dir, "silent.mp4");
        public string Vfr => Path.Combine(Dir, "vfr.mp4");

        public Clips()
        {
            // The source is 10 s at 25 fps, which is 250 frames.
            const string video = "-f lavfi -i testsrc=size=320x240:rate=25:duration=10";
            // -g 50 with -keyint_min 50 and -sc_threshold 0 puts a keyframe exactly every 50
            // frames, 2 s at 25 fps, giving keyframes at 0, 2, 4, 6 and 8 s.
            const string x264 = "-c:v libx264 -g 50 -keyint_min 50 -sc_threshold 0 -bf 0 -pix_fmt yuv420p";
            Run("ffmpeg", $"-v error -y {video} -f lavfi -i sine=frequency=440:duration=10 {x264} -c:a aac -shortest \"{Main}\"");
            Run("ffmpeg", $"-v error -y {video} {x264} -an \"{Silent}\"");
            Run("ffmpeg", $"-v error -y {video} -f lavfi -i sine=frequency=440:duration=10 -c:v libx265 -pix_fmt yuv420p " +
                          $"-x265-params keyint=50:min-keyint=50:scenecut=0:bframes=0:log-level=error -c:a libmp3lame -shortest \"{Path.Combine(Dir, "hevc.mp4")}\"");
            // Swapping -bf 0 for -bf 1 is the only video difference from Main, and it adds
            // B-frames to the MKV clip.
            Run("ffmpeg", $"-v error -y {video} -f lavfi -i sine=frequency=440:duration=10 {x264.Replace("-bf 0", "-bf 1")} -c:a libvorbis -shortest \"{Path.Combine(Dir, "vorbis.mkv")}\"");
            // The setpts expression times frames 0 to 49 at N/25, which is 0 to 1.96 s. After
            // that, frame N sits at 2+(N-50)/5, 0.2 s apart, so frame 99 of the 4 s source lands
            // at 11.8 s. -fps_mode vfr keeps those timestamps instead of evening them out.
            Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=320x240:rate=25:duration=4 " +
                          $"-vf \"setpts='if(lt(N,50),N/25,2+(N-50)/5)/TB'\" -fps_mode vfr -c:v libx264 \"{Vfr}\"");
        }

        /// <summary>
        /// Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child.
        /// Stderr is not redirected. Any nonzero exit fails the fixture or the calling test, and
        /// the returned stdout carries ffprobe's answers.
        /// </summary>
        public static string Run(string exe, string args)
        {
            using var process = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// The recursive delete also removes every output the tests wrote into Dir.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }

    public class CoreJobsTests : IClassFixture<Clips>
    {
        private readonly Clips _clips;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own wrapper and an
        /// engine that uses it.
        /// </summary>
        private readonly FFmpegWrapper _ffmpeg = new FFmpegWrapper();
        private readonly SmartRenderEngine _engine;

        public CoreJobsTests(Clips clips)
        {
            _clips = clips;
            _engine = new SmartRenderEngine(_ffmpeg);
        }

        /// <summary>
        /// Report appends synchronously, so Values is complete and in call order as soon as the
        /// render returns.
        /// </summary>
        private sealed class Recorder : IProgress<double>
        {
            public List<double> Values { get; } = new List<double>();
            public void Report(double value) => Values.Add(value);
        }

        private string Output(string name) => Path.Combine(_clips.Dir, name);

        /// <summary>
        /// Renders are expected to leave no file starting with an underscore in the clip directory,
        /// whether they succeed or fail.
        /// </summary>
        private void AssertNoPartsLeft() => Assert.Empty(Directory.GetFiles(_clips.Dir, "_*"));

        /// <summary>
        /// Default names resolve through PATH. One missing tool, set either through UpdatePaths or
        /// the constructor, is enough for false, and restoring the names brings back true.
        /// </summary>
        [Fact]
        public void CheckAllExist_FindsToolsOnPathAndFollowsUpdatePaths()
        {
            var ffmpeg = new FFmpegWrapper();
            Assert.True(ffmpeg.CheckAllExist());

            ffmpeg.UpdatePaths("/no/such/ffmpeg", "/no/such/ffprobe");
            Assert.False(ffmpeg.CheckAllExist());
            Assert.False(new FFmpegWrapper("ffmpeg", "/no/such/ffprobe").CheckAllExist());

            ffmpeg.UpdatePaths("ffmpeg", "ffprobe");
            Assert.True(ffmpeg.CheckAllExist());
        }

        [Fact]
        public async Task GetVideoMetadataAsync_GivesFirstVideoThenFirstAudioStream()
        {
            var metadata = await _ffmpeg.GetVideoMetadataAsync(_clips.Main);

            // Streams come back as the first video stream, then the first audio stream.
            Assert.Equal(new[] { "video", "audio" }, metadata.Streams.Select(s => s.CodecType));
            var video = metadata.Streams[0];
            Assert.Equal("h264", video.CodecName);
            Assert.Equal("High", video.Profile);
            Assert.False(string.IsNullOrEmpty(video.Level));
            Assert.Equal("yuv420p", video.PixelFormat);
            // Frame and sample rates are kept as ffprobe's strings, the frame rate as a ratio.
            Assert.Equal("25/1", video.FrameRate);
            var audio = metadata.Streams[1];
            Assert.Equal("aac", audio.CodecName);
            Assert.Equal("44100", audio.SampleRate);
            Assert.Equal(1, audio.Channels);

            // A clip without audio yields exactly one stream.
            var silent = await _ffmpeg.GetVideoMetadataAsync(_clips.Silent);
            Assert.Equal("video", Assert.Single(silent.Streams).CodecType);
        }

        [Fact]
        public async Task GetKeyframesAsync_GivesSortedDistinctTimes()
        {
            var keyframes = await _ffmpeg.GetKeyframesAsync(_clips.Main);
            // These are the 2 s keyframes forced by -g 50 at 25 fps, five in 10 s.
            Assert.Equal(new[] { 0.0, 2.0, 4.0, 6.0, 8.0 }, keyframes.Timestamps);
        }

        [Fact]
        public async Task GetDurationAsync_ReadsTheContainerDuration()
        {
            // The duration is compared to two decimal places.
            Assert.Equal(10.0, await _ffmpeg.GetDurationAsync(_clips.Main), 2);
        }

        [Fact]
        public async Task Probes_ThrowForAMissingFile()
        {
            // ThrowsAsync needs the exact Exception type, not a subclass, and the message must
            // mention the exit code.
            var error = await Assert.ThrowsAsync<Exception>(() => _ffmpeg.GetDurationAsync(Output("missing.mp4")));
            Assert.Contains("exit code", error.Message);
        }

        [Fact]
        public async Task IsVfrAsync_TellsConstantFromVariableFrameRate()
        {
            Assert.False(await _ffmpeg.IsVfrAsync(_clips.Main));
            Assert.True(await _ffmpeg.IsVfrAsync(_clips.Vfr));
        }

        [Fact]
        public void AnalyzeSection_IsGreenOnlyWhenBothEndsSitOnKeyframes()
        {
            // StartKeyframe is the first keyframe at or after the start. Starting at 1 therefore
            // gives 2, and the section turns Orange because an end is off-keyframe.
            var keyframes = new KeyframeInfo(new List<double> { 0, 2, 4, 6, 8 });

            var aligned = _engine.AnalyzeSection(new TrimSection(2, 6), keyframes);
            Assert.Equal(SectionEncodeStatus.Green, aligned.Status);
            Assert.Equal((2.0, 6.0), (aligned.StartKeyframe, aligned.EndKeyframe));

            var offStart = _engine.AnalyzeSection(new TrimSection(1, 6), keyframes);
            Assert.Equal(SectionEncodeStatus.Orange, offStart.Status);
            Assert.Equal((2.0, 6.0), (offStart.StartKeyframe, offStart.EndKeyframe));
            Assert.Equal(SectionEncodeStatus.Orange, _engine.AnalyzeSection(new TrimSection(2, 5.5), keyframes).Status);
        }

        [Fact]
        public void KeyframeInfo_LookupsHoldAtTheEdges()
        {
            // Lookups clamp at the list's edges: before the first keyframe, FindPreviousKeyframe
            // gives 1, and past the last, FindNextKeyframe gives 5. IsOnKeyframe accepts 0.5 ms
            // off but not 1.5 ms.
            var keyframes = new KeyframeInfo(new List<double> { 1, 3, 5 });
            Assert.Equal(1, keyframes.FindPreviousKeyframe(0.5));
            Assert.Equal(3, keyframes.FindPreviousKeyframe(4));
            Assert.Equal(3, keyframes.FindNextKeyframe(2));
            Assert.Equal(5, keyframes.FindNextKeyframe(6));
            Assert.True(keyframes.IsOnKeyframe(3.0005));
            Assert.False(keyframes.IsOnKeyframe(3.0015));

            // With no keyframes, the previous lookup gives 0, the next lookup gives the time
            // itself, and nothing counts as on a keyframe.
            var none = new KeyframeInfo(new List<double>());
            Assert.Equal(0, none.FindPreviousKeyframe(4));
            Assert.Equal(4, none.FindNextKeyframe(4));
            Assert.False(none.IsOnKeyframe(0));
        }

        [Theory]
        [InlineData("main.mp4", 1.0, 7.0)]   // head, copied body and tail
        [InlineData("main.mp4", 2.5, 3.5)]   // both ends in one GOP: one whole re-encode
        [InlineData("main.mp4", 2.0, 6.0)]   // both ends on keyframes: copy
        [InlineData("hevc.mp4", 1.0, 7.0)]   // the ends keep the source's HEVC and MP3 codecs
        [InlineData("vorbis.mkv", 2.003, 7.0)]   // copied body (MKV seeks early), Vorbis tail
        [InlineData("vorbis.mkv", 2.003, 6.003)] // both ends on its keyframes (3 ms in): copy
        public async Task ExecuteSmartRenderAsync_CutsTheSectionAndRemovesItsParts(string clip, double start, double end)
        {
            string input = Output(clip);
            var metadata = await _ffmpeg.GetVideoMetadataAsync(input);
            var keyframes = await _ffmpeg.GetKeyframesAsync(input);
            // Start, end and clip name go into the file name, so each case writes its own output.
            string output = Output($"smart_{start}_{end}_{clip}");

            var result = await _ffmpeg.ExecuteSmartRenderAsync(input, output, new TrimSection(start, end), keyframes, metadata, false);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(output, result.OutputPath);
            // The duration must be within 0.25 s of the section length. For 1.0 to 7.0 that means
            // 5.75 to 6.25 s.
            Assert.InRange(await _ffmpeg.GetDurationAsync(output), end - start - 0.25, end - start + 0.25);
            var codecs = (await _ffmpeg.GetVideoMetadataAsync(output)).Streams.Select(s => s.CodecName);
            // The output must have the same stream codecs, in the same order, as the source.
            Assert.Equal(metadata.Streams.Select(s => s.CodecName), codecs);
            // Decoding the whole output to the null muxer with -xerror turns any decode error into
            // a nonzero exit, which Run asserts against.
            Clips.Run("ffmpeg", $"-v error -xerror -i \"{output}\" -f null -");
            AssertNoPartsLeft();
        }

        [Fact]
        public async Task RenderSectionsAsync_JoinsSectionsInOrderAndReportsProgress()
        {
            var metadata = await _ffmpeg.GetVideoMetadataAsync(_clips.Main);
            var keyframes = await _ffmpeg.GetKeyframesAsync(_clips.Main);
            string output = Output("sections.mp4");
            var progress = new Recorder();
            // Listed second but ordered first: joined by Order the 3 s section comes first, so
            // the second section's keyframe falls at 3 s.
            var sections = new List<TrimSection> { new TrimSection(0, 2, 1), new TrimSection(4, 7, 0) };

            var result = await _engine.RenderSectionsAsync(_clips.Main, output, sections, metadata, keyframes, false, progress: progress);

            Assert.True(result.Success, result.ErrorMessage);
            // Sections of 2 s and 3 s join to about 5 s.
            Assert.InRange(await _ffmpeg.GetDurationAsync(output), 4.75, 5.25);
            Assert.Contains((await _ffmpeg.GetKeyframesAsync(output)).Timestamps, t => Math.Abs(t - 3) < 0.1);
            // One report is made per finished section, as a fraction of the count: 1/2, then 2/2.
            Assert.Equal(new[] { 0.5, 1.0 }, progress.Values);
            AssertNoPartsLeft();
        }

        [Fact]
        public async Task RenderSectionsAsync_ReturnsTheErrorOfAFailingSection()
        {
            var metadata = await _ffmpeg.GetVideoMetadataAsync(_clips.Main);
            var keyframes = await _ffmpeg.GetKeyframesAsync(_clips.Main);
            var sections = new List<TrimSection> { new TrimSection(1, 3) };

            // The input file does not exist, so the first section fails.
            var result = await _engine.RenderSectionsAsync(Output("missing.mp4"), Output("failed.mp4"), sections, metadata, keyframes, false);

            Assert.False(result.Success);
            // The returned error names the missing input, no output file is created, and no parts
            // are left behind.
            Assert.Contains("missing.mp4", result.ErrorMessage);
            Assert.False(File.Exists(Output("failed.mp4")));
            AssertNoPartsLeft();
        }

        [Fact]
        public async Task RenderSectionsAsync_WithCropReencodesToTheCropSize()
        {
            var metadata = await _ffmpeg.GetVideoMetadataAsync(_clips.Main);
            var keyframes = await _ffmpeg.GetKeyframesAsync(_clips.Main);
            string output = Output("cropped.mp4");
            var progress = new Recorder();
            // The second section has order 1, and the first is built without an order argument.
            var sections = new List<TrimSection> { new TrimSection(1, 2), new TrimSection(5, 6, 1) };

            var result = await _engine.RenderSectionsAsync(_clips.Main, output, sections, metadata, keyframes, false, new CropInfo(10, 20, 160, 120), progress);

            Assert.True(result.Success, result.ErrorMessage);
            string size = Clips.Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{output}\"");
            // ffprobe prints width and height as "160,120", the crop's size.
            Assert.Equal("160,120", size.Trim());
            Assert.InRange(await _ffmpeg.GetDurationAsync(output), 1.75, 2.25);
            string videoStart = Clips.Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=start_time -of csv=p=0 \"{output}\"");
            // Checks that the video stream of the joined, cropped output starts within 0.25 s of
            // zero.
            Assert.InRange(double.Parse(videoStart.Trim(), CultureInfo.InvariantCulture), -0.25, 0.25);
            Assert.Equal(new[] { 0.5, 1.0 }, progress.Values);
            AssertNoPartsLeft();
        }
    }
}
