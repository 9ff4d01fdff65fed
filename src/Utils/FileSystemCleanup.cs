/*
 * Deletes old files and emptied folders under a configured upload folder once a day at a
 * configured time. The constructor runs Init, which reads the settings, falling back to defaults
 * or disabling cleanup. If cleanup is still enabled, Init starts a timer that calls IsTimeToRun
 * every 45 seconds. When the hour and minute match, IsTimeToRun starts a thread running Cleanup.
 * Cleanup takes a marker file in the root folder as a lock, walks the tree with ProcessDirectory,
 * then removes the marker; a run is skipped while the marker exists.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Milerel.DataServices.Common.Helpers;
using NLog;
using System.IO;

namespace Milerel.DataServices.Core.Utils
{
    [Serializable()]
    public class FileSystemCleanup
    {
        /// <summary>
        /// The marker is written at the start of a run inside the tree being cleaned, so
        /// ProcessDirectory deletes it by age only if a run lasts at least ageofFileToDeleteInDays.
        /// </summary>
        private const string C_SEMAPHORENAME = "Filesystemcleanup.log";
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private string rootPath;
        private string TimeOfDayToCleanup;
        private int ageofFileToDeleteInDays;        
        private bool fileSystemCleanupEnabled;
        /// <summary>
        /// The timer is static, so all instances share one reference and each instance that starts
        /// polling replaces it. Holding the reference keeps the timer from being garbage collected.
        /// </summary>
        private static System.Threading.Timer PollingTimer;

        public FileSystemCleanup()
        {
            Init();
        }

        protected void Init()
        {
            try
            {
                // bool.Parse accepts only "true" or "false" in any case, ignoring surrounding
                // whitespace. Anything else, including null, throws, and the catch then enables
                // cleanup.
                fileSystemCleanupEnabled = bool.Parse(Milerel.DataServices.Common.Helpers.Utils.GetMilerelConfigValue("DataServices", "FileSystemCleanupEnabled", "Value"));
            }
            catch (Exception ex)
            {
                fileSystemCleanupEnabled = true; //defaulting to true

                _logger.Warn(this.ErrorMessageHeader());
                _logger.WarnException(string.Format("Class Name: FileSystemCleanup - An exception occurred while attempting to read the configuration value FileSystemCleanupEnabled. The reported exception message was {0}", ex.Message), ex);
                _logger.Warn("Class Name: FileSystemCleanup -File System Cleanup enabled being defaulted to true.");
            }
            
            try
            {
                rootPath = Milerel.DataServices.Common.Helpers.Utils.GetMilerelConfigValue("DataServices", "FileUploadSharedPath", "Value");
                // An empty or whitespace path disables cleanup even if it was enabled above,
                // because every file operation is relative to rootPath.
                if (string.IsNullOrWhiteSpace(rootPath))
                {
                    _logger.Error(this.ErrorMessageHeader());
                    _logger.Error("Class Name: FileSystemCleanup -FileUploadSharedPath has not been specified in config.xml. File System Cleanup thread will not start.");
                    fileSystemCleanupEnabled = false;
                }
            }
            catch(Exception ex)
            {
                _logger.Error(this.ErrorMessageHeader());
                _logger.ErrorException(string.Format("Class Name: FileSystemCleanup -An exception occurred while attempting to read the configuration value FileUploadSharedPath. The reported exception message was {0}", ex.Message), ex);
                _logger.Error("Class Name: FileSystemCleanup -FileUploadSharedPath is invalid and cannot be used to start the File System Cleanup Thread. File System Cleanup thread will not start.");
                fileSystemCleanupEnabled = false;
            }

            try
            {
                // The value is not checked here. A format IsTimeToRun cannot parse means the hour
                // and minute never match and no cleanup runs.
                TimeOfDayToCleanup = Milerel.DataServices.Common.Helpers.Utils.GetMilerelConfigValue("DataServices", "TimeOfDayToCleanUpAttachments", "Value");
            }
            catch (Exception ex)
            {
                TimeOfDayToCleanup = "1:00";

                _logger.Warn(this.ErrorMessageHeader());
                _logger.WarnException(string.Format("Class Name: FileSystemCleanup -An exception occurred while attempting to read the configuration value TimeOfDayToCleanUpAttachments. The reported exception message was {0}", ex.Message), ex);
                _logger.Warn("Class Name: FileSystemCleanup -Time of Day to Cleanup is being defaulted to 1:00 AM");                
            }

            try
            {
                // TryParse sets 0 when the text is not an integer, so "abc", "0" and "-3" all end
                // up as 1 day through the check below.
                Int32.TryParse(Milerel.DataServices.Common.Helpers.Utils.GetMilerelConfigValue("DataServices", "AgeofFileToDeleteInDays", "Value"), out ageofFileToDeleteInDays);

                if (ageofFileToDeleteInDays <= 0) //defaulting to 1 day
                {
                    ageofFileToDeleteInDays = 1;
                }
            }
            catch(Exception ex)
            {
                _logger.Warn(this.ErrorMessageHeader());
                _logger.WarnException(string.Format("Class Name: FileSystemCleanup -An exception occurred while attempting to read the configuration value AgeofFileToDeleteInDays. The reported exception message was {0}", ex.Message), ex);
                _logger.Warn("Class Name: FileSystemCleanup -Age of files to delete is being defaulted to 1 day.");
                ageofFileToDeleteInDays = 1;
            }

            if (fileSystemCleanupEnabled)
            {
                _logger.Info("Configured successfully – Starting polling from a new thread");
                // A due time of 0 makes the first check immediate. The 45000 ms period is under a
                // minute, so every matching minute gets at least one tick and can get two (e.g. at
                // 01:00:05 and 01:00:50), each starting a Cleanup thread.
                PollingTimer = new System.Threading.Timer(new TimerCallback(IsTimeToRun), null, 0, 45000);
            }
        }

        protected void Cleanup(object RunParams)
        {
            // A run that finds the marker does nothing. CheckSemaphore also answers true when the
            // check itself fails, so an unreadable root skips the run.
            if (!CheckSemaphore())
            {
                if (CreateSemaphore())
                {
                    try
                    {
                        ProcessDirectory(rootPath);
                        // The marker is removed on both success and failure, so a failed run does
                        // not block later ones. If removal itself fails, the marker stays and
                        // every later run is skipped until it is gone.
                        DeleteSemaphore();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(this.ErrorMessageHeader());
                        _logger.ErrorException(string.Format("Class Name: FileSystemCleanup -An exception occurred while cleaning up {0}. The reported exception message was {1}. Process running as identity {2}\\{3}", rootPath, ex.Message, Environment.UserDomainName, Environment.UserName), ex);
                        DeleteSemaphore();
                    }
                }                    
            }
        }

        protected void DeleteSemaphore()
        {
            try
            {
                // File.Delete does not throw when the file is already gone, so only access or IO
                // errors reach the catch.
                System.IO.File.Delete(System.IO.Path.Combine(rootPath, C_SEMAPHORENAME));
            }
            catch(Exception ex)
            {
                _logger.Warn(this.ErrorMessageHeader());
                _logger.WarnException(string.Format("Class Name: FileSystemCleanup -An exception occurred while attempting to delete a semaphore. The reported exception message was {0}. Process running as identity {1}\\{2}", ex.Message, Environment.UserDomainName, Environment.UserName), ex);
            }
            
        }

        protected bool CheckSemaphore()
        {
            try
            {
                return System.IO.File.Exists(System.IO.Path.Combine(rootPath, C_SEMAPHORENAME));
            }
            catch (Exception ex)
            {
                _logger.Warn(this.ErrorMessageHeader());
                _logger.WarnException(string.Format("Class Name: FileSystemCleanup -An exception occurred while attempting to validate a semaphore. The reported exception message was {0}. Process running as identity {1}\\{2}", ex.Message, Environment.UserDomainName, Environment.UserName), ex);
                return true;
            }
        }

        protected bool CreateSemaphore()
        {
            StringBuilder semaphoreContents = new StringBuilder();
            semaphoreContents.AppendLine(string.Format("File cleanup process being executed from {0}", Environment.MachineName));
            // The marker records the machine and the local start time, showing which host holds
            // the lock.
            semaphoreContents.AppendLine(string.Format("File cleanup process began at {0}", DateTime.Now));

            try
            {
                // WriteAllText creates or overwrites the file. A false return makes Cleanup skip
                // the run.
                System.IO.File.WriteAllText(System.IO.Path.Combine(rootPath, C_SEMAPHORENAME), semaphoreContents.ToString());
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(this.ErrorMessageHeader());
                _logger.Error(string.Format("Class Name: FileSystemCleanup -An exception occurred while attempting to create a semaphore. The reported exception message was {0}. Process running as identity {1}\\{2}", ex.Message, Environment.UserDomainName, Environment.UserName), ex);
                return false;
            }            
        }

        protected void ProcessDirectory(string DirectoryName)
        {
            // Subfolders are processed before this folder's files, depth first. AsParallel does
            // not spread the loop body: foreach takes the items one at a time on this thread.
            foreach (string d in Directory.GetDirectories(DirectoryName).AsParallel())
            {
                ProcessDirectory(d);
            }

            foreach (string f in Directory.GetFiles(DirectoryName).AsParallel())
            {
                try
                {
                    FileInfo fi = new FileInfo(f);
                    // A file is deleted once its last write time plus the configured days is not
                    // later than now. With 1 day, a file written at 10:00 yesterday goes at 10:00
                    // today or after.
                    if (fi.LastWriteTime.AddDays(ageofFileToDeleteInDays) <= DateTime.Now)
                    {
                        // Only access and IO errors are caught per file. Any other exception ends
                        // the walk and reaches Cleanup's catch.
                        System.IO.File.Delete(f);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.Warn(this.ErrorMessageHeader());
                    _logger.WarnException(string.Format("Class Name: FileSystemCleanup - Unauthorized access exception while attempting to delete file {0}. Process running as identity {1}\\{2}", f, Environment.UserDomainName, Environment.UserName), ex);
                }
                catch (IOException ex)
                {
                    _logger.Warn(this.ErrorMessageHeader());
                    _logger.WarnException(string.Format("Class Name: FileSystemCleanup - File IO exception while attempting to delete file {0}. Process running as identity {1}\\{2}", f, Environment.UserDomainName, Environment.UserName), ex);
                }
            }

            
            // A case-insensitive string match keeps the root folder itself from being deleted, so
            // only subfolders are removed.
            if(string.Compare(DirectoryName, rootPath, true) != 0)
            {
                try
                {
                    // A non-recursive delete throws IOException on a folder that still holds files
                    // or subfolders. That exception is caught below, so folders with recent files
                    // survive.
                    System.IO.Directory.Delete(DirectoryName);
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.Warn(this.ErrorMessageHeader());
                    _logger.WarnException(string.Format("Class Name: FileSystemCleanup - Unauthorized access exception while attempting to delete Directory {0}. Process running as identity {1}\\{2}", DirectoryName, Environment.UserDomainName, Environment.UserName), ex);
                }
                catch (IOException ex)
                {
                    _logger.Warn(this.ErrorMessageHeader());
                    _logger.WarnException(string.Format("Class Name: FileSystemCleanup - File IO exception while attempting to delete Directory {0}. Process running as identity {1}\\{2}", DirectoryName, Environment.UserDomainName, Environment.UserName), ex);
                }
            }
        }

        /// <summary>
        /// Banner logged before each warning or error to mark the entry as coming from this class.
        /// </summary>
        private string ErrorMessageHeader()
        {
            var logValue = new StringBuilder();
            logValue.AppendLine("FileSystemCleanup Error");
            logValue.AppendLine("=========================");
            logValue.AppendLine("");
            return logValue.ToString();
        }

        //Polling to check whether time is right when to cleanup
        //Using System.Threading.Timer for Cleanup process mechanism.
        protected void IsTimeToRun(Object runParams)
        {
            // E.g. "1:00" splits to "1" and "00", giving hour 1 and minute 0, which match local
            // time at 01:00. "1:00:00" has three parts and never matches.
            String[] timeParams = TimeOfDayToCleanup.Split(':'); //getting Individual params of TimeOfDayToCleanUp

            int hour, minute;
            // When the hour and minute equal the current local time, a new thread runs Cleanup, so
            // the timer callback returns without waiting for the walk.
            if (timeParams.Length == 2 && Int32.TryParse(timeParams[0], out hour) && Int32.TryParse(timeParams[1], out minute)
                && DateTime.Now.TimeOfDay.Hours == hour && DateTime.Now.TimeOfDay.Minutes == minute)
            {
                //If time is right Start the Thread with new params..
                new Thread(Cleanup).Start();
            }
        }
    }
}
