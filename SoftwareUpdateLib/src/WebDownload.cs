/*
 * Downloads one URL into a caller-owned stream on a dedicated thread and reports progress through
 * AcquireStatusUpdate. The constructor validates its inputs and creates the thread.
 * AsyncBeginDownload starts the thread once, CancelDownload sets a flag that the read loop checks
 * between chunks, and JoinDownload waits for the thread and returns the status of the last event
 * raised. Once the worker runs it always ends by raising Cancelled, Completed or Error, and
 * handlers run on the worker thread. Flushing and closing the output stream are left to the
 * caller.
 */
namespace SoftwareUpdateLib
{
    using System;
    using System.Net;
    using System.Threading;
    using System.IO;
    using System.Diagnostics;

    /// <summary>
    /// Utility class to perform a download over HTTP, reporting status on the download
    /// via an event. The download can also be cancelled.
    /// 
    /// Note that in order for the event to trigger, APIs must be called to cause the status of the
    /// file transfer to be observed by the implementation. Factors that can affect observed state
    /// include: buffer sizes, CPU processing time, and network latency.
    /// 
    /// Performing two concurrent downloads is not supported and will not succeed.
    /// </summary>
    internal class WebDownload
    {
        // Changing this buffer size will significantly affect download performance, increasing download speed
        // but also increasing memory utilization. The HTTP stack will perform poorly with sizes that are too small,
        // and any size above 1MB is somewhat of an abuse for this method of HTTP download.
        private const uint BufferSize = 10 * 1024;

        /// <summary>
        /// Serializes the start and cancel methods so the started flag and the thread start stay
        /// consistent.
        /// </summary>
        private object synchLock = new object();

        /// <summary>
        /// Holds the last arguments raised, written on the worker thread; JoinDownload reads it
        /// after the thread ends, so it sees the final status.
        /// </summary>
        private AcquireStatusUpdateArgs lastArgs;

        /// <summary>
        /// Stream to which data will be written
        /// </summary>
        private Stream outputStream;

        /// <summary>
        /// Asynchronous download thread
        /// </summary>
        private Thread downloadThread;

        /// <summary>
        /// Location on network for file to be downloaded
        /// </summary>
        private Uri downloadUri;

        /// <summary>
        /// Boolean flag to indicate that the download should be cancelled, checked periodically
        /// through download process
        /// </summary>
        private bool cancelDownload;

        /// <summary>
        /// Boolean flag to indicate that the download has a thread started to perform it.
        /// </summary>
        private bool downloadStarted;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebDownload"/> class.
        /// </summary>
        /// <param name="fileUrl">
        /// The URL of the file download to perform.
        /// </param>
        /// <param name="outStream">
        /// The output stream to which the downloaded file information will be written. Must be writable.
        /// </param>
        public WebDownload(string fileUrl, Stream outStream)
        {
            if (string.IsNullOrEmpty(fileUrl))
            {
                throw new ArgumentException("fileUrl must not be null or empty", "fileUrl");
            }

            if (outStream == null || !outStream.CanWrite)
            {
                throw new ArgumentException("Provided stream must not be null, and must be writable", "outStream");
            }

            // Only absolute URIs are accepted; a relative path such as files/setup.exe fails here.
            if (!Uri.TryCreate(fileUrl, UriKind.Absolute, out downloadUri))
            {
                throw new ArgumentException("fileUrl must be a valid URL", "fileUrl");
            }

            this.outputStream = outStream;
            // The thread is created once, and a thread can be started only once, so an instance
            // performs at most one download.
            this.downloadThread = new System.Threading.Thread(new ThreadStart(this.AsyncDownload));
            this.cancelDownload = false;
            this.downloadStarted = false;
        }

        /// <summary>
        /// Event that indicates the status of the download. Note that the event
        /// will call back into the user's code on the download thread, not the thread that the class
        /// was created on.
        /// </summary>
        public event EventHandler<AcquireStatusUpdateArgs> AcquireStatusUpdate;

        /// <summary>
        /// Indicates whether the download was cancelled.
        /// </summary>
        public bool DownloadCancelled
        {
            get
            {
                return this.cancelDownload;
            }
        }

        /// <summary>
        /// Asynchronously downloads the file over HTTP, reporting status or error conditions on the download
        /// via the <see cref="AcquireStatusUpdate"/> event.
        /// </summary>
        public void AsyncBeginDownload()
        {
            // The started flag makes repeated calls harmless: the second and later calls return
            // without touching the thread.
            lock (this.synchLock)
            {
                if (this.downloadStarted)
                {
                    return;
                }

                this.downloadThread.Start();
                this.downloadStarted = true;
            }
        }

        /// <summary>
        /// Asynchronously requests that the download cancel.
        /// </summary>
        public void CancelDownload()
        {
            lock (this.synchLock)
            {
                // A cancel requested before the start is ignored, so a later AsyncBeginDownload
                // still runs the full download.
                if (!this.downloadStarted)
                {
                    return;
                }

                this.cancelDownload = true;
            }
        }

        /// <summary>
        /// Blocking call to join the download, to be performed after the event is received.
        /// </summary>
        /// <returns>
        /// Download status.
        /// </returns>
        public AcquireStatus JoinDownload()
        {
            // Must follow AsyncBeginDownload, because joining a thread that was never started
            // throws ThreadStateException.
            this.downloadThread.Join();

            // Unknown is returned only if no event was ever raised.
            AcquireStatus retval = AcquireStatus.Unknown;
            if (this.lastArgs != null)
            {
                retval = this.lastArgs.Status;
            }

            return retval;
        }

