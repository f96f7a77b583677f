/*
 * Exposes file manager operations as JSON methods: browsing, chunked upload and download,
 * renaming, copying, trashing, archiving and backup exclusions, all confined to a base folder plus
 * named virtual directories. Every path goes through GetFile or GetDirectory. Those send a first
 * part starting with "__VDS__" to the virtual directory service and resolve anything else against
 * the configured base path, after MayAccessFileOrPath or MayAccessVDSFileOrPath approves it.
 * Chunked transfers keep their open streams in one shared dictionary. Uploads are keyed by file
 * name and downloads by a NUL-prefixed name, and a timer closes entries that have been idle longer
 * than the timeout. Dispose stops that timer and closes whatever streams remain.
 */
using Microsoft.AspNetCore.Http;
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FileManagerPlugin
{
    public partial class WebMethods : WebMethodsBase, IVirtualFileService, IWSTransferHandler, IDisposable
    {
        #region Enums

        /// <summary>
        /// Names each action a session can be granted. Methods declare them through the
        /// RequiresPermissions and OptionalPermissions attributes. MayAccessFileOrPath and
        /// RenameFile also check ModifyAMPConfigFiles and ChangeFileExtension against the current
        /// session at run time.
        /// </summary>
        public enum FileManagerPermissions
        {
            CreateArchive,
            ExtractArchive,
            BrowseFiles,
            DownloadFiles,
            UploadFiles,
            RenameFiles,
            ChangeFileExtension,
            CopyFiles,
            TrashFiles,
            TrashDirectories,
            EmptyTrash,
            CreateDirectory,
            RenameDirectories,
            ChangeBackupExclusions,
            DownloadFromURL,
            ModifyAMPConfigFiles,
            ConnectViaSFTP
        }

        #endregion

        #region Response Classes

        /// <summary>
        /// One row of a directory listing. GetDirectoryListing fills it for files, directories and
        /// virtual roots. For files, IsDownloadable and IsEditable follow the download and upload
        /// extension rules.
        /// </summary>
        [Serializable]
        public class DirectoryListing
        {
            public bool IsDirectory { get; set; }
            public bool IsVirtualDirectory { get; set; }
            public string Filename { get; set; }
            public long SizeBytes { get; set; }
            public DateTime Created { get; set; }
            public DateTime Modified { get; set; }
            public bool IsDownloadable { get; set; }
            public bool IsEditable { get; set; }
            public bool IsArchive { get; set; }

            public bool IsExcludedFromBackups { get; set; }

            /// <summary>
            /// Prefixes "D" or "F" to the name, so a directory "logs" prints as "Dlogs" and a file
            /// "a.txt" as "Fa.txt".
            /// </summary>
            public override string ToString() => (IsDirectory ? "D" : "F") + Filename;
        }

        /// <summary>
        /// Result of GetFileChunk. BytesLength is the count of raw bytes read, not the length of
        /// the Base64 text.
        /// </summary>
        public class FileChunkData
        {
            public string Base64Data { get; set; }
            public int BytesLength { get; set; }
        }

        #endregion

        /// <summary>
        /// Folder name directly under the base path. Trashed files and directories keep their
        /// relative path beneath it.
        /// </summary>
        private const string TrashDir = ".trash";
        /// <summary>
        /// Largest Length GetFileChunk accepts, 32 MiB (32 × 1024 × 1024 bytes). Larger requests
        /// throw before the file is touched.
        /// </summary>
        private const int maxChunkSize = 33554432;
        /// <summary>
        /// Open transfer streams shared by all calls. Upload write streams are keyed by the
        /// requested file name, and download read streams by that name with a leading NUL
        /// character. Every lookup, add and remove that must be consistent is done inside lock
        /// (_openFileStreams).
        /// </summary>
        private readonly ConcurrentDictionary<string, FileStreamOccupancy> _openFileStreams = new();
        /// <summary>
        /// Serves both as the idle time after which a stream is closed and as the period of the
        /// cleanup timer.
        /// </summary>
        private readonly TimeSpan _fileStreamTimeout = TimeSpan.FromSeconds(30);
        private readonly FileManagerSettingStore _settings;
        private readonly IRunningTasksManager _tasks;
        private readonly SupportedOS _platform;

        private readonly ILogger _log;

        private readonly IVirtualDirectoryService _vds;

        //Used to determine if a file is an archive.
        private readonly string[] archiveFormats = { ".zip", ".mb2", ".rar", ".gz", ".bz2" };

        /// <summary>
        /// Drives CleanupOpenFileStreams. Kept in a field so Dispose can stop it.
        /// </summary>
        private readonly Timer _cleanupTimer;

        /// <summary>
        /// Guards Dispose(bool) so a second call does nothing.
        /// </summary>
        private bool disposedValue;

        public WebMethods(FileManagerSettingStore settingStore, IRunningTasksManager tasks,
            SupportedOS platform, ILogger log, IVirtualDirectoryService vds)
        {
            _settings = settingStore;
            _tasks = tasks;
            _platform = platform;
            _vds = vds;
            _log = log;

            // A zero due time runs the first cleanup at once; after that it runs every 30 seconds.
            _cleanupTimer = new Timer(CleanupOpenFileStreams, null, TimeSpan.Zero, _fileStreamTimeout);
        }

        /// <summary>
        /// Closes and removes every stream not touched within the timeout. Because the check runs
        /// only every 30 seconds, a stream last used at t=1 s survives the t=30 s pass (29 s idle)
        /// and is closed at t=60 s (59 s idle).
        /// </summary>
        private void CleanupOpenFileStreams(object state)
        {
            lock (_openFileStreams)
            {
                // The expired entries are copied into a list first, so the dictionary is not
                // modified while it is being enumerated.
                var expiredKeys = _openFileStreams
                    .Where(entry => DateTime.UtcNow - entry.Value.LastUpdate > _fileStreamTimeout)
                    .ToList();

                foreach (var expiredKey in expiredKeys)
                {
                    // The stream is disposed before its entry is removed. A ReadFileChunk caller
                    // already holding that stream then sees CanRead false and looks it up again.
                    expiredKey.Value.FileStream.Dispose();
                    _openFileStreams.TryRemove(expiredKey.Key, out _);
                }
            }
        }

        /// <summary>
        /// Windows paths compare case-insensitively and others exactly, which matches how those
        /// file systems usually treat names.
        /// </summary>
        private StringComparison PlatformPathComparer =>
            _platform == SupportedOS.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// True when fullPath is the directory itself or lies under it. The separator appended to
        /// the prefix stops sibling names from matching: with directory "/srv/base", "/srv/base/x"
        /// matches but "/srv/base2/x" does not, because the prefix tested is "/srv/base/".
        /// </summary>
        private bool IsWithinDirectory(string fullPath, string directory)
        {
            string root = Path.TrimEndingDirectorySeparator(directory);
            // Trailing separators are trimmed on both sides, so "/srv/base/" and "/srv/base" count
            // as the same folder.
            if (string.Equals(Path.TrimEndingDirectorySeparator(fullPath), root, PlatformPathComparer))
                return true;

            // A root such as "/" or "C:\" keeps its separator even after trimming, so no second
            // separator is added to it.
            string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, PlatformPathComparer);
        }

        #region Utilities

        /// <summary>
        /// Decides whether a local path may be touched. It applies three rules in order: no ".." or
        /// ":" segment, config files only with ModifyAMPConfigFiles, and the resolved path must
        /// fall inside the base folder or any virtual directory root.
        /// </summary>
        private bool MayAccessFileOrPath(string FileOrPath)
        {
            var parts = FileOrPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            // Segments are compared whole, so "a/../b" is rejected while a name like "a..b"
            // passes. A segment that is exactly ":" is also refused.
            if (parts.Contains("..") || parts.Contains(":"))
                return false;

            var di = new DirectoryInfo(_settings.FileManager.BasePath);
            // Callers pass either a path relative to the base folder or a full path already under
            // it, such as the ones built by TrashFile and RenameFile. Only relative ones are
            // combined with the base.
            string fullPath = FileOrPath.StartsWith(di.FullName) ? FileOrPath : Path.Combine(di.FullName, FileOrPath);

            var Info = new FileInfo(fullPath);

            // Any ".kvp" file or a file named "ampconfig.conf", in any folder and in any letter
            // case, needs the extra permission. A missing permission state counts as denied.
            if (Info.Extension.Equals(".kvp", StringComparison.CurrentCultureIgnoreCase) ||
                Info.Name.Equals("ampconfig.conf", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!(AmpSession.Current.PermissionState(FileManagerPermissions.ModifyAMPConfigFiles) ?? false))
                    return false;
            }

            if (IsWithinDirectory(Info.FullName, di.FullName))
            {
                return true;
            }

            // A full path outside the base folder is still allowed when it lies inside one of the
            // virtual directory roots.
            return _vds.Directories.Any(k => IsWithinDirectory(Info.FullName, k.Value.FullName));
        }

        /// <summary>
        /// Approves a "__VDS__&lt;name&gt;/&lt;rest&gt;" path. The name must match a registered
        /// virtual directory, and &lt;rest&gt; must resolve inside that directory's root.
        /// </summary>
        private bool MayAccessVDSFileOrPath(string FileOrPath)
        {
            // Strips the seven-character "__VDS__" marker, so "__VDS__Logs/a.txt" becomes
            // "Logs/a.txt" with parts ["Logs", "a.txt"].
            if (FileOrPath.StartsWith("__VDS__"))
                FileOrPath = FileOrPath[7..];

            var parts = FileOrPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains("..") || parts.Contains(":"))
                return false;

            // The first part is taken as the virtual directory name; an unknown name is refused.
            var vdsRoot = _vds.GetDirectory(parts[0]);

            if (vdsRoot == null)
            {
                return false;
            }

            // The remaining parts are rejoined with the platform separator and resolved under the
            // root, so "Logs/sub/a.txt" checks "<root>/sub/a.txt".
            FileOrPath = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1));

            var Info = new FileInfo(Path.Combine(vdsRoot.FullName, FileOrPath));
            return IsWithinDirectory(Info.FullName, vdsRoot.FullName);
        }

        #endregion

        /// <summary>
        /// Resolves a base-relative or full path to a FileInfo after the access check. It throws
        /// UnauthorizedAccessException on a refused path and, when asked, FileNotFoundException on
        /// a missing file.
        /// </summary>
        private FileInfo GetLocalFile(string Filename, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Filename))
                throw new UnauthorizedAccessException();

            // Path.Combine returns its second argument unchanged when that argument is rooted, so
            // full paths that passed the check are used as they are.
            var file = new FileInfo(Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName, Filename));

            return !throwIfNotExists || file.Exists ? file :
                throw new FileNotFoundException("The specified file does not exist.", Filename);
        }

        /// <summary>
        /// Directory counterpart of GetLocalFile, with the same access check and the same optional
        /// existence check.
        /// </summary>
        private DirectoryInfo GetLocalDirectory(string Directory, bool throwIfNotExists = false)
        {
            if (!MayAccessFileOrPath(Directory))
                throw new UnauthorizedAccessException();

            var dir = new DirectoryInfo(Path.Combine(new DirectoryInfo(_settings.FileManager.BasePath).FullName,
                Directory));

            return !throwIfNotExists || dir.Exists ? dir :
                throw new FileNotFoundException("The specified directory does not exist.", Directory);
        }

        /// <summary>
        /// Has no body. Its only content is the ConnectViaSFTP permission attribute.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ConnectViaSFTP)]
        public static void Dummy()
        {
        }

        /// <summary>
        /// Hashes the whole file with MD5 and returns 32 lowercase hex characters, with
        /// BitConverter's dashes removed. A path refused by GetFile yields the "No such file"
        /// failure.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public ActionResult<string> CalculateFileMD5Sum(string FilePath)
        {
            using var Hasher = MD5.Create();
            var File = GetFile(FilePath);
            if (File == null) return ActionResult<string>.FailureReason("No such file");
            using var F = File.OpenRead();
            return BitConverter.ToString(Hasher.ComputeHash(F)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Adds or removes one name in the .backupExclude file that sits in the parent folder of
        /// the target, one name per line. A file or directory target contributes its own name. The
        /// file is created empty if absent, and is rewritten in full on every call even when
        /// nothing changed.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ChangeBackupExclusions)]
        public ActionResult ChangeExclusion(string ModifyPath, bool AsDirectory, bool Exclude)
        {
            DirectoryInfo parentDir;
            string name;

            if (AsDirectory)
            {
                var modifyDir = GetDirectory(ModifyPath);
                if (!modifyDir.Exists)
                {
                    return ActionResult.FailureReason("The specified path doesn't exist.");
                }

                name = modifyDir.Name;
                parentDir = modifyDir.Parent;
            }
            else
            {
                var modifyFile = GetFile(ModifyPath);
                if (!modifyFile.Exists)
                {
                    return ActionResult.FailureReason("The specified file doesn't exist.");
                }

                name = modifyFile.Name;
                parentDir = modifyFile.Directory;
            }

            // The target exists at this point, so its parent is normally present; a root-level
            // target with no parent is refused here.
            if (parentDir == null || !parentDir.Exists)
            {
                return ActionResult.FailureReason(
                    "The target exclusion directory doesn't exist. (This shouldn't be possible?)"); //This shouldn't ever happen but if it does, it means we've not handled the file/directory check correctly?
            }

            // The exclusion file lives beside the target, not inside it, so excluding "mods/x"
            // writes "x" into "mods/.backupExclude".
            string excludeFileLocation = Path.Combine(parentDir.FullName, ".backupExclude");

            // The exclusion file path is full, so the base-or-virtual-root containment rule is
            // applied to it as well.
            if (!MayAccessFileOrPath(excludeFileLocation)) return ActionResult.Failure;

            // Process the exclude file using IO.File so we're accessing it like a normal file
            try
            {
                if (!File.Exists(excludeFileLocation)) //It doesn't exist, create it.
                {
                    // An empty file is written first so the ReadAllLines call below always has a
                    // file to read.
                    File.WriteAllText(excludeFileLocation, "");
                }

                var list = File.ReadAllLines(excludeFileLocation).ToList();

                // Removing a name deletes only its first occurrence. Excluding a name appends it
                // only when it is not listed yet.
                if (list.Contains(name) && !Exclude) //Not supposed to exclude, file exists so we remove it
                {
                    list.Remove(name);
                } //Otherwise, supposed to exclude, check if it's already excluded
                else if (Exclude && !list.Contains(name)) //And add it if not.
                {
                    list.Add(name);
                }

                // Writing even an unchanged list normalises the file to one name per line.
                File.WriteAllLines(excludeFileLocation, list); //And write the file.
            }
            catch (Exception e) //Some unexpected error occurred
            {
                // Any IO or permission error is logged, and its message is returned to the caller
                // as the failure reason.
                _log.Warning($"Unable to update backup exclusions for {ModifyPath}");
                _log.WriteException(e);
                return ActionResult.FailureReason(e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Zips the contents of a directory into "&lt;directory&gt;.zip" beside it, on a background
        /// task. The tracked task is returned at once, and callers follow progress through it.
        /// Refused when archive operations are disabled, when the path fails the access check, or
        /// when the zip already exists.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CreateArchive)]
        public ActionResult CreateArchive(string PathToArchive)
        {
            if (!_settings.Security.AllowArchiveOperations)
                return ActionResult.AccessDenied;

            if (!MayAccessFileOrPath(PathToArchive))
                return ActionResult.AccessDenied;

            // "mods/pack" produces "mods/pack.zip", a sibling of the folder, so the archive is
            // never inside the tree being zipped.
            var zipFile = GetFile(PathToArchive + ".zip");

            if (zipFile.Exists)
                return ActionResult.FailureReason(
                    "An archive with the same name as this directory already exists. You need to move, rename or delete it before creating a new one.");

            // The task is created before the work starts so the caller receives something to poll
            // for progress.
            var task = _tasks.CreateTask("Creating Archive", zipFile.Name);
            task.ProgressPercent = 0;

            var fullDir = GetDirectory(PathToArchive);

            // Runs without awaiting, so exceptions are handled inside and reported through
            // task.End rather than thrown to the caller.
            Task.Run(() =>
            {
                try
                {
                    using (FileStream fs = new FileStream(zipFile.FullName, FileMode.Create))
                    using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        // Lists every file in all subfolders up front, which fixes the total used
                        // for progress. Empty folders add no entry to the archive.
                        string[] files = Directory.GetFiles(fullDir.FullName, "*", SearchOption.AllDirectories);
                        int totalFiles = files.Length;
                        int processedFiles = 0;
                        foreach (string file in files)
                        {
                            string relativePath = Path.GetRelativePath(fullDir.FullName, file);
                            // Entry names are relative to the zipped folder and use the platform
                            // separator produced by GetRelativePath.
                            var zipEntry = archive.CreateEntry(relativePath, CompressionLevel.Optimal);
                            using (Stream zipStream = zipEntry.Open())
                            {
                                bool success = false;
                                int attempt = 0;
                                const int maxRetries = 3;
                                TimeSpan retryDelay = TimeSpan.FromSeconds(7);

                                // An IOException, such as a file held open by another process, is
                                // retried up to three times with a seven-second pause. Any other
                                // exception skips the file at once.
                                while (!success && attempt < maxRetries)
                                {
                                    try
                                    {
                                        using (FileStream fileStream =
                                               new FileStream(file, FileMode.Open, FileAccess.Read))
                                        {
                                            fileStream.CopyTo(zipStream);
                                        }

                                        success = true;
                                    }
                                    catch (IOException ioEx)
                                    {
                                        attempt++;
                                        _log.Warning($"Error accessing {file}. Retry {attempt}/{maxRetries}...");
                                        _log.WriteException(ioEx);
                                        // The sleep blocks the background thread, so a file that
                                        // fails all three attempts adds 21 seconds to the run.
                                        Thread.Sleep(retryDelay);
                                    }
                                    catch (Exception fileEx)
                                    {
                                        _log.Warning($"Unable to add {file} to archive. Skipping and continuing...");
                                        _log.WriteException(fileEx);
                                        // Leaving the loop with success still false leads to the
                                        // skip warning below. The entry created for that file
                                        // remains in the archive.
                                        break;
                                    }
                                }

                                // Reached after three IOExceptions or after the break for another
                                // exception. The file is logged and the loop moves on to the next
                                // one.
                                if (!success)
                                {
                                    _log.Warning(
                                        $"Failed to process {file} after {maxRetries} attempts. Skipping this file.");
                                }
                            }

                            processedFiles++;
                            // Float division avoids integer truncation to 0: after 3 of 8 files,
                            // 3/8 × 100 = 37.5, which the cast makes 37. With no files the loop
                            // body never runs, so there is no division by zero.
                            task.ProgressPercent = (int)((float)processedFiles / totalFiles * 100);
                        }
                    }

                    // Reached once the using blocks have disposed the archive, which is when the
                    // zip's directory is written to disk.
                    task.End(TaskState.Completed, "");
                }
                catch (Exception e)
                {
                    _log.Error($"Error creating archive: {zipFile.Name}");
                    _log.WriteException(e);
                    task.End(TaskState.Failed, e.Message);
                }
            });

            // The task is returned while the background work may still be running.
            return task;
        }

        /// <summary>
        /// Extracts a .zip archive into DestinationPath, or into the archive's own folder when none
        /// is given. Unlike CreateArchive, it waits for extraction to finish before returning the
        /// already-ended task.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.ExtractArchive)]
        public ActionResult ExtractArchive(string ArchivePath, string DestinationPath = null)
        {
            if (!_settings.Security.AllowArchiveOperations)
                return ActionResult.FailureReason(
                    "Archive operations have been disabled on this server."
                );

            var archive = GetFile(ArchivePath);
            if (archive == null)
                return ActionResult.AccessDenied;

            if (!archive.Extension.Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
                return ActionResult.FailureReason(
                    "AMP can only extract .zip archives - please re-make your archive as a normal .zip archive rather than any other format.");

            // archive.DirectoryName is a full path. GetDirectory accepts it because
            // MayAccessFileOrPath does not combine paths that already begin with the base folder.
            string ResultingPath = DestinationPath ?? archive.DirectoryName;
            var targetPath = GetDirectory(ResultingPath);
            if (targetPath == null)
            {
                return ActionResult.FailureReason(
                    "You do not have permission to perform file operations in the specified target directory.");
            }

            _log.Activity($"Extracting {ArchivePath} to {DestinationPath ?? "current directory"}");

            var task =
                _tasks.CreateTask("Extracting archive to " + (DestinationPath ?? "current directory") + "...",
                    archive.Name);
            task.ProgressPercent = 0;

            try
            {
                // Wait blocks the calling request until extraction completes. Exceptions from the
                // asynchronous call arrive wrapped, so the typed UnauthorizedAccessException
                // handler below may not see them and the general handler reports them.
                Utilities.ExtractZipArchiveAsync(archive.FullName, targetPath.FullName, null, null, null, true, false,
                        task)
                    .Wait();

                task.End(TaskState.Completed, "");
            }
            catch (UnauthorizedAccessException uae)
            {
                _log.WriteException(uae);
                task.End(TaskState.Failed,
                    "AMP does not have permission to read this archive. Check which user owns it. " + uae.Message);
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                task.End(TaskState.Failed, e.Message);
            }

            // The task has always been ended, as Completed or Failed, when it is returned.
            return task;
        }


        #region File methods

        /// <summary>
        /// Allowed when the restriction is off, or when the extension minus its leading dot is in
        /// the list, ignoring case: ".TXT" is checked as "TXT" and matches "txt". The dot is
        /// stripped only when the restriction is on, so callers then need a non-empty extension.
        /// </summary>
        private bool CanUploadExtension(string ext) =>
            !_settings.Security.RestrictUploadExtensions ||
            _settings.Security.UploadableExtensions.Contains(ext[1..], StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Same rule as CanUploadExtension, applied to the download list and its switch.
        /// </summary>
        private bool CanDownloadExtension(string ext) =>
            !_settings.Security.RestrictDownloadExtensions ||
            _settings.Security.DownloadableExtensions.Contains(ext[1..], StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Resolves a request path to a FileInfo. A first part beginning "__VDS__" goes to the
        /// virtual directory service, and anything else goes to the base folder. Returns null when
        /// access is refused and throws FileNotFoundException only when throwIfNotExists is set.
        /// The path needs at least one non-separator part.
        /// </summary>
        public FileInfo GetFile(string Filename, bool throwIfNotExists = false)
        {
            string[] parts = Filename.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            // For "__VDS__Logs/sub/a.txt", part0 is "__VDS__Logs", giving directory "Logs" and
            // file path "sub/a.txt".
            string part0 = parts[0];
            FileInfo file;
            if (part0.StartsWith("__VDS__"))
            {
                string vdsDirectory = part0[7..];
                string filepath = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1));

                // The whole original path is passed to the check, which strips the marker itself.
                if (!MayAccessVDSFileOrPath(Filename))
                    return null;

                file = _vds.GetFile(vdsDirectory, filepath);
            }
            else
            {
                if (!MayAccessFileOrPath(Filename))
                    return null;

                file = GetLocalFile(Filename, throwIfNotExists);
            }

            // Returning null for refused paths comes before this test, so only a permitted but
            // missing file can throw here.
            return !throwIfNotExists || file.Exists ?
                file :
                throw new FileNotFoundException("The specified file does not exist.", Filename);
        }

        /// <summary>
        /// Same routing as GetFile, but a permitted missing file becomes a failure result instead
        /// of an exception. A refused path skips both lookups, so file stays null, and that null is
        /// what is returned.
        /// </summary>
        private ActionResult<FileInfo> GetFileInfo(string Filename)
        {
            string[] parts = Filename.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            string part0 = parts[0];
            FileInfo file = null;
            if (part0.StartsWith("__VDS__"))
            {
                string vdsDirectory = part0[7..];
                string filepath = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1));

                if (MayAccessVDSFileOrPath(Filename))
                {
                    file = _vds.GetFile(vdsDirectory, filepath);
                }
            }
            else if (MayAccessFileOrPath(Filename))
            {
                file = GetLocalFile(Filename);
            }

            if (file != null && !file.Exists)
            {
                return ActionResult<FileInfo>.FailureReason($"The specified file does not exist: {Filename}");
            }

            return file;
        }

        /// <summary>
        /// Directory version of GetFile. Unlike GetFile, it accepts a path with no parts and treats
        /// it as the base folder, which is how GetDirectoryListing asks for the root.
        /// </summary>
        public DirectoryInfo GetDirectory(string Directory, bool throwIfNotExists = false)
        {
            string[] parts = Directory.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            // A path with no parts, such as an empty one (the base folder itself) or one of
            // separators alone, skips indexing the first part and falls through to the local branch.
            string part0 = parts.Length == 0 ? string.Empty : parts[0];
            DirectoryInfo dir;
            if (part0.StartsWith("__VDS__"))
            {
                string vdsDirectory = part0[7..];
                string filepath = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1));

                if (!MayAccessVDSFileOrPath(Directory))
                    return null;

                // The virtual directory service resolves the subpath; for "__VDS__Logs" alone,
                // filepath is empty.
                dir = _vds.GetDirectory(vdsDirectory, filepath);
            }
            else
            {
                if (!MayAccessFileOrPath(Directory))
                    return null;

                dir = GetLocalDirectory(Directory);
            }

            return !throwIfNotExists || dir.Exists ? dir : throw new FileNotFoundException(
                "The specified directory does not exist.", Directory);
        }

        /// <summary>
        /// Matches a single forward slash or backslash, so both separator styles can be normalised.
        /// </summary>
        [GeneratedRegex(@"[\\/]")]
        private static partial Regex ForwardAndBackslashes();

        /// <summary>
        /// Lists one directory: its subfolders, then its files, each group sorted by name with the
        /// default string ordering. For the root request, virtual directory roots come first, and
        /// in exclusive mode they are the only entries. A missing or refused directory yields an
        /// empty list rather than an error.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.BrowseFiles)]
        public IEnumerable<DirectoryListing> GetDirectoryListing(string Dir)
        {
            // Every slash or backslash becomes the platform separator, so "a/b\c" on Linux becomes
            // "a/b/c" before any check.
            Dir = ForwardAndBackslashes().Replace(Dir, Path.DirectorySeparatorChar.ToString());

            // Only an empty or blank path, or one of separators alone, counts as the root request,
            // and only that request lists the virtual directories.
            bool isRootRequest = string.IsNullOrWhiteSpace(Dir.Trim(Path.DirectorySeparatorChar));

            // The root request is passed as an empty string, which GetDirectory resolves to the
            // base folder.
            var D = GetDirectory(isRootRequest ? string.Empty : Dir);
            // Covers both a refused path (null) and a directory that does not exist.
            if (D is not { Exists: true }) return Array.Empty<DirectoryListing>();

            IEnumerable<FileInfo> Files = D.GetFiles();

            // Load exclusions from .backupExclude
            string excludeFileLocation = Path.Combine(D.FullName, ".backupExclude");
            IEnumerable<Regex> Exclusions = Array.Empty<Regex>();
            if (File.Exists(excludeFileLocation))
            {
                // Each line of the exclusion file becomes a pattern; a name is marked excluded if
                // any pattern matches it.
                Exclusions = File.ReadAllLines(excludeFileLocation).Select(Wildcard.ToRegex);
            }

            // Apply download filtering
            if (_settings.Security.RestrictDownloadExtensions)
            {
                // With restriction on, files with no extension or a disallowed one are left out of
                // the listing entirely, not just marked as non-downloadable.
                Files = Files.Where(f => !string.IsNullOrWhiteSpace(f.Extension) && CanDownloadExtension(f.Extension));
            }

            // Generate file list
            var FileEntries = Files.Select(f => new DirectoryListing
            {
                IsDirectory = false,
                Filename = f.Name,
                SizeBytes = f.Length,
                Modified = f.LastWriteTimeUtc,
                Created = f.CreationTimeUtc,
                IsDownloadable = f.Extension.Length > 0 && CanDownloadExtension(f.Extension),
                IsEditable = f.Extension.Length > 0 && CanUploadExtension(f.Extension),
                IsArchive = archiveFormats.Contains(f.Extension.ToLower()),
                IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name))
            }).OrderBy(l => l.Filename);

            // Generate directory list
            var DirEntries = D.GetDirectories().Select(f => new DirectoryListing
            {
                IsDirectory = true,
                Filename = f.Name,
                SizeBytes = 0,
                Modified = f.LastWriteTimeUtc,
                Created = f.CreationTimeUtc,
                IsDownloadable = false,
                IsExcludedFromBackups = Exclusions.Any(e => e.IsMatch(f.Name)),
            }).OrderBy(l => l.Filename);

            // Built in order, so the caller sees virtual roots, then folders, then files.
            var directoryListings = new List<DirectoryListing>();

            if (isRootRequest)
            {
                // First add VDS root directories
                var vdsDirs = _vds.Directories.Select(d => new DirectoryListing
                {
                    IsDirectory = true,
                    Filename = d.Key,
                    SizeBytes = 0,
                    Modified = d.Value.LastWriteTimeUtc,
                    Created = d.Value.CreationTimeUtc,
                    IsVirtualDirectory = true
                }).OrderBy(l => l.Filename);

                // Virtual roots use their registered key as the displayed name, which is what a
                // later "__VDS__" path must start with.
                directoryListings.AddRange(vdsDirs);

                // Exclusive mode means only display VDS and no content in the BasePath.
                if (_vds.ExclusiveMode)
                    return directoryListings;
            }

            // Otherwise add them in normally
            directoryListings.AddRange(DirEntries);
            // Files follow directories, each block already sorted on its own.
            directoryListings.AddRange(FileEntries);

            return directoryListings;
        }


        /// <summary>
        /// Reads up to Length bytes starting at Position, opening and closing the file on every
        /// call. The reply holds the bytes as Base64 with their count. A missing file throws, and a
        /// disallowed extension returns null.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public FileChunkData GetFileChunk(string Filename, long Position, int Length)
        {
            // The size is checked before allocating the Length-sized buffer below.
            if (Length > maxChunkSize)
                throw new ArgumentOutOfRangeException("Maximum length is " + maxChunkSize);
            // Calls without a session are logged as "API Mode".
            string sessionType = AmpSession.Current?.SessionType ?? "API Mode";

            var file = GetFile(Filename, true);

            if (!CanDownloadExtension(file.Extension))
                return null;

            // Only the first chunk is logged, so a download spread over many calls produces one
            // activity entry.
            if (Position == 0)
                _log.Activity($"Downloaded file {Filename} ({sessionType})");

            using var fs = file.OpenRead();

            // Seeking past the end is allowed; the read then returns 0 and an empty chunk is sent.
            fs.Seek(Position, SeekOrigin.Begin);

            var outData = new byte[Length];

            // A single Read may return fewer bytes than asked, near the end of the file or
            // otherwise, so read, not Length, is used from here on.
            var read = fs.Read(outData, 0, Length);

            // The trimmed copy keeps zero padding out of the encoded data: asking 1000 bytes at
            // offset 900 of a 1200-byte file sends 300 bytes.
            var trimmedData = new byte[read];
            Array.Copy(outData, trimmedData, read);

            return new FileChunkData { Base64Data = Convert.ToBase64String(trimmedData), BytesLength = read };
        }

        /// <summary>
        /// Appends a data-URL chunk ("...;base64,&lt;data&gt;") to the file. Delete=true marks the
        /// first chunk: the existing file is removed before writing, and the upload is logged once.
        /// Malformed data or a disallowed extension returns silently.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public void AppendFileChunk(string Filename, string Data, bool Delete)
        {
            // Exactly one ";base64," separator is required; anything else leaves the file
            // untouched.
            string[] parts = Data.Split(";base64,");
            if (parts.Length != 2)
                return;

            byte[] bytes = Convert.FromBase64String(parts[1]);

            var file = GetFile(Filename);

            if (!CanUploadExtension(file.Extension))
                return;

            // Deleting first makes the first chunk start a fresh file instead of appending to old
            // content.
            if (Delete)
            {
                file.Delete();
                string sessionType = AmpSession.Current?.SessionType ?? "API Mode";
                _log.Activity($"Uploaded file {Filename} ({sessionType})");
            }

            // FileMode.Append creates the file if missing and always writes at its end, so chunks
            // must arrive in order.
            using var fs = new FileStream(file.FullName, FileMode.Append, FileAccess.Write);

            fs.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Serves downloads in pieces while keeping one read stream per file open between calls.
        /// The stream is closed once a read reaches the end of the file, or by the idle timer.
        /// Returns the chunk as Base64.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFiles)]
        public ActionResult<string> ReadFileChunk(string Filename, long Offset, long ChunkSize = 64 * 1024)
        {
            // A refused path returns null from GetFile. The extension and existence checks then
            // read a null reference, which surfaces as an exception, not a failure reason.
            var file = GetFile(Filename);
            if (!CanDownloadExtension(file.Extension))
            {
                return ActionResult<string>.FailureReason("Invalid file extension.");
            }

            if (!file.Exists)
            {
                return ActionResult<string>.FailureReason("File not found.");
            }

            FileStream fs;
            // Download streams are kept under the file name behind a NUL character, which no path
            // can hold, so a download never picks up the write-only stream of an upload.
            string streamKey = "\0" + Filename;
            // Looking up and adding under the dictionary lock makes concurrent first requests
            // share one stream rather than open two.
            lock (_openFileStreams)
            {
                if (!_openFileStreams.TryGetValue(streamKey, out var fileStreamOccupancy))
                {
                    fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Read streams are stored with an empty session id.
                    fileStreamOccupancy = new FileStreamOccupancy(fs, DateTime.UtcNow, Guid.Empty);
                    // FileShare.ReadWrite lets uploads or other readers open the same file while
                    // this stream stays open.
                    _openFileStreams.TryAdd(streamKey, fileStreamOccupancy);
                }
                else
                {
                    // Refreshing LastUpdate keeps the cleanup timer from closing a stream that is
                    // still in use.
                    fs = fileStreamOccupancy.FileStream;
                    fileStreamOccupancy.LastUpdate = DateTime.UtcNow;
                }
            }

            // One caller at a time seeks and reads the shared stream. A stream that another
            // caller's last read closed meanwhile is looked up or opened again.
            lock (fs)
            {
                // A disposed FileStream reports CanRead false. The recursive call then finds no
                // entry, or a new one, and opens or reuses that stream.
                if (!fs.CanRead)
                    return ReadFileChunk(Filename, Offset, ChunkSize);

                // Bytes left from Offset. For a 102400-byte file, Offset 65536 and ChunkSize 65536
                // leave 36864, so the buffer is 36864 bytes; at Offset 0 it is 65536 of the
                // 102400.
                var fileSize = fs.Length - Offset;
                var bufferSize = (int)Math.Min(ChunkSize, fileSize);
                var buffer = new byte[bufferSize];

                if (fs.Position != Offset)
                {
                    fs.Seek(Offset, SeekOrigin.Begin);
                }

                // Reading exactly the remaining bytes means the end was reached, so the stream is
                // closed and forgotten. With the numbers above, the read at 65536 closes it and
                // the read at 0 does not.
                if (fs.Read(buffer, 0, bufferSize) == fileSize)
                {
                    lock (_openFileStreams)
                    {
                        fs.Dispose();
                        _openFileStreams.TryRemove(streamKey, out _);
                    }
                }

                // The whole buffer is encoded even if Read returned fewer bytes, so a short read
                // would send trailing zeros.
                return ActionResult<string>.Success(Convert.ToBase64String(buffer));
            }
        }

        /// <summary>
        /// Closes and forgets the upload stream for Filename, along with its lock. It succeeds
        /// quietly when there is none, and refuses only when the stream belongs to another session.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public ActionResult ReleaseFileUploadLock(string Filename)
        {
            lock (_openFileStreams)
            {
                if (_openFileStreams.TryGetValue(Filename, out var fileStreamOccupancy))
                {
                    // Upload entries carry the session that opened them, so one session cannot
                    // close another's upload.
                    if (fileStreamOccupancy.SessionID != AmpSession.Current?.SessionID)
                    {
                        return ActionResult.FailureReason("This lock does not belong to your session.");
                    }

                    // The stream is disposed first, which flushes and releases the temporary file.
                    // The semaphore goes next, then the entry.
                    fileStreamOccupancy.FileStream.Dispose();
                    fileStreamOccupancy.FileLock.Dispose();
                    _openFileStreams.TryRemove(Filename, out _);
                }
            }

            // Success is also returned when no stream was open, so calling this twice is harmless.
            return ActionResult.Success;
        }

        /// <summary>
        /// Writes one chunk of an upload into a session-specific temporary file at the given
        /// offset. Chunks of one file are serialised by that entry's semaphore, and only the
        /// session that opened the stream may write. The final chunk replaces the target with the
        /// temporary file, then closes and forgets the stream.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.UploadFiles)]
        public async Task<ActionResult> WriteFileChunk(string Filename, string Data, long Offset, bool FinalChunk)
        {
            // Decoded before any check, so malformed Base64 throws before anything on disk
            // changes.
            byte[] bytes = Convert.FromBase64String(Data);
            var file = GetFile(Filename);
            if (file == null)
            {
                return ActionResult.FailureReason("You do not have permission to do this.");
            }

            if (!CanUploadExtension(file.Extension))
            {
                return ActionResult.FailureReason("Invalid file extension.");
            }

            var currentSessionID = AmpSession.Current?.SessionID ?? Guid.Empty;
            // Naming the temporary file after the session, as "world.zip.uploading-<guid>", keeps
            // parallel uploads from different sessions in separate files.
            var tempFilename = $"{file.FullName}.uploading-{currentSessionID}";

            // An upload at offset 0 restarts by closing the session's stream still open on it and
            // discarding any temporary file left by an earlier attempt from the same session.
            if (Offset == 0 && File.Exists(tempFilename))
            {
                ReleaseFileUploadLock(Filename);
                File.Delete(tempFilename);
            }

            FileStream fileStream;
            SemaphoreSlim fileLock;
            // Creating and reading the entry under the dictionary lock ensures the first caller
            // for a name opens the stream and later callers reuse it.
            lock (_openFileStreams)
            {
                if (!_openFileStreams.ContainsKey(Filename))
                {
                    try
                    {
                        // FileShare.None keeps other openers off the temporary file. OpenOrCreate
                        // keeps existing content, so later chunks land beside earlier ones. The
                        // final true enables asynchronous IO for WriteAsync.
                        _openFileStreams[Filename] = new FileStreamOccupancy(
                            new FileStream(tempFilename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096,
                                true),
                            DateTime.UtcNow,
                            currentSessionID);
                    }
                    catch (Exception e)
                    {
                        _log.WriteException(e);
                        return ActionResult.FailureReason($"Failed to open file stream: {e.Message}");
                    }
                }

                // The stream, its semaphore and a fresh LastUpdate are taken from the same entry,
                // whether it was just made or already existed.
                fileStream = _openFileStreams[Filename].FileStream;
                fileLock = _openFileStreams[Filename].FileLock;
                _openFileStreams[Filename].LastUpdate = DateTime.UtcNow;
            }

            // Only one chunk of this file is written at a time, so a Seek and its WriteAsync
            // cannot interleave with another chunk's.
            await fileLock.WaitAsync();
            try
            {
                // An entry opened by another session is refused here, after waiting for its
                // semaphore.
                if (_openFileStreams[Filename].SessionID != currentSessionID)
                {
                    return ActionResult.FailureReason("Another session is currently using this file.");
                }

                // Seeking only on a mismatch lets chunks that arrive in order write straight on.
                // Out-of-order chunks still land at their offsets.
                if (fileStream.Position != Offset)
                {
                    fileStream.Seek(Offset, SeekOrigin.Begin);
                }

                await fileStream.WriteAsync(bytes);
                // The existing target is deleted before the move, because File.Move without
                // overwrite fails when the destination exists.
                if (FinalChunk)
                {
                    // Refresh updates the cached state, so Exists reflects the disk now rather
                    // than when GetFile ran.
                    file.Refresh();
                    if (file.Exists)
                    {
                        file.Delete();
                    }

                    // The stream must be closed before the move, since it holds the temporary file
                    // with FileShare.None.
                    await fileStream.DisposeAsync();
                    _openFileStreams.TryRemove(Filename, out _);
                    // After this the temporary name is gone and the upload appears under its real
                    // name.
                    File.Move(tempFilename, file.FullName);

                    string sessionType = AmpSession.Current?.SessionType ?? "API Mode";
                    _log.Activity($"Uploaded file {Filename} ({sessionType})");
                }
            }
            finally
            {
                fileLock.Release();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts a background download from a URL into a directory, naming the file after the
        /// URL's last segment. Refused when the directory is missing, the name is taken, or the
        /// combined path fails the access check. Returns the tracked task at once.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.DownloadFromURL)]
        public ActionResult DownloadFileFromURL(Uri Source, string TargetDirectory)
        {
            var dir = GetDirectory(TargetDirectory);
            string fullPath = dir.FullName;
            string file = Uri.UnescapeDataString(Source.Segments[Source.Segments.Length - 1]);
            string targetFile = Path.Combine(fullPath, file);

            if (!dir.Exists) return ActionResult.FailureReason("The specified directory does not exist.");
            if (File.Exists(targetFile))
                return ActionResult.FailureReason("A file with this name already exists.");

            // The target is checked after combining, because the last URL segment, unescaped, is
            // joined straight onto the directory path.
            if (!MayAccessFileOrPath(targetFile))
                return ActionResult.AccessDenied;

            _log.Activity($"Downloading from {Source} to {TargetDirectory}");

            var newTask = _tasks.CreateTask("Downloading file", Source.ToString());
            // Not awaited: progress and errors are reported through newTask, not through this
            // call's result.
            Task.Run(() => Utilities.DownloadFileWithProgressAsync(Source.ToString(), targetFile, newTask, true,
                "CaldaNix/AMP_DLM"));
            return newTask;
        }

        /// <summary>
        /// Renames a file within its own folder. Changing the extension needs the global setting,
        /// or ChangeFileExtension on the session, unless the old and new extensions are equal
        /// ignoring case.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.RenameFiles)]
        [OptionalPermissions(FileManagerPermissions.ChangeFileExtension)]
        public ActionResult RenameFile(string Filename, string NewFilename)
        {
            var target = GetFile(Filename, true);
            // NewFilename is combined with the file's current folder, so a name containing
            // separators can point elsewhere. The access check below applies to that combined full
            // path.
            string destPath = Path.Combine(target.DirectoryName, NewFilename);
            if (File.Exists(destPath))
                return ActionResult.FailureReason("A file with this name already exists.");

            if (!MayAccessFileOrPath(destPath))
                return ActionResult.AccessDenied;

            var fromExtension = target.Extension.ToLower();
            var toExtension = Path.GetExtension(NewFilename).ToLower();

            // Extensions compare lower-cased, so "a.TXT" to "b.txt" passes as unchanged, while
            // "a.txt" to "a.sh" needs one of the two grants.
            if (!((
                     _settings.Security.AllowExtensionChange
                     || (AmpSession.Current.PermissionState(FileManagerPermissions.ChangeFileExtension) ?? false))
                 || (fromExtension == toExtension)))
            {
                return ActionResult.FailureReason(
                    "Current security settings do not permit changing a files extension.");
            }

            try
            {
                // MoveTo throws if the destination appeared after the check above, and that is
                // caught and reported.
                target.MoveTo(destPath);
                _log.Activity($"Renamed {Filename} to {NewFilename}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                return ActionResult.FailureReason($"Failed to rename file {Filename} to {NewFilename} : {e.Message}");
            }
        }

        /// <summary>
        /// Copies a file into TargetDirectory under its current name. A refused origin or
        /// destination returns AccessDenied; a missing origin throws from GetFile.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(FileManagerPermissions.CopyFiles)]
        public ActionResult CopyFile(string Origin, string TargetDirectory)
        {
            var origin = GetFile(Origin, true);
            if (origin == null)
                return ActionResult.AccessDenied;

            // The destination is resolved as a file path so the same access rules and
            // virtual-directory routing apply to it.
            var destination = GetFile(Path.Combine(TargetDirectory, origin.Name));
            if (destination == null)
                return ActionResult.AccessDenied;

            if (destination.Exists)
            {
                // An existing destination throws instead of returning a failure result.
                throw new InvalidOperationException("A file with this name already exists");
            }

            try
            {
                origin.CopyTo(destination.FullName);

                _log.Activity($"Copied {Origin} to {TargetDirectory}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                return ActionResult.FailureReason($"Failed to copy file {Origin} to {TargetDirectory} : {e.Message}");
            }
        }

        /// <summary>
        /// Moves a file into the base folder's trash, keeping its relative path. If that name is
        /// taken, ".0" to ".99" are tried in turn, and missing folders in the trash are created as
        /// needed.
        /// </summary>
        [JSONMethod("Moves a file to trash, files must be trashed before they can be deleted.")]
        [RequiresPermissions(FileManagerPermissions.TrashFiles)]
        public ActionResult TrashFile(string Filename)
        {
            // Refused or missing files stop here. A missing one returns the failure from
            // GetFileInfo.
            var result = GetFileInfo(Filename);
            if (!result.Status)
            {
                return result;
            }

            var targetFile = result.Result;

            string baseDir = new DirectoryInfo(_settings.FileManager.BasePath).FullName;

            string trashDir = Path.Combine(baseDir, TrashDir);
            if (!Directory.Exists(trashDir))
                Directory.CreateDirectory(trashDir);

            // "mods/a.txt" goes to "<base>/.trash/mods/a.txt". The full path is resolved through
            // GetFile so it passes the same access rules.
            var trash = Path.Combine(trashDir, Filename);
            var moveTarget = GetFile(trash);

            if (moveTarget == null)
            {
                return ActionResult.AccessDeniedReason("Files can't be moved here.");
            }

            // The suffix is added to the plain trash path each time, so repeated trashing of
            // "a.txt" yields "a.txt", "a.txt.0", "a.txt.1" and so on. If all 100 are taken, the
            // move below fails and is reported.
            for (int i = 0; moveTarget.Exists && i < 100; i++)
            {
                var newName = $"{trash}.{i}";
                moveTarget = GetFile(newName);
            }

            //If the parent directory doesn't exist, create it
            try
            {
                if (!moveTarget.Directory.Exists)
                    moveTarget.Directory.Create();

                // The move keeps the file's contents and name in the trash until EmptyTrash
                // deletes the whole folder.
                targetFile.MoveTo(moveTarget.FullName);
                _log.Activity($"Trashed file {Filename}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                return ActionResult.FailureReason(e.Message);
            }
        }

        /// <summary>
        /// Directory version of TrashFile, with the same mirrored layout and ".0" to ".99"
        /// suffixes. A missing source directory is not checked in advance; MoveTo then throws and
        /// its message is returned.
        /// </summary>
        [JSONMethod("Moves a directory to trash, files must be trashed before they can be deleted.")]
        [RequiresPermissions(FileManagerPermissions.TrashDirectories)]
        public ActionResult TrashDirectory(string DirectoryName)
        {
            var dir = GetDirectory(DirectoryName);
            if (dir == null)
            {
                return ActionResult.FailureReason(
                    "The directory either does not exist, or you do not have permission to access it.");
            }

            string baseDir = new DirectoryInfo(_settings.FileManager.BasePath).FullName;

            string trashDir = Path.Combine(baseDir, TrashDir);
            if (!Directory.Exists(trashDir))
                Directory.CreateDirectory(trashDir);

            // A directory "worlds/old" lands at "<base>/.trash/worlds/old".
            var trash = Path.Combine(trashDir, DirectoryName);
            var moveTarget = GetDirectory(trash);

            if (moveTarget == null)
            {
                return ActionResult.AccessDeniedReason("Files can't be moved here.");
            }

            // The same 100-name limit as TrashFile applies, each candidate being "<trash
            // path>.<i>".
            for (int i = 0; moveTarget.Exists && i < 100; i++)
            {
                var newName = $"{trash}.{i}";
                moveTarget = GetDirectory(newName);
            }

            //If the parent directory doesn't exist, create it
            try
            {
                // Parent folders inside the trash are created so nested directories can be moved
                // in.
                if (!moveTarget.Parent.Exists)
                    moveTarget.Parent.Create();

                dir.MoveTo(moveTarget.FullName);
                _log.Activity($"Trashed directory {DirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                return ActionResult.FailureReason(e.Message);
            }
        }

        /// <summary>
        /// Deletes the base folder's whole ".trash" directory and everything in it. The argument is
        /// used only to check that it names an existing, accessible directory. A missing directory
        /// throws from GetDirectory, and the delete's exception is returned as a failure.
        /// </summary>
        [JSONMethod("Empties a trash bin")]
        [RequiresPermissions(FileManagerPermissions.EmptyTrash)]
        public ActionResult EmptyTrash(string TrashDirectoryName)
        {
            var deleteDir = GetDirectory(TrashDirectoryName, true);
            if (deleteDir == null)
            {
                return ActionResult.AccessDeniedReason("You do not have permission to delete this file.");
            }

            string baseDir = new DirectoryInfo(_settings.FileManager.BasePath).FullName;
            string trashDir = Path.Combine(baseDir, TrashDir);

            try
            {
                // Recursive delete removes every trashed file and folder at once; the trash folder
                // itself is recreated on the next trash call.
                Directory.Delete(trashDir, true);
                // The bool and the exception below rely on ActionResult's conversions to become
                // success and failure results.
                return true;
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                return e;
            }
        }

        /// <summary>
        /// Creates exactly one new level: "a/b/c" succeeds only if "a/b" exists. A refused path
        /// returns AccessDenied, and an existing one fails.
        /// </summary>
        [JSONMethod("Creates a new directory. The parent directory must already exist.")]
        [RequiresPermissions(FileManagerPermissions.CreateDirectory)]
        public ActionResult CreateDirectory([NotNullOrEmpty] string NewPath)
        {
            var newDir = GetDirectory(NewPath);
            if (newDir == null)
                return ActionResult.AccessDenied;

            if (newDir.Exists)
                return ActionResult.FailureReason("This directory already exists");

            // Only the immediate parent is checked, so a single Create call never makes more than
            // one folder here.
            if (newDir.Parent.Exists)
            {
                newDir.Create();
                return ActionResult.Success;
            }

            return ActionResult.FailureReason("Part of the requested directory doesn't exist");
        }


        /// <summary>
        /// Renames a directory in place. The new name is joined to the old directory's parent, and
        /// the result must pass the access check and not exist yet.
        /// </summary>
        [JSONMethod("Renames a directory")]
        [RequiresPermissions(FileManagerPermissions.RenameDirectories)]
        public ActionResult RenameDirectory(
            [ParameterDescription("The full path to the old directory")]
            string oldDirectory,
            [ParameterDescription("The name component of the new directory (not the full path)")]
            string NewDirectoryName)
        {
            var oldDir = GetDirectory(oldDirectory);
            if (oldDir == null)
                return ActionResult.AccessDenied;

            // A NewDirectoryName containing separators is joined as a path, so the access check on
            // the full result is what keeps it inside the allowed roots.
            string destination = Path.Combine(oldDir.Parent.FullName, NewDirectoryName);

            if (!MayAccessFileOrPath(destination))
                return ActionResult.AccessDenied;

            if (Directory.Exists(destination))
            {
                return ActionResult.FailureReason($"A directory called {NewDirectoryName} already exists here.");
            }

            try
            {
                oldDir.MoveTo(destination);
                _log.Activity($"Renamed directory {oldDirectory} to {NewDirectoryName}");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                _log.WriteException(e);
                return ActionResult.FailureReason($"Unable to rename directory {oldDirectory} : {e.Message}");
            }
        }

        #endregion


        #region IVirtualFileService Methods

        /// <summary>
        /// Direct-download entry point. It needs DownloadFiles on the given session and an allowed
        /// extension, then defers to GetFile(string), which returns null for refused paths. The
        /// download is logged before GetFile checks that the file exists.
        /// </summary>
        public FileInfo GetFile(Uri FilePath, IWebSession session)
        {
            if (!session.HasPermission(FileManagerPermissions.DownloadFiles))
                return null;

            // Skipping the first segment, which is "/", and unescaping the rest turns
            // "/logs/a%20b.txt" into "logs/a b.txt".
            string realPath = string.Join("", FilePath.Segments.Skip(1).Select(Uri.UnescapeDataString));
            if (!CanDownloadExtension(Path.GetExtension(realPath)))
                return null;

            _log.Activity($"Downloaded file {realPath} (Direct mode)");
            return GetFile(realPath);
        }

        /// <summary>
        /// Direct-upload entry point. It needs UploadFiles and an allowed extension, then replaces
        /// the file's whole contents with the stream. Any failure while writing returns false,
        /// without an exception.
        /// </summary>
        public bool SetFile(Uri FilePath, IWebSession session, Stream Data)
        {
            if (!session.HasPermission(FileManagerPermissions.UploadFiles))
                return false;

            string realPath = string.Join("", FilePath.Segments.Skip(1).Select(Uri.UnescapeDataString));
            var file = GetFile(realPath);

            if (file == null) //Either it's not permitted or it doesn't exist.
                return false;

            if (!CanUploadExtension(file.Extension))
                return false;

            try
            {
                // Reading Length requires a stream that knows its size.
                long contentLength = Data.Length;
                var friendlySize = Utilities.GetFriendlyFileSize(contentLength);
                _log.Activity($"Began upload of file {realPath} ({friendlySize}, Direct mode)");
                DateTime uploadStart = DateTime.UtcNow;
                // FileInfo.Create truncates an existing file, so the upload always replaces it
                // rather than appending.
                using (var fs = file.Create())
                {
                    Data.BufferedCopyTo(fs);
                }

                var duration = DateTime.UtcNow.Subtract(uploadStart);
                // Speed is bytes per second: 10485760 bytes over 2 s is 5242880 per second,
                // formatted by GetFriendlyFileSize.
                string friendlySpeed = Utilities.GetFriendlyFileSize(contentLength / duration.TotalSeconds, 2);
                _log.Activity($"Completed upload of file {realPath} in {duration} ({friendlySpeed}/s)");
                return true;
            }
            catch
            {
                // Errors are swallowed and not logged; the caller sees only false.
                return false;
            }
        }

        #endregion

        /// <summary>
        /// One open transfer stream with its last-use time, owning session and a one-slot
        /// semaphore. Read entries use Guid.Empty as the session.
        /// </summary>
        private sealed class FileStreamOccupancy
        {
            public FileStreamOccupancy(FileStream FileStream, DateTime LastUpdate, Guid SessionID)
            {
                this.FileStream = FileStream;
                this.LastUpdate = LastUpdate;
                this.SessionID = SessionID;
                // Starting and maximum count of 1 makes the semaphore a mutex around writes to
                // this stream.
                FileLock = new SemaphoreSlim(1, 1);
            }

            public FileStream FileStream { get; }
            /// <summary>
            /// Settable so each access can push back the cleanup timer's expiry.
            /// </summary>
            public DateTime LastUpdate { get; set; }
            public Guid SessionID { get; }

            public SemaphoreSlim FileLock { get; }
        }

        #region IDisposable

        /// <summary>
        /// The timer is released here, and so are any streams still held in the dictionary, as the
        /// cleanup callback no longer runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Runs its body only once; later calls find disposedValue set and do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _cleanupTimer.Dispose();
                    // Only the streams are disposed here; the dictionary entries themselves stay
                    // in place.
                    foreach (var fileStreamOccupancy in _openFileStreams.Values)
                        fileStreamOccupancy.FileStream.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Standard dispose entry: releases managed resources, then tells the garbage collector no
        /// finaliser work remains.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
