using System;
using System.Net;
using System.Threading;
using System.IO;

using DarkLogger;

namespace DarkDownloader
{
	public class Downloader
	{
		/// <summary>
		/// The block size is 1000 bytes, and each block is followed by one local write and one
		/// status check.
		/// </summary>
		private const int DownloadBlockSize = 1000;
		private DownloadData data;
		private bool isCanceled;
		private Thread downloadingThread;
		
		public bool IsDownloading { get; private set; }
		public bool HasFailed { get; private set; }

		public Downloader ()
		{
			IsDownloading = false;
			HasFailed = false;
		}

		public DarkDownloaderStatus Status { get; private set; }

		/// <summary>
		/// Cancel the current download as soon as possible.
		/// </summary>
		public void Cancel()
		{
			isCanceled = true;
		}

		/// <summary>
		/// Download a file from the specified path. If the download already exists, resume the download at the point where it left off.
		/// </summary>
		/// <param name="webpath">Path to the file on the web.</param>
		/// <param name="destination">Local path to download the file to.</param>
        public void Download(string webpath, string destination, bool redownload = false)
        {
            // Only one download thread is kept per Downloader. Starting a new download aborts the
            // previous one and waits for it to end, so its finally block runs before the new
            // download begins.
            if (downloadingThread != null)
            {
                downloadingThread.Abort();
                downloadingThread.Join();
            }

            // The status exists before IsDownloading is set, so a reader that sees a download running
            // always finds its status.
            Status = new DarkDownloaderStatus();
            IsDownloading = true;

            // Start a new download thread
            downloadingThread = new Thread(
                new ThreadStart(
                    () =>
                    {
                        // This is reset on the new thread, so HasFailed reflects only the current
                        // attempt.
                        HasFailed = false;
                        try
                        {
                            if (redownload)
                            {
                                DarkNet20.System.IO.File.Delete(destination);
                            }
							
                            // Prepare directory
                            DarkNet20.System.IO.Directory.Create(Path.GetDirectoryName(destination));
                            // Prepare data to work with
                            data = DownloadData.Create(webpath, destination);

                            // Initial update status
                            Status.OnBeginDownload(data.InitFileSize > 0, webpath, destination, data.WebFileSize, data.InitFileSize);

                            // Read data from remote and write to file
                            byte[] buff = new byte[Downloader.DownloadBlockSize];
                            int contentLen = 0;
                            long currentByteAmount = data.InitFileSize;

                            // Append adds to a partial file kept by DownloadData.Create. Create is
                            // used when no file exists, for example after a redownload or after a
                            // deletion in Create.
                            using (Stream localStream =
                                new FileStream(destination, File.Exists(destination) ? FileMode.Append : FileMode.Create,
                                               FileAccess.Write, FileShare.ReadWrite))
                            {
								// destination is the file name with path
                                while ((contentLen = data.DownloadStream.Read(buff, 0, Downloader.DownloadBlockSize)) > 0)
                                {
                                    // The cancel flag is checked only after a block has been read.
                                    // For that reason, cancelling takes effect at most one block
                                    // later, the current block is dropped and the download counts as
                                    // failed.
                                    if (isCanceled)
                                    {
                                        data.Close();
                                        HasFailed = true;
                                        break;
                                    }

                                    // Counting starts from the bytes already on disk, so a resumed
                                    // download reports its progress against the full file size.
                                    currentByteAmount += contentLen;
                                    localStream.Write(buff, 0, contentLen);

                                    // Update status
                                    if (data.IsProgressKnown)
                                    {
                                        Status.OnDownloading(currentByteAmount, data.WebFileSize);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
							DebugLogger.Exception(ex);
							DebugLogger.Error("Failed to download file from " + webpath + " to " + destination);
                            HasFailed = true;
                        }
                        finally
                        {
                            // data can still hold the session from an earlier call when Create
                            // throws. In that case, it is that earlier session that gets closed
                            // here.
                            if (data != null)
                            {
                                data.Close();
                            }

                            Status.OnEndDownload(HasFailed);
                            IsDownloading = false;
                            // The flag is cleared when the download ends, so a Cancel that arrives
                            // before the next Download starts has no effect on it.
                            isCanceled = false;
                        }
                    }));

            downloadingThread.Start();
        }
    }
    
    /// <summary>
    /// Class to store, calculate, and deliver various statuses for a download.
    /// </summary>
    public class DarkDownloaderStatus
    {
        protected DateTime lastUpdate = DateTime.Now;

		/// <summary>
		/// If true, the full, absolute paths of the web object and the download destination will be shown.
		/// </summary>
		public bool ShowFullname;

		/// <summary>
		/// Filename string to show when ShowFullname is false.
		/// </summary>
		public string ShownFilename = "";
		
        protected bool hasFailed;
        protected long lastBytes;
        protected string status;
        protected string webPath;
        protected string destinationPath;
        protected float progress;

        public string Status { get { return status; } }
        public float Progress { get { return progress; } }
        public string WebPath { get { return webPath; } }
        public string DestinationPath { get { return destinationPath; } }
        public bool HasFailed { get { return hasFailed; } }

        public void OnBeginDownload(bool isResuming, string wp, string dp, long webFileSize, long resumeFileSize)
        {
            webPath = wp;
            destinationPath = dp;
            // The speed counts only the bytes that this download adds to those already on disk.
            lastBytes = resumeFileSize;

            // The text is built once at the start. OnDownloading replaces it during the transfer,
            // and OnEndDownload replaces it when the download finishes.
            status = (isResuming ? "Resuming " : "Preparing ") + "download for ";

            if (ShowFullname)
            {
                status += webPath + " to " + destinationPath;
            }
            else
            {
                status += ShownFilename;
            }
        }

        public void OnDownloading(long currentByteAmount, long webByteAmount)
        {
            // Limit update rate
            DateTime now = DateTime.Now;
            TimeSpan diff = now - lastUpdate;

            // Updates are throttled to about one per second, and the speed is averaged over the
            // time since the last update. For example, 2,048,000 bytes over 2000 ms comes to
            // 1000.0 kBps.
            if (diff.TotalMilliseconds > 1000)
            {
                long bytesDiff = currentByteAmount - lastBytes;

                float kBps = (bytesDiff / 1024f) / ((float)diff.TotalMilliseconds / 1000f);
                float currMB = currentByteAmount / 1024f / 1024f;
                float totalMB = webByteAmount / 1024f / 1024f;

                // This ratio is only computed when IsProgressKnown is true. For example, 5 MB out
                // of 20 MB gives 0.25, which is shown as "25%".
                progress = (currMB / totalMB);

                status = "Downloading : " + (ShowFullname ? webPath : ShownFilename) + " " + (progress * 100f).ToString("0") + "% @ " + kBps.ToString("0.0") + " kBps (downloaded " + currMB.ToString("0.0") + " MB of " + totalMB.ToString("0.0") + " MB)";

                lastBytes = currentByteAmount;
                lastUpdate = now;
            }
        }

        public void OnEndDownload(bool failed)
        {
            // The final status always overwrites the progress text, whether the download succeeded
            // or failed.
            this.hasFailed = failed;
            status = hasFailed ? "Failed to download " : "Downloaded ";

            if (ShowFullname)
            {
                status += webPath + " to " + destinationPath;
            }
            else
            {
                status += ShownFilename;
            }
        }
    }

    /// <summary>
    /// Contains all data used in a download session. This class will attempt to evaluate things like if it can perform a resume-download
    /// based on the condition of the file system and web response.
    /// </summary>
    class DownloadData
    {
        public static int Timeout = 100000;
        protected WebResponse response;
        protected Stream stream;
        protected long webFileSize;
        protected long initFileSize;
		
        /// <summary>
        /// When the local size equals the remote size, the file is treated as complete and no body
        /// is read. When it differs, the response stream is opened once and cached. For example,
        /// with both sizes at 1048576, the loop reads nothing.
        /// </summary>
        public Stream DownloadStream { get { return InitFileSize == WebFileSize ? Stream.Null : (stream != null ? stream : stream = response.GetResponseStream()); } }
        public long WebFileSize { get { return webFileSize; } }
        public long InitFileSize { get { return initFileSize; } }
        public bool IsProgressKnown { get { return webFileSize > -1; } }

        DownloadData() { }

        #region Methods

        private static void ValidateResponse(WebResponse response, string url)
        {
            if (response is HttpWebResponse)
            {
            }
            else if (response is FtpWebResponse)
            {
                FtpWebResponse ftpResponse = (FtpWebResponse)response;

                // An FTP reply that says the connection was closed is closed and turned into an
                // exception. Create then lets it propagate, and the download fails.
                if (ftpResponse.StatusCode == FtpStatusCode.ConnectionClosed)
                {
                    response.Close();
                    throw new ArgumentException(string.Format("Could not download \"{0}\" - FTP server closed the connection.", url));
                }
            }
        }

        /// <summary>
        /// This issues a separate request only to read ContentLength, which comes back as -1 when
        /// the server omits it. A failure is logged rather than thrown, so the value -1 just means
        /// progress is unknown.
        /// </summary>
        private long GetFileSize(string url)
        {
            WebResponse rs = null;
            long result = -1;

            try
            {
                rs = GetRequest(url).GetResponse();
                result = rs.ContentLength;
            }
            catch (Exception e)
            {
				DebugLogger.Exception(e);
				DebugLogger.Log("Failed to get file size for " + url);
            }
            finally
            {
                try
                {
                    if (rs != null)
                    {
                        rs.Close();
                    }
                }
                catch (Exception ex)
                {
					DebugLogger.Exception(ex);
					DebugLogger.Log("Failed to close connection. Possible launcher crash.");
                }
            }

            return result;
        }

        private WebRequest GetRequest(string url)
        {
			try
			{
	            WebRequest request = WebRequest.Create(url);
	
	            // The timeout is in milliseconds and is shared by every request through the static
	            // field. The default is 100000, which is 100 seconds.
	            request.Timeout = Timeout;
	            request.Credentials = CredentialCache.DefaultCredentials;
	
	            if (request is HttpWebRequest)
	            {
	                (request as HttpWebRequest).KeepAlive = true;
	                (request as HttpWebRequest).ProtocolVersion = HttpVersion.Version11;
	                (request as HttpWebRequest).ServicePoint.ConnectionLimit = 3;
	            }
	
				return request;
			}
			catch (Exception e)
			{
				DebugLogger.Exception(e);
				// The original exception is logged but not chained into the new one. Callers
				// therefore see only the URL.
				throw new Exception("Failed to get web request for " + url);
			}
        }

        public void Close()
        {
            // This is called both on cancel and in the finally block, so Close may run twice on
            // the same response.
            response.Close();
        }

        #endregion

        #region Factory

        /// <summary>
        /// Attempt to create the resumable DownloadData necessary for a Downloader
        /// to download a file.
        /// </summary>
        /// <param name="webpath">The path to the file to download.</param>
        /// <param name="destination">The path to the file on disk.</param>
        /// <returns>A valid, resumable DownloadData.</returns>
        public static DownloadData Create(string webpath, string destination)
        {
            DownloadData result = new DownloadData();

            // Get the file size
            result.webFileSize = result.GetFileSize(webpath);

            // Prepare the request
            WebRequest request = result.GetRequest(webpath);

            // Get the response
            try
            {
                result.response = request.GetResponse();
            }
            catch (Exception e)
            {
				DebugLogger.Exception(e);
                throw new Exception("Failed to get response from WebRequest : " + webpath);
            }

            // Validate the response
            ValidateResponse(result.response, webpath);

            // Delete the destination file if progress is unknown.
            if (!result.IsProgressKnown && File.Exists(destination))
            {
                File.Delete(destination);
            }

            // Check if it's resumable
            if (result.IsProgressKnown && File.Exists(destination))
            {
                // Delete destination file if WebResponse is not HttpWebResponse
                if (!(result.response is HttpWebResponse))
                {
                    File.Delete(destination);
                }
                else
                {
                    // Get size of destination file
                    result.initFileSize = new FileInfo(destination).Length;

                    // Destination file is bigger than web file, delete it
                    if (result.initFileSize > result.webFileSize)
                    {
                        // When the partial file is larger than the remote file, it is deleted and the
                        // download starts from zero; the next open uses FileMode.Create.
                        File.Delete(destination);
                        result.initFileSize = 0;
                    }
                    // Destination file is smaller than web file...
                    else if (result.initFileSize < result.webFileSize)
                    {
                        // Validate post data download
                        result.response.Close();
                        request = result.GetRequest(webpath);
                        ((HttpWebRequest)request).AddRange(
                                                        result.initFileSize);

                        // This second response replaces the one that was just closed. Only a 206
                        // reply means the server skipped the first initFileSize bytes. Any other
                        // status means it is sending the whole body, so the file has to be
                        // restarted from zero.
                        result.response = request.GetResponse();

                        if (((HttpWebResponse)result.response).StatusCode != HttpStatusCode.PartialContent)
                        {
                            File.Delete(destination);
                            // Zeroing this keeps the byte count and the "Resuming" text consistent
                            // with a fresh file. The append in the download loop then writes into
                            // a file that was just deleted, and FileMode.Create recreates it.
                            result.initFileSize = 0;
                        }
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
