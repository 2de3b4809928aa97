using System;
using System.IO;
using DalbeNia.Common.Enums;

namespace DalbeNia.Common.Models
{
    /// <summary>
    /// Outcome of a download and, for in-memory downloads, the data.
    /// </summary>
    public class DownloadResult : IDisposable
    {
        public DownloadResult(DownloadResultStatus status, Stream result)
        {
            Status = status;
            Result = result;
        }

        public DownloadResultStatus Status { get; }

        /// <summary>The downloaded data, positioned at its start; null when written elsewhere.</summary>
        public Stream Result { get; }

        public string ErrorMessage { get; set; }

        /// <summary>Keeps <see cref="Result"/> open on dispose, for a reader that owns it now.</summary>
        public bool LeaveOpen { get; set; }

        public void Dispose()
        {
            if (!LeaveOpen) Result?.Dispose();
        }
    }
}