        private void OnAcquireStatusUpdate(AcquireStatusUpdateArgs args)
        {
            // The handler is copied to a local before the null check, so an unsubscribe on another
            // thread can't null it between the check and the call.
            EventHandler<AcquireStatusUpdateArgs> tempDlg = this.AcquireStatusUpdate;

            // lastArgs is recorded even with no subscribers, so JoinDownload reports a status
            // without any handler attached.
            this.lastArgs = args;

            if (null != tempDlg)
            {
                tempDlg(this, args);
            }
        }

        // All of the implementation methods below here
        private void AsyncDownload()
        {
            try
            {
                // Issue the request and receive the response.
                WebRequest request = System.Net.WebRequest.Create(this.downloadUri);

                // Notify that we are about to send a request
                OnAcquireStatusUpdate(new AcquireStatusUpdateArgs()
                {
                    Status = AcquireStatus.SendingRequest,
                    Indeterminate = true
                });

                // GetResponse blocks until the response headers arrive; network and HTTP failures
                // throw here and end in the Error event.
                using (WebResponse response = request.GetResponse())
                {
                    // our timeout for the status update
                    DateTime dwLastTick;

                    // the number of bytes read last
                    int bytesRead;
                    // Counts every byte written to the output stream so far; it feeds both the
                    // rate and the percentage.
                    int totalBytesRead;

                    Stream responseStream;

                    // The initial response is complete
                    dwLastTick = DateTime.Now;
                    bytesRead = 0;
                    totalBytesRead = 0;
                    // Indeterminate is set when the server gives no length and ContentLength is
                    // negative. This one instance is mutated and raised for every progress event,
                    // so a handler that keeps the reference will see later values.
                    AcquireStatusUpdateArgs statusArgs = new AcquireStatusUpdateArgs()
                    {
                        Status = AcquireStatus.Downloading,
                        Indeterminate = response.ContentLength < 0,
                        PercentageComplete = 0.0m
                    };

                    // Cancel is checked once after the response arrives and before any body is
                    // read.
                    if (this.cancelDownload)
                    {
                        OnAcquireStatusUpdate(
                            new AcquireStatusUpdateArgs()
                            {
                                Status = AcquireStatus.Cancelled
                            });

                        return;
                    }

                    OnAcquireStatusUpdate(statusArgs);
                    responseStream = response.GetResponseStream();

                    using (responseStream)
                    {
                        long reportedResponseLength = response.ContentLength;

                        // Allocate a read buffer
                        byte[] buf = new byte[BufferSize];

                        // The flag is checked before each read, so a cancel takes effect after at
                        // most one more chunk of up to BufferSize bytes. Read returning 0 marks
                        // the end of the stream.
                        while (!this.cancelDownload && (bytesRead = responseStream.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Do continue processing
                            outputStream.Write(buf, 0, bytesRead);
                            totalBytesRead += bytesRead;

                            // The rate is an average since the response arrived, not an
                            // instantaneous value. For example, 204800 bytes after 2 seconds gives
                            // 102400 bytes per second.
                            double elapsedTime = (DateTime.Now - dwLastTick).TotalSeconds;
                            // This guard skips the division when the clock has not advanced since
                            // dwLastTick.
                            if (elapsedTime > 0)
                            {
                                statusArgs.DownloadRate = (uint)(totalBytesRead / elapsedTime);
                            }

                            // Calculate the percentage complete if applicable
                            if (reportedResponseLength > 0)
                            {
                                // For example, 5120 of 20480 bytes gives 25.00. The value is
                                // clamped at 100 if the server sends more than ContentLength.
                                statusArgs.PercentageComplete =
                                    ((decimal)totalBytesRead / (decimal)reportedResponseLength) * 100.0m;

                                if (statusArgs.PercentageComplete > 100.0m)
                                {
                                    Trace.WriteLine(string.Format("Warning - Download status percentage is over 100 percent - Total Read: {0}, Reported Response Length: {1}", totalBytesRead, reportedResponseLength));
                                    statusArgs.PercentageComplete = 100.0m;
                                }
                            }

                            // One event is raised per chunk, so how often events fire depends on
                            // how many bytes each Read returns.
                            OnAcquireStatusUpdate(statusArgs);
                        }
                    }
                }

                // The flag is checked again after the loop, so a cancel that arrives after the
                // last chunk still reports Cancelled even though all the data was written.
                if (this.cancelDownload)
                {
                    OnAcquireStatusUpdate(
                        new AcquireStatusUpdateArgs()
                        {
                            Status = AcquireStatus.Cancelled
                        });
                }
                else
                {
                    // Otherwise, the download is complete
                    OnAcquireStatusUpdate(
                        new AcquireStatusUpdateArgs()
                        {
                            Status = AcquireStatus.Completed,
                            PercentageComplete = (decimal)100
                        });
                }
            }
            catch (Exception e)
            {
                // Any exception in the try is reported as Error: creating the request, the
                // network, writing the output stream, or an exception thrown by a handler, since
                // handlers run inside this try.
                Trace.TraceError("Exception caught during web download - {0}", e);
                OnAcquireStatusUpdate(new AcquireStatusUpdateArgs()
                {
                    Status = AcquireStatus.Error
                });
            }
        }
    }
}
