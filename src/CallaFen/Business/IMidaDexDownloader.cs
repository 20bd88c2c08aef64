using System;
using System.Threading;

namespace CallaFen.Business
{
    /// <summary>
    /// Interface for log file downloader. This kind of
    /// object is in charge to download log from a MP500.
    /// </summary>
    public interface IMidaDexDownloader : IDisposable
    {
        /// <summary>
        /// Start downloading
        /// </summary>
        void Start(EventWaitHandle startCommHandle);

        /// <summary>
        /// Stop downloading. Must be called at the end of the download
        /// </summary>
        void Stop();
    }
}
