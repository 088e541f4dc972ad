/*
 * Downloads newer copies of the core DLLs and the license file from the bundle repository service
 * and records what was installed. UpdateCoreFiles first swaps in a repository DLL that an earlier
 * run left under a .newversion name. If the check interval has passed, it then fetches the
 * server's file list, drops files the saved record already covers, and downloads each remaining
 * file. The download goes to the base directory or its bin folder, wherever the file already
 * exists. The record persisted through UpdateRecord drives both the interval check and the
 * filtering. It is updated for each successful download and stamped with the check time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using RenviNor.obviVik.BundleRepository;
using RenviNor.obviVik.BundleRepository.OpenAPI;
using System.IO;

namespace RenviNor.obviVik.Bootstrapper
{
    public class CoreFileUpdater
    {
        /// <summary>
        /// Every file lookup tries this directory first and falls back to its bin subfolder only
        /// when the file isn't found here.
        /// </summary>
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string baseDirectoryWithBin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");

        private const string OSGiFileName = "RenviNor.OSGi.dll";
        private const string WebExtensionFileName = "RenviNor.OSGi.WebExtension.dll";
        private const string MvcWebExtensionFileName = "RenviNor.OSGi.MvcWebExtension.dll";
        private const string PageFlowServiceFileName = "RenviNor.PageFlowService.dll";
        private const string BundleRepositoryOpenAPI = "RenviNor.obviVik.BundleRepository.dll";
        private const string obviVikBootstrap = "RenviNor.obviVik.Bootstrapper.dll";

        /// <summary>
        /// The license is handled like the DLLs: it is refreshed only if a license.lic already
        /// exists in one of the two folders.
        /// </summary>
        private const string LicenseFileName = "license.lic";
        /// <summary>
        /// These two files are downloaded beside the live file under this name instead of over it.
        /// The repository one is swapped in by LazyUpdateBundleRepositoryOpUpdateFile at the start
        /// of the next UpdateCoreFiles call.
        /// </summary>
        private const string NewVersionOfobviVikBootstrap = "RenviNor.obviVik.Bootstrapper.dll.newversion";
        private const string NewVersionOfBundleRepositoryOpenAPI = "RenviNor.obviVik.BundleRepository.dll.newversion";

        /// <summary>
        /// The pending repository swap runs first, regardless of the check interval. Any exception
        /// that escapes either step is written to booterror.txt instead of reaching the caller;
        /// examples are a malformed version string or a failure getting the service instance.
        /// </summary>
        public void UpdateCoreFiles(CoreFileUpdateCheckType updateCheckType)
        {
            try
            {
                LazyUpdateBundleRepositoryOpUpdateFile();
                UpdateCoreFileImmediately(updateCheckType);
            }
            catch (Exception ex)
            {
                LogError("Exception occurs while updating, the message is: " + ex.Message);
            }
        }

        private void UpdateCoreFileImmediately(CoreFileUpdateCheckType updateCheckType)
        {
            // A missing or unreadable record file yields a fresh record whose LastCheckDateTime is
            // DateTime.MinValue, so any interval check passes.
            var updateRecord = UpdateRecord.GetUpdateRecord();

            if (!NeedToUpdate(updateRecord, updateCheckType))
            {
                return;
            }

            List<BundleCoreFileContract> toBeUpdatedCoreFiles = GetToBeUpdatedCoreFiles();
            // An empty list comes back both when the server has no matching files and when the
            // service call fails. Returning here skips saving the record, so LastCheckDateTime
            // stays unchanged and the next call checks again.
            if (toBeUpdatedCoreFiles.Count == 0)
            {
                return;
            }

            // After filtering, the list may be empty; the loop then does nothing, but the record
            // is still saved with a new check time.
            FilterFilesNotNeedUpdated(toBeUpdatedCoreFiles, updateRecord);

            // A list copy of the saved array, so new entries can be appended; it is written back
            // as an array after the loop.
            var updateRecordItems = new List<UpdateRecordItem>(updateRecord.UpdateRecords);

            toBeUpdatedCoreFiles.ForEach(coreFile =>
            {
                bool downLoaded = false;

                // Each file type maps to a fixed local file name; an unrecognized type leaves
                // downLoaded false and the record untouched.
                switch (coreFile.FileType)
                {
                    case BundleCoreFileType.OSGi:
                        downLoaded = UpdateOSGi(coreFile);
                        break;
                    case BundleCoreFileType.WebExtension:
                        downLoaded = UpdateWebExtension(coreFile);
                        break;
                    case BundleCoreFileType.MvcWebExtension:
                        downLoaded = UpdateMvcWebExtension(coreFile);
                        break;
                    case BundleCoreFileType.License:
                        downLoaded = UpdateLicense(coreFile);
                        break;
                    case BundleCoreFileType.PageFlowService:
                        downLoaded = UpdatePageFlowService(coreFile);
                        break;
                    case BundleCoreFileType.BundleRepositoryOpenAPI:
                        downLoaded = UpdateBundleRepositoryOpenAPI(coreFile);
                        break;
                    case BundleCoreFileType.obviVikBootstrap:
                        downLoaded = UpdateobviVikBootstrap(coreFile);
                        break;
                    default:
                        break;
                }

                // Only successful downloads change the record. A failed file keeps its old entry,
                // or none, so it is not filtered out next time and is retried.
                if (downLoaded)
                {
                    // Entries are matched by FileId. A matching entry is refreshed in place,
                    // otherwise a new one is appended, so a download never adds a second entry for
                    // an id already present.
                    UpdateRecordItem record = updateRecordItems.Find(r => r.CoreFileId == coreFile.FileId);

                    if (record != null)
                    {
                        record.CoreFileType = coreFile.FileType;
                        record.UpdateDate = coreFile.UpdateDate;
                        record.Version = coreFile.Version;
                    }
                    else
                    {
                        record = new UpdateRecordItem()
                            {
                                CoreFileId = coreFile.FileId,
                                CoreFileType = coreFile.FileType,
                                Version = coreFile.Version,
                                UpdateDate = coreFile.UpdateDate
                            };

                        updateRecordItems.Add(record);
                    }
                }
                
            });

            updateRecord.UpdateRecords = updateRecordItems.ToArray();
            // Stamped with local time, which NeedToUpdate compares against DateTime.Now.
            updateRecord.LastCheckDateTime = DateTime.Now;
            UpdateRecord.SaveUpdateRecord(updateRecord);
        }
        /// <summary>
        /// Compares calendar fields, not elapsed time. Daily returns false only when the last check
        /// was on today's date, and EveryHour only when it was in the current clock hour of today.
        /// A check at 10:59 followed by one at 11:00 counts as a new hour, and 23:59 followed by
        /// 00:01 as a new day. Now, and any other value, return true.
        /// </summary>
        private bool NeedToUpdate(UpdateRecord updateRecord, CoreFileUpdateCheckType updateCheckType)
        {
            if (updateCheckType == CoreFileUpdateCheckType.Now)
            {
                return true;
            }
            else if (updateCheckType == CoreFileUpdateCheckType.Daily)
            {
                if (updateRecord.LastCheckDateTime.Year == DateTime.Now.Year)
                {
                    if (updateRecord.LastCheckDateTime.Month == DateTime.Now.Month)
                    {
                        if (updateRecord.LastCheckDateTime.Day == DateTime.Now.Day)
                        {
                            return false;
                        }
                    }
                }
            }
            else if (updateCheckType == CoreFileUpdateCheckType.EveryHour)
            {
                if (updateRecord.LastCheckDateTime.Year == DateTime.Now.Year)
                {
                    if (updateRecord.LastCheckDateTime.Month == DateTime.Now.Month)
                    {
                        if (updateRecord.LastCheckDateTime.Day == DateTime.Now.Day)
                        {
                            if(updateRecord.LastCheckDateTime.Hour == DateTime.Now.Hour)
                            {
                                return false;
                            }                            
                        }
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// These wrappers only pick the local file name. All but the repository and bootstrapper
        /// wrappers use the same name as the download target, so the live file is overwritten
        /// directly.
        /// </summary>
        private bool UpdateLicense(BundleCoreFileContract coreFile)
        {
            return UpdateFile(coreFile, LicenseFileName);
        }
        private bool UpdatePageFlowService(BundleCoreFileContract coreFile)
        {
            return UpdateFile(coreFile, PageFlowServiceFileName);
        }
        private bool UpdateBundleRepositoryOpenAPI(BundleCoreFileContract coreFile)
        {
            return UpdateFileIfExists(coreFile, BundleRepositoryOpenAPI, NewVersionOfBundleRepositoryOpenAPI);
        }
        private bool UpdateobviVikBootstrap(BundleCoreFileContract coreFile)
        {
            return UpdateFileIfExists(coreFile, obviVikBootstrap, NewVersionOfobviVikBootstrap);
        }
        private bool UpdateMvcWebExtension(BundleCoreFileContract coreFile)
        {
            return UpdateFile(coreFile, MvcWebExtensionFileName);
        }
        private bool UpdateWebExtension(BundleCoreFileContract coreFile)
        {
            return UpdateFile(coreFile, WebExtensionFileName);
        }
        private bool UpdateOSGi(BundleCoreFileContract coreFile)
        {
            return UpdateFile(coreFile, OSGiFileName);
        }

        private void LogError(string message)
        {
            // Appends to booterror.txt in the base directory; no line break is added between
            // messages.
            System.IO.File.AppendAllText(Path.Combine(baseDirectory, "booterror.txt"), message);
        }

        private bool UpdateFile(BundleCoreFileContract coreFile, string fileName)
        {
            // The same name serves as target and download path, so the download replaces the
            // existing file.
            return UpdateFileIfExists(coreFile, fileName, fileName);
        }

        /// <summary>
        /// Completes a repository DLL update that was downloaded on an earlier run.
        /// </summary>
        private void LazyUpdateBundleRepositoryOpUpdateFile()
        {
            try
            {
                var bundleRepositoryFile = Path.Combine(baseDirectory, BundleRepositoryOpenAPI);
                var newFile = Path.Combine(baseDirectory, NewVersionOfBundleRepositoryOpenAPI);

                // The live DLL and its .newversion must both exist in the same folder; the bin
                // folder is tried only when the base directory doesn't have both.
                if (File.Exists(bundleRepositoryFile) && File.Exists(newFile))
                {
                    // File.Replace puts the new file's contents in place of the live one, removes
                    // the .newversion file, and keeps the previous DLL as .backup.
                    File.Replace(newFile, bundleRepositoryFile, bundleRepositoryFile + ".backup");
                }
                else
                {
                    bundleRepositoryFile = Path.Combine(baseDirectoryWithBin, BundleRepositoryOpenAPI);
                    newFile = Path.Combine(baseDirectoryWithBin, NewVersionOfBundleRepositoryOpenAPI);
                    if (File.Exists(bundleRepositoryFile) && File.Exists(newFile))
                    {
                        File.Replace(newFile, bundleRepositoryFile, bundleRepositoryFile + ".backup");
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures are logged and swallowed, so UpdateCoreFiles still goes on to the
                // regular update.
                LogError("Exception occurs while LazyUpdateBundleRepositoryOpUpdateFile() executing, the message is: " + ex.Message);
            }
        }

        private bool UpdateFileIfExists(BundleCoreFileContract coreFile, string fileName, string newFileName)
        {
            try
            {
                bool downLoaded = false;

                // first, check if the dlls exists in the current folder
                WebClient webClient = new WebClient();

                var filePath = Path.Combine(baseDirectory, fileName);
                var newFilePath = Path.Combine(baseDirectory, newFileName);

                // A file missing from both folders is never downloaded, so core files are only
                // updated, not installed; the result is then false.
                if (File.Exists(filePath))
                {
                    try
                    {
                        // Writes straight to newFilePath; when it equals filePath, the live file
                        // is overwritten.
                        webClient.DownloadFile(coreFile.FileUrl, newFilePath);
                        downLoaded = true;
                    }
                    catch
                    {
                        // A failed download in the base directory is turned into false here
                        // without logging.
                        downLoaded = false;
                    }
                }
                else
                {
                    filePath = Path.Combine(baseDirectoryWithBin, fileName);
                    newFilePath = Path.Combine(baseDirectoryWithBin, newFileName);
                    if (File.Exists(filePath))
                    {
                        // Unlike the base-directory branch, a failure here reaches the outer catch
                        // and is logged; both paths end with a false result.
                        webClient.DownloadFile(coreFile.FileUrl, newFilePath);
                        downLoaded = true;
                    }
                }

                return downLoaded;
            }
            catch(Exception ex)
            {
                LogError(string.Format("Exception occurs while UpdateFileIfExists() executing, core file is : {0} the message is: {1}", coreFile.FileName, ex.Message));
            }

            return false;
        }

        /// <summary>
        /// Removes, in place, each server file whose UpdateDate and Version are both no newer than
        /// its saved entry; a file that is newer in either one stays.
        /// </summary>
        private void FilterFilesNotNeedUpdated(List<BundleCoreFileContract> toBeUpdatedCoreFiles, UpdateRecord updateRecord)
        {
            if (updateRecord != null && updateRecord.UpdateRecords.Length > 0)
            {
                var records = updateRecord.UpdateRecords;
                foreach(var record in records)
                {
                    var file = toBeUpdatedCoreFiles.Find(f => f.FileId == record.CoreFileId);
                    if (file != null && file.UpdateDate <= record.UpdateDate && new Version(file.Version) <= new Version(record.Version))
                    {
                        toBeUpdatedCoreFiles.Remove(file);
                    }
                }
            }
        }

        private List<BundleCoreFileContract> GetToBeUpdatedCoreFiles()
        {
            // Taken outside the try, so a failure getting the instance propagates to the catch in
            // UpdateCoreFiles instead of being logged here.
            var browserService = BundleRepositoryServiceUtility.BundleRepositoryServiceInstance;

            List<BundleCoreFileContract> toBeUpdatedCoreFiles = new List<BundleCoreFileContract>();
            try
            {
                List<BundleCoreFileContract> allCoreFiles = new List<BundleCoreFileContract>(browserService.GetAllCoreFiles());
                allCoreFiles.ForEach(file =>
                {
                    // Keeps only the seven types that have an update method; other types from the
                    // server are ignored.
                    switch (file.FileType)
                    {
                        case BundleCoreFileType.OSGi:
                        case BundleCoreFileType.WebExtension:
                        case BundleCoreFileType.MvcWebExtension:
                        case BundleCoreFileType.obviVikBootstrap:
                        case BundleCoreFileType.License:
                        case BundleCoreFileType.PageFlowService:
                        case BundleCoreFileType.BundleRepositoryOpenAPI:
                            toBeUpdatedCoreFiles.Add(file);
                            break;
                        default:
                            break;

                    }
                });

                return toBeUpdatedCoreFiles;
            }
            catch(Exception ex)
            {
                // On failure, logs the error and returns whatever was collected, usually an empty
                // list, which makes UpdateCoreFileImmediately stop early.
                LogError("Exception occurs while GetToBeUpdatedCoreFiles() executing, the message is: " + ex.Message);
            }

            return toBeUpdatedCoreFiles;
        }

    }

}
