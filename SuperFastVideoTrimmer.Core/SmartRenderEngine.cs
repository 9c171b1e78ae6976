/*
 * Renders a list of trim sections from one input video into a single output file. If a crop is
 * given, the whole job goes to one crop render call and nothing else runs. Otherwise each section,
 * in ascending Order, is rendered to its own numbered part file next to the input. A single part
 * is copied to the output, and several parts are concatenated. Part files are deleted in the
 * finally block whether rendering succeeds, fails or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SuperFastVideoTrimmer.Core.Models;

namespace SuperFastVideoTrimmer.Core
{
    public class SmartRenderEngine
    {
        private readonly FFmpegWrapper _ffmpeg;

        public SmartRenderEngine(FFmpegWrapper ffmpeg)
        {
            _ffmpeg = ffmpeg;
        }

        /// <summary>
        /// The start is moved forward to a keyframe and the end back to one, so the two values
        /// bound the keyframe-aligned span inside the section. For example, keyframes 0, 2, 4 and
        /// section 1–5 give 2 and 4.
        /// </summary>
        public SectionAnalysis AnalyzeSection(TrimSection section, KeyframeInfo keyframes)
        {
            double startKf = keyframes.FindNextKeyframe(section.StartTime);
            double endKf = keyframes.FindPreviousKeyframe(section.EndTime);

            return new SectionAnalysis
            {
                StartKeyframe = startKf,
                EndKeyframe = endKf,
                StartOnKeyframe = keyframes.IsOnKeyframe(section.StartTime),
                EndOnKeyframe = keyframes.IsOnKeyframe(section.EndTime)
            };
        }

        public async Task<TrimResult> RenderSectionsAsync(string inputPath, string outputPath, List<TrimSection> sections, VideoMetadata metadata, KeyframeInfo keyframes, bool isVfr, CropInfo? crop = null, IProgress<double>? progress = null)
        {
            // A crop render takes the whole section list in one call and skips part files and
            // concatenation.
            if (crop != null)
            {
                return await _ffmpeg.ExecuteCropRenderAsync(inputPath, outputPath, sections, crop, progress);
            }

            var partFiles = new List<string>();
            int fileIndex = 0;

            try
            {
                // 1. Process each section
                foreach (var section in sections.OrderBy(s => s.Order))
                {
                    // The shared counter gives each section a distinct part name, so one section's
                    // part never overwrites another's.
                    string partFile = GetTempPath(inputPath, "section", ref fileIndex);
                    
                    partFiles.Add(partFile);
                    var result = await _ffmpeg.ExecuteSmartRenderAsync(inputPath, partFile, section, keyframes, metadata, isVfr, progress: progress);
                    
                    // A failed section returns its own result right away, and the finally block
                    // still deletes its part, if written, and the parts written before it.
                    if (!result.Success) return result;
                    progress?.Report((double)partFiles.Count / sections.Count);
                }

                // 2. Concat (Merge)
                if (partFiles.Count == 1)
                {
                    // With no sections, neither branch runs, and success is returned without
                    // writing the output.
                    File.Copy(partFiles[0], outputPath, true);
                }
                else if (partFiles.Count > 1)
                {
                    await _ffmpeg.ConcatFilesAsync(partFiles, outputPath);
                }

                return new TrimResult { Success = true, OutputPath = outputPath };
            }
            finally
            {
                // Cleanup intermediate segments
                foreach (var f in partFiles)
                    if (File.Exists(f)) File.Delete(f);
            }
        }

        /// <summary>
        /// Increments the counter before building the name. For input clip.mp4 this gives
        /// _section_1.mp4, then _section_2.mp4, in the input's directory, or in "." when that
        /// directory is null.
        /// </summary>
        private string GetTempPath(string inputPath, string prefix, ref int index)
        {
            string dir = Path.GetDirectoryName(inputPath) ?? ".";
            string ext = Path.GetExtension(inputPath);
            index++;
            return Path.Combine(dir, $"_{prefix}_{index}{ext}");
        }
    }
}
