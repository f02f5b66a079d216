/*
 * Runs the register job, which takes the updater's shared manifest state from Idle into the
 * Register type and walks a fixed chain of phases on a worker thread. The phases are: ask the
 * server for a register package, download it to a .gzip file with retries, unpack it into a fresh
 * directory, move its bin and main folders into place, then finalize. Each phase stores the next
 * phase and calls manifest.Update before the following step, and the chain tests Phase in order,
 * so a run that begins in a later phase skips the earlier ones. Whatever the outcome, the state is
 * reset to Idle/Complete and OnRegisterComplete subscribers receive success or the failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Xml.XPath;

namespace SiteUpdater
{
    /// <summary>
    /// One BXRegisterCompleteEventArgs instance is created per register object and reused by every
    /// run, with only its fields overwritten.
    /// </summary>
    public class BXUpdaterRegister
    {
        /// <summary>
        /// Size in bytes of each read from the response stream while a download is saved to disk.
        /// </summary>
        private const int downloadBlockSize = 1024;

        private BXSiteUpdater updater;
        private System.Threading.Thread updaterThread;
        private BXRegisterCompleteEventArgs updateEventArgs;
        internal event RegisterCompleteEventHandler OnRegisterComplete;
        
        /// <summary>
        /// Pause before each download attempt after the first; the first attempt waits zero
        /// seconds.
        /// </summary>
        private int secondsBetweenDownloadRetry = 60;
        public int SecondsBetweenDownloadRetry
        {
            get { return secondsBetweenDownloadRetry; }
            set { secondsBetweenDownloadRetry = value; }
        }

        /// <summary>
        /// Total download attempts, counting the first; with the default of 3, a persistent failure
        /// is rethrown after the third try. A value of zero or less still allows one attempt.
        /// </summary>
        private int downloadRetryAttempts = 3;
        public int DownloadRetryAttempts
        {
            get { return downloadRetryAttempts; }
            set { downloadRetryAttempts = value; }
        }
        
        public BXUpdaterRegister(BXSiteUpdater updater)
        {
            this.updater = updater;
            this.updateEventArgs = new BXRegisterCompleteEventArgs();
        }

        /// <summary>
        /// Does nothing unless the manifest is Idle or already in Register, so a different job type
        /// in progress is left alone. Marks the type as Register and stores it before any work
        /// starts.
        /// </summary>
        public void Start()
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.Start, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());
            if (this.updater.manifest.State.Type != BXUpdaterPhasesType.Idle
                && this.updater.manifest.State.Type != BXUpdaterPhasesType.Register)
            {
                return;
            }
            this.updater.manifest.State.Type = BXUpdaterPhasesType.Register;
            this.updater.manifest.Update();
            
            // A thread object can be started only once, so a new one is built when none exists or
            // the previous one has finished.
            if (updaterThread == null)
                updaterThread = new System.Threading.Thread(new System.Threading.ThreadStart(RunThread));
            else if (!updaterThread.IsAlive)
                updaterThread = new System.Threading.Thread(new System.Threading.ThreadStart(RunThread));
            updaterThread.Name = "Register Thread";
            if (!updaterThread.IsAlive)
            {
                this.updater.Log.AddMessage("BXUpdaterRegister.Start, Thread Starting");

                // Join makes Start synchronous: it returns only after RunThread has completed,
                // including its state reset and event.
                updaterThread.Start();
                updaterThread.Join();
            }
        }

        public void Stop()
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.Stop, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());
            if (updaterThread != null && updaterThread.IsAlive)
            {
                updaterThread.Abort();
                updaterThread = null;
            }
        }

        /// <summary>
        /// Drives the phase chain on the worker thread. Failures anywhere inside the try are caught
        /// into the event args and logged. An abort is reset and ends the method quietly, skipping
        /// the event but not the finally reset.
        /// </summary>
        public void RunThread()
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.RunThread, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString() + ", updater.manifest.State.Phase=" + this.updater.manifest.State.Phase.ToString());
            try
            {
                // Complete is the resting phase, so a fresh run begins here by asking the server
                // for a "register" manifest with the downloaded module, language and updater
                // versions.
                if (this.updater.manifest.State.Phase == BXUpdaterPhases.Complete)
                {
                    BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(this.updater);
                    //Загружаем инфу с сервера
                    serverManifest.Load(
                        "register",
                        this.updater.Config.Language,
                        this.updater.GetDownloadedModulesVersions(),
                        this.updater.GetDownloadedLanguagesVersions(),
                        this.updater.GetDownloadedUpdaterVersion()
                        );
                    // Published before the error checks, so the updater exposes the server
                    // manifest even when this run then fails.
                    this.updater.ServerManifest = serverManifest; //Активация нового манифеста с сервера - типа, обновлялка его узнала и можно узнать его свойства   
                    //На сервере произошла какая-то ошибка
                    if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (BXUpdaterServerManifestError serverManifestError in serverManifest.Errors)
                            sb.AppendFormat("[{0}] {1}. ", serverManifestError.errorCode, serverManifestError.errorMessage);
                        throw new Exception(sb.ToString());
                    }
                    //Нельзя перейти при обновлении невиомальную версию обновлятора (сайт будет работать криво)
                    if (serverManifest.IsServerUpdateSystemVersionNewer())
                    {
                        // Refuses to continue when the server reports an update system newer than
                        // the local one.
                        throw new Exception("Необходимо обновить систему обновлений");
                    }

                    // Download state is stored together: fresh failure counters, a source taken
                    // from the manifest's register URL, and a destination that is a new .gzip file
                    // under the update directory, named by the current time's ToBinary value.
                    this.updater.manifest.State.Phase = BXUpdaterPhases.Downloading;
                    this.updater.manifest.State.UpdateFailureCount = 0;
                    this.updater.manifest.State.UpdateFailureEncoutered = false;
                    this.updater.manifest.State.DownloadDestination = Path.Combine(this.updater.UpdateDirectory, String.Format("{0}.gzip", DateTime.Now.ToBinary()));
                    this.updater.manifest.State.DownloadSource = serverManifest.RegisterUrl;
                    this.updater.manifest.Update();
                }

                // Each block sets the next phase only after its work succeeds. An exception leaves
                // Phase at the failing step, which the error log then records.
                if (this.updater.manifest.State.Phase == BXUpdaterPhases.Downloading)
                {
                    Downloading();

                    this.updater.manifest.State.Phase = BXUpdaterPhases.UnPacking;
                    this.updater.manifest.Update();
                }

                if (this.updater.manifest.State.Phase == BXUpdaterPhases.UnPacking)
                {
                    UnPacking();

                    this.updater.manifest.State.Phase = BXUpdaterPhases.Updating;
                    this.updater.manifest.Update();
                }

                if (this.updater.manifest.State.Phase == BXUpdaterPhases.Updating)
                {
                    Updating();
                    
                    this.updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
                    this.updater.manifest.Update();
                }

                if (this.updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
                {
                    Finalizing();
                }

                // Reached only when every phase returned without throwing.
                this.updateEventArgs.UpdateSucceeded = true;
                try
                {
                    this.updater.Log.AddSuccess(BXUpdaterPhasesType.Register, this.updater.manifest.State.Phase, null, null);
                }
                catch { }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Cancels the pending re-raise of the abort so the thread can return; the finally
                // block still runs first.
                System.Threading.Thread.ResetAbort();
                return;
            }
            catch (Exception exception)
            {
                // Keeps the exception for subscribers; ErrorMessage is filled only when
                // Downloading exhausted its attempts.
                this.updateEventArgs.UpdateSucceeded = false; //Обновление не удачно (была ошибка)
                this.updateEventArgs.FailureException = exception;
                try
                {
                    this.updater.Log.AddError(BXUpdaterPhasesType.Register, this.updater.manifest.State.Phase, this.updateEventArgs.FailureException.ToString());
                }
                catch { }
            }
            finally
            {
                // Runs on success, failure and abort alike. It returns the shared state to
                // Idle/Complete and clears the download paths, so the next Start begins again from
                // the server request.
                this.updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
                this.updater.manifest.State.Phase = BXUpdaterPhases.Complete;
                this.updater.manifest.State.UpdateFailureCount = 0;
                this.updater.manifest.State.UpdateFailureEncoutered = false;
                this.updater.manifest.State.DownloadSource = "";
                this.updater.manifest.State.DownloadDestination = "";
                this.updater.manifest.Update();
            }

            // Subscribers are called on the worker thread, after the state has been reset.
            if (this.OnRegisterComplete != null) //Это оповещает всех подписчиков о том, что загрузка закончилась и нужно что-то делать
            {
                // Only an exactly empty ErrorMessage is replaced; a message set by Downloading
                // passes through unchanged.
                if (this.updateEventArgs.ErrorMessage == "")
                    this.updateEventArgs.ErrorMessage = "Unknown Error";
                this.OnRegisterComplete(this, this.updateEventArgs);
            }
            this.Stop();
        }
        
        /// <summary>
        /// Calls LoadUpdates until it succeeds or the attempts run out. With the defaults of 3
        /// attempts and 60 seconds, tries happen at 0s, 60s and 120s. A failure on the third try
        /// sets an ErrorMessage matching the exception kind and rethrows it, while earlier failures
        /// are dropped and retried.
        /// </summary>
        private void Downloading()
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.Downloading, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());
            bool retry = true;
            int retryCount = 0;
            int i = 0;

            while (retry)
            {
                System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(i));
                i = SecondsBetweenDownloadRetry;
                retryCount++;
                try
                {
                    LoadUpdates(this.updater.manifest.State.DownloadSource, this.updater.manifest.State.DownloadDestination);
                    retry = false; //Update has downloaded - Stop retrying
                }
                catch (WebException webException)
                {
                    if (retryCount >= DownloadRetryAttempts)
                    {
                        this.updateEventArgs.ErrorMessage = "Download of a new update from '" + this.updater.manifest.State.DownloadSource + "' failed with the network error:  " + webException.Message;
                        throw webException;
                    }
                }
                catch (IOException ioException)
                {
                    if (retryCount >= DownloadRetryAttempts)
                    {
                        this.updateEventArgs.ErrorMessage = "Saving the new update to disk at '" + this.updater.manifest.State.DownloadDestination + "' failed with the following error:  " + ioException.Message;
                        throw ioException;
                    }
                }
                catch (Exception exception)
                {
                    if (retryCount >= DownloadRetryAttempts)
                    {
                        this.updateEventArgs.ErrorMessage = "Update failed with the following error:  '" + exception.Message + "'";
                        throw exception;
                    }
                }
            }
        }
       
        /// <summary>
        /// Requests the download source with lang, key and m_main headers and copies the response
        /// body to the destination in 1024-byte blocks. The result is always 1, and Downloading
        /// ignores it.
        /// </summary>
        private int LoadUpdates(string downloadSource, string downloadDestination)
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.LoadUpdates, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString() + ", downloadSource=" + downloadSource + ", downloadDestination=" + downloadDestination);
            FileStream fs = null;
            Dictionary<string, string> webHeaderCollection = new Dictionary<string,string>();
            webHeaderCollection.Add("lang", this.updater.Config.Language);
            webHeaderCollection.Add("key", this.updater.Config.KeyMD5);
            Dictionary<string, BXUpdaterVersion> moduleVersions = BXUpdaterModuleManager.GetCurrentVersions();
            // A missing "main" entry throws KeyNotFoundException here, which Downloading treats as
            // a generic failure and retries.
            webHeaderCollection.Add("m_main", moduleVersions["main"].ToString());

            try
            {
                HttpWebResponse webResponse = this.updater.Requester.Request(
                    downloadSource,
                    this.updater.Config.Language,
                    webHeaderCollection
                    );

                byte[] readBuffer = new byte[downloadBlockSize];
                int bytesRead;

                Stream responseStream = webResponse.GetResponseStream();
                // FileMode.Create truncates an existing file, so a retry overwrites any partial
                // download left by an earlier attempt.
                fs = File.Open(downloadDestination, FileMode.Create, FileAccess.Write);

                while ((bytesRead = responseStream.Read(readBuffer, 0, downloadBlockSize)) > 0)
                {
                    fs.Write(readBuffer, 0, bytesRead);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing in finally releases the file even when the copy fails mid-stream, so the
                // next attempt can reopen it.
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return 1; //Всегда одна обновлятка качается
        }

        /// <summary>
        /// Decompresses the .gzip download and splits it into files. Each entry is a 5-byte ASCII
        /// length, then a header of that many bytes in the form "size|name", then size bytes of
        /// content; for example "   12", then "5|main/a.txt", then 5 content bytes. The loop ends
        /// when no bytes remain at the start of an entry.
        /// </summary>
        private void UnPacking()
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.UnPacking, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());
            GZipStream gzipStream = null;
            // Unpacked files go to a new directory named by the current time's ToBinary value,
            // kept separate from the .gzip file.
            string updatesUnpGzipDirectory = Path.Combine(this.updater.UpdateDirectory, String.Format("{0}", DateTime.Now.ToBinary()));
            try
            {
                gzipStream = new GZipStream(File.Open(this.updater.manifest.State.DownloadDestination, FileMode.Open), CompressionMode.Decompress);

                do
                {
                    //Read size
                    byte[] fileSizeBytes = new byte[5];
                    int streamResult = ReadBlock(gzipStream, fileSizeBytes, 5);
                    if (streamResult == 0) break;

                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    string fileSizeStr = asciiEncoding.GetString(fileSizeBytes);
                    // Trim lets the length be padded with spaces to fill the five bytes.
                    fileSizeStr = fileSizeStr.Trim();

                    int fileSize;
                    if (!int.TryParse(fileSizeStr, out fileSize))
                        throw new System.Exception("Bad file format [01]");

                    //Read header
                    byte[] headerBytes = new byte[fileSize];
                    streamResult = ReadBlock(gzipStream, headerBytes, fileSize);
                    // A header shorter than announced means the stream ended mid-entry, and the
                    // package is rejected.
                    if (streamResult == 0 || streamResult != fileSize)
                        throw new System.Exception("Bad file format [02]");
                    
                    ASCIIEncoding headerAsciiEncoding = new ASCIIEncoding();
                    string[] headerStr = headerAsciiEncoding.GetString(headerBytes).Split('|');

                    int headerFileSize;
                    if (!int.TryParse(headerStr[0], out headerFileSize))
                        throw new System.Exception("Bad file format [03]");

                    string headerFileName = headerStr[1];
                    if (string.IsNullOrEmpty(headerFileName))
                        throw new System.Exception("Bad file format [04]");

                    // An entry declaring size zero writes nothing, and the loop moves on to the
                    // next entry.
                    if (headerFileSize > 0)
                    {
                        //Read file
                        byte[] fileBytes = new byte[headerFileSize];
                        streamResult = ReadBlock(gzipStream, fileBytes, headerFileSize);
                        if (streamResult == 0 || streamResult != headerFileSize)
                            throw new System.Exception("Bad file format [05]");

                        // The name is normalized before joining, and missing parent directories
                        // are created before the file is written.
                        headerFileName = BXUpdaterHelper.NormalizePath(headerFileName, true);
                        string filePath = Path.Combine(updatesUnpGzipDirectory, headerFileName);
                        BXUpdaterHelper.CheckDirectoryPath(Path.GetDirectoryName(filePath));
                        BXUpdaterHelper.CreateFile(filePath, fileBytes);
                    }
                    else continue;
                } while (true);
            }
            catch
            {
                if (gzipStream != null)
                    gzipStream.Close();
                throw;
            }
            finally
            {
                if (gzipStream != null)
                    gzipStream.Close();
            }

            // The manifest is repointed to the unpacked directory and stored before the .gzip file
            // is deleted, so the stored destination names the directory rather than the file about
            // to be removed.
            string gzipFileTmp = this.updater.manifest.State.DownloadDestination;
            this.updater.manifest.State.DownloadDestination = updatesUnpGzipDirectory;
            this.updater.manifest.Update();
            File.Delete(gzipFileTmp);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are read
        /// or the stream ends. Asking for 5 when only 3 remain returns 3, and at end of stream it
        /// returns 0.
        /// </summary>
        private static int ReadBlock(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
                total += read;
            return total;
        }

        /// <summary>
        /// Moves the unpacked bin folder into the site root's Bin and the main folder into the
        /// modules' main directory, each recursively with overwrite, and skips either one that is
        /// absent. The unpacked directory is then deleted recursively, including anything not
        /// moved.
        /// </summary>
        private void Updating()
        {
            this.updater.Log.AddMessage("BXUpdaterRegister.Updating, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());

            string binFolder = Path.Combine(this.updater.manifest.State.DownloadDestination, "bin");
            if (Directory.Exists(binFolder))
            {
                this.updater.Log.AddMessage("BXUpdaterRegister.Updating, CopyDirectory(" + binFolder + ", " + Path.Combine(BXUpdaterModuleManager.RootPath, "Bin") + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
                BXUpdaterHelper.CopyDirectory(
                    binFolder,
                    Path.Combine(BXUpdaterModuleManager.RootPath, "Bin"),
                    BXUpdaterHelper.BXCopyType.Recursive,
                    BXUpdaterHelper.BXCopyMode.MoveWithOverwrite,
                    null
                    );
            }

            string mainFolder = Path.Combine(this.updater.manifest.State.DownloadDestination, "main");
            if (Directory.Exists(mainFolder))
            {
                this.updater.Log.AddMessage("BXUpdaterRegister.Updating, CopyDirectory(" + mainFolder + ", " + Path.Combine(BXUpdaterModuleManager.ModulesPath, "main") + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
                BXUpdaterHelper.CopyDirectory(
                    mainFolder,
                    Path.Combine(BXUpdaterModuleManager.ModulesPath, "main"),
                    BXUpdaterHelper.BXCopyType.Recursive,
                    BXUpdaterHelper.BXCopyMode.MoveWithOverwrite,
                    null
                    );
            }

            Directory.Delete(this.updater.manifest.State.DownloadDestination, true); 
        }

        private void Finalizing()
        { 
        }

        internal delegate void RegisterCompleteEventHandler(object sender, BXRegisterCompleteEventArgs e);
    }

    /// <summary>
    /// Carries the outcome to OnRegisterComplete subscribers: success flag, caught exception and a
    /// readable message.
    /// </summary>
    public class BXRegisterCompleteEventArgs : EventArgs
    {
        private bool updateSucceeded;
        public bool UpdateSucceeded 
        {
            get { return updateSucceeded; }
            set { updateSucceeded = value; }
        }

        private Exception failureException;
        public Exception FailureException
        {
            get { return failureException; }
            set { failureException = value; }
        }

        /// <summary>
        /// Set by Downloading when its attempts are exhausted; RunThread replaces an empty string
        /// with "Unknown Error" before raising the event.
        /// </summary>
        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }
    }
}
