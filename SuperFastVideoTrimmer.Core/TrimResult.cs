/*
 * Holds the outcome of a render: a success flag, the output path written, or an error message.
 */
using SuperFastVideoTrimmer.Core.Models;

namespace SuperFastVideoTrimmer.Core
{
    public class TrimResult
    {
        public bool Success { get; set; }
        public string OutputPath { get; set; }
        public string ErrorMessage { get; set; }
    }
}
