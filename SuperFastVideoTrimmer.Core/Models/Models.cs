/*
 * Defines the data passed between keyframe analysis and rendering: crop rectangles, ordered trim
 * sections, keyframe timestamps with lookup helpers, per-section alignment, and stream metadata.
 * Newtonsoft.Json maps the metadata from FFmpeg's snake_case JSON field names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SuperFastVideoTrimmer.Core.Models
{
    public class CropInfo
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public CropInfo(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// For example, CropInfo(10, 20, 640, 360) yields "crop=w=640:h=360:x=10:y=20".
        /// </summary>
        public string ToFFmpegFilterString() => $"crop=w={Width}:h={Height}:x={X}:y={Y}";
    }

    public enum EncodeMode
    {
        FastCopy,
        PartialReencode,
        FullReencode
    }

    public class SectionAnalysis
    {
        public double StartKeyframe { get; set; }
        public double EndKeyframe { get; set; }
        public bool StartOnKeyframe { get; set; }
        public bool EndOnKeyframe { get; set; }
        
        public SectionEncodeStatus Status 
        {
            get 
            {
                // Green only when both ends fall within the keyframe tolerance; if either end
                // misses, the status is Orange.
                if (StartOnKeyframe && EndOnKeyframe) return SectionEncodeStatus.Green;
                return SectionEncodeStatus.Orange;
            }
        }
    }

    public enum SectionEncodeStatus
    {
        Green,
        Orange
    }

    public class KeyframeInfo
    {
        public List<double> Timestamps { get; set; } = new List<double>();

        public KeyframeInfo(List<double> timestamps)
        {
            Timestamps = timestamps;
        }

        /// <summary>
        /// The loop stops at the first timestamp above time, so Timestamps must be sorted
        /// ascending. For example, keyframes 0, 2, 4 and time 3 give 2. A time before the first
        /// keyframe still returns that first keyframe, and an empty list returns 0.
        /// </summary>
        public double FindPreviousKeyframe(double time)
        {
            if (Timestamps.Count == 0) return 0;
            double last = Timestamps[0];
            foreach (var ts in Timestamps)
            {
                if (ts > time) break;
                last = ts;
            }
            return last;
        }

        /// <summary>
        /// Returns the first timestamp at or after time, for example 2 for time 1 with keyframes 0,
        /// 2, 4. Past the last keyframe it returns the last one, so 4 for time 5. With no keyframes
        /// it returns time unchanged.
        /// </summary>
        public double FindNextKeyframe(double time)
        {
            foreach (var ts in Timestamps)
            {
                if (ts >= time) return ts;
            }
            return Timestamps.Count > 0 ? Timestamps[^1] : time;
        }

        /// <summary>
        /// Scans every timestamp with a strict comparison, so 2.0005 matches keyframe 2 under the
        /// default tolerance but 2.001 does not. An empty list always gives false.
        /// </summary>
        public bool IsOnKeyframe(double time, double tolerance = 0.001)
        {
            return Timestamps.Any(ts => Math.Abs(ts - time) < tolerance);
        }
    }

    public class TrimSection
    {
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public int Order { get; set; }

        public TrimSection(double startTime, double endTime, int order = 0)
        {
            StartTime = startTime;
            EndTime = endTime;
            Order = order;
        }

        /// <summary>
        /// The result is not clamped, so an end earlier than the start gives a negative duration.
        /// </summary>
        public double Duration => EndTime - StartTime;
    }

    public class VideoMetadata
    {
        /// <summary>
        /// Only the "streams" array is mapped, and any other top-level JSON fields are left unread.
        /// </summary>
        [JsonProperty("streams")]
        public List<StreamInfo> Streams { get; set; } = new List<StreamInfo>();
    }

    public class StreamInfo
    {
        [JsonProperty("codec_name")]
        public string CodecName { get; set; } = string.Empty;
        
        [JsonProperty("codec_type")]
        public string CodecType { get; set; } = string.Empty; // video, audio
        
        [JsonProperty("profile")]
        public string? Profile { get; set; }
        
        [JsonProperty("level")]
        public string? Level { get; set; }
        
        [JsonProperty("pix_fmt")]
        public string? PixelFormat { get; set; }
        
        [JsonProperty("r_frame_rate")]
        public string? FrameRate { get; set; }
        
        [JsonProperty("color_space")]
        public string? ColorSpace { get; set; }
        
        [JsonProperty("color_primaries")]
        public string? ColorPrimaries { get; set; }
        
        [JsonProperty("color_trc")]
        public string? ColorTransferCharacteristic { get; set; }
        
        [JsonProperty("sample_rate")]
        public string? SampleRate { get; set; }
        
        [JsonProperty("channels")]
        public int? Channels { get; set; }
    }
}
