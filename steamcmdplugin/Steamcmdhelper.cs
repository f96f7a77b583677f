/*
 * Drives the SteamCMD command-line client to install and update a game server and its Steam
 * Workshop items, and checks whether a newer build exists. UpdateAndInstallApplication starts a
 * background task running UpdateAndInstall, which downloads SteamCMD if it is missing and then
 * calls UpdateApp once for the app and once for each group of five workshop items. Each UpdateApp
 * call writes a script, starts SteamCMD on it and passes every stdout line through ProcessOutput,
 * whose regex handlers report progress, answer login prompts and record errors. The UpdateTask
 * field links the running task to those handlers, to Abort and to the retry path, and a static
 * semaphore lets only one SteamCMD run proceed at a time. LoadApps must fill the app list, and
 * CurrentApp and WorkingDirectory must be set, before updates or update checks.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModuleShared;

namespace steamcmdplugin
{
    public sealed class Steamcmdhelper : IDisposable
    {
        /// <summary>
        /// One app definition, deserialized from the apps file by LoadApps; lookups match on ID or
        /// on Server.
        /// </summary>
        public class AppInfo
        {
            /// <summary>
            /// The JSON key "AppID" fills ID, and ID is the number used in app_update lines, in
            /// manifest paths and in API queries.
            /// </summary>
            [JsonProperty("AppID")] public int ID { get; set; }
            /// <summary>
            /// Used in place of ID for workshop_download_item lines and for the workshop content
            /// folder path in SyncWorkshopItems.
            /// </summary>
            public int ClientAppID { get; set; }
            /// <summary>
            /// Selects which branch CheckForUpdatesByUpdateDate and CheckForUpdatesByBuildID read
            /// from the API data; null means the "public" branch.
            /// </summary>
            public string? BetaTag { get; set; }
            public string? Server { get; set; }
            public bool SteamCMD { get; set; }
            /// <summary>
            /// Together with ForceLogin, decides in UpdateAndInstall whether a password is required
            /// before SteamCMD is run.
            /// </summary>
            public bool AnonymousLogin { get; set; }
            public bool ForceLogin { get; set; }
            public string? Args { get; set; }
            /// <summary>
            /// Only read for app ID 90, where it becomes the mod value of an app_set_config script
            /// line.
            /// </summary>
            public string? ModName { get; set; }
            public string? GameName { get; set; }
            public bool Srcds { get; set; }
            public string? ExecutableWin32 { get; set; }
            public string? ExecutableLinux { get; set; }
            public string? DeprecatedReason { get; set; }
            
            public Dictionary<string, string> SettingMaps { get; set; } = new();

            /// <summary>
            /// Both flags are set unless the JSON provides a different value.
            /// </summary>
            public SupportedOS SupportedOS { get; set; } = SupportedOS.Windows | SupportedOS.Linux;

            /// <summary>
            /// Returns Server, so the value shown for an app is the same name that
            /// GetAppInfo(string) matches on.
            /// </summary>
            public override string? ToString() => Server;
        }
        /// <summary>
        /// Raised on every parsed progress line and once when UpdateAndInstall finishes; Finished
        /// and Error tell success from failure at the end.
        /// </summary>
        public event EventHandler<UpdateProgressChangedEventArgs>? UpdateProgressChange;
        /// <summary>
        /// The primary constructor parameters seed read-only properties, so listeners cannot change
        /// a raised progress report.
        /// </summary>
        public class UpdateProgressChangedEventArgs(int Progress, bool Finished, bool Error) : System.EventArgs
        {
            public int Progress { get; private set; } = Progress;
            public bool Finished { get; private set; } = Finished;
            public bool Error { get; private set; } = Error;
        }
        /// <summary>
        /// Relative path, so it is resolved against the process's current directory rather than
        /// WorkingDirectory.
        /// </summary>
        private const string AppsFile = "Plugins/steamcmdplugin/apps.json";
        /// <summary>
        /// GetAppManifestData appends the app ID directly to this base, so it must end with the
        /// separator the API expects.
        /// </summary>
        public static string SteamCMDAPIURI = "https://api.steamcmd.net/v1/info/";
        
        // ReSharper disable StringLiteralTypo
        private readonly Dictionary<SupportedOS, string> SteamCMDDownloadURIs = new()
        {
            { SupportedOS.Windows, "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip" },
            { SupportedOS.Linux, "https://steamcdn-a.akamaihd.net/client/installer/steamcmd_linux.tar.gz" }
        };
        /// <summary>
        /// Maps the OS to the launcher file name inside WorkingDirectory; SteamCMDIsInstalled and
        /// UpdateApp both depend on it, and an OS with no entry makes them throw.
        /// </summary>
        private readonly Dictionary<SupportedOS, string> SteamCMDAppPath = new()
        {
            { SupportedOS.Windows, "steamcmd.exe" },
            { SupportedOS.Linux, "steamcmd.sh" },
            { SupportedOS.FreeBSD, "steamcmd.sh" },
            { SupportedOS.OSX, "steamcmd.sh" }
        };
        // ReSharper restore StringLiteralTypo
        
        private readonly Regex IgnoreOutput = new("steamservice\\.so");
        private readonly SupportedOS OS;
        private readonly IRunningTasksManager taskmgr;
        private readonly ILogger Logger;
        private readonly IPluginMessagePusher messages;
        /// <summary>
        /// Created by SteamGuardNeeded for its 60-second timeout; cancelling it through
        /// SendSteamGuardCode or CancelSteamGuard keeps the timeout from killing the process.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// The progress stage last seen; when it changes, ProgressUpdate restarts the clock used
        /// for speed and ETA.
        /// </summary>
        private string LastUpdateTask = "";
        private DateTime StartUpdateTime = DateTime.UtcNow;
        /// <summary>
        /// A read-only view over AllApps, which stays null until LoadApps has run.
        /// </summary>
        public IReadOnlyList<AppInfo> AppData => AllApps.AsReadOnly();
        private List<AppInfo> AllApps { get; set; }
        public string Username { get; set; }
        public string? Password { get; set; }
        public string? InstallDir { get; set; }
        public string? SteamWorkshopInstallDir { get; set; }
        public string? WorkingDirectory { get; set; }
        public AppInfo? CurrentApp { get; set; }
        public bool Validate { get; set; }
        public bool ForceWindowsDownload { get; set; }
        public bool SuppressModDownloads { get; set; }
        /// <summary>
        /// Read live from the settings on every access, so settings changes show up without
        /// rebuilding this object.
        /// </summary>
        public IEnumerable<string> ModIDList => settings.SteamWorkshop.WorkshopItemIDs;
        /// <summary>
        /// The current SteamCMD process; UpdateApp replaces it on each run, and the handlers write
        /// to its stdin or kill it.
        /// </summary>
        private AMPProcess? proc;
        private readonly SteamCMDSettings settings;
        /// <summary>
        /// Counts retries within one update; UpdateAndInstall resets it on a first attempt and
        /// increments it on a retry, and UpdateApp compares it with the retry limit.
        /// </summary>
        private int RetryAttempts;
        /// <summary>
        /// Reset to Success at the start of each UpdateApp run and changed only by
        /// ErrorAfterUpdate, so after the run it holds the last state SteamCMD reported after an
        /// update job.
        /// </summary>
        private SteamUpdateState ExitState;

        /// <summary>
        /// Event for updating status output from SteamCMD.
        /// </summary>
        public event EventHandler<EventArgs<string>>? SteamCMDConsoleOutput;


        /// <summary>
        /// Null while no update runs; UpdateAndInstall uses a non-null value to refuse a second
        /// concurrent update, and setting it to null cuts the handlers off from a task that has
        /// been ended.
        /// </summary>
        private RunningTask? UpdateTask;
        /// <summary>
        /// Static, so all instances share one SteamCMD run slot.
        /// </summary>
        private static readonly SemaphoreSlim updateSemaphore = new SemaphoreSlim(1, 1);

        // ReSharper disable InconsistentNaming
        // ReSharper disable UnusedMember.Local
        public enum SteamUpdateState
        {
            /// <summary>
            /// Parsed from hexadecimal in ErrorAfterUpdate; a value with no member here still casts
            /// and is logged as its number.
            /// </summary>
            Success = 0,
            Reconfiguring = 3,
            Validating = 5,
            NoConnectionToContentServers = 6,
            UNKNOWN_ShouldRetry = 14,
            Preallocating = 17,
            Downloading = 97,
            Committing = 257,
            OutOfDiskSpace = 514,
            UnknownError = 518,
            ConnectionIssue = 1026,
            UnknownErrorPossiblyNetwork = 1538,
            WriteToDiskFailure = 1542,
        }
        // ReSharper restore InconsistentNaming
        // ReSharper restore UnusedMember.Local

        internal Steamcmdhelper(
            IPlatformInfo platform,
            IAMPInstanceInfo info,
            IRunningTasksManager taskmgr,
            ILogger logger,
            IPluginMessagePusher messages,
            SteamCMDSettings settings
        )
        {
            // Every session starts anonymous; named credentials come from settings only when the
            // licence includes Steam updating.
            Username = "anonymous";
            Logger = logger;
            OS = platform.OS;
            this.taskmgr = taskmgr;
            this.messages = messages;
            this.settings = settings;
                
            if (info.LicencedFeatures.Contains(LicenceFeatures.SteamUpdating))
            {
                Username = settings.SteamUpdateSettings.SteamUsername;
                Password = settings.SteamUpdateSettings.SteamPassword;
            }

            // Appends " validate" to every app_update and workshop_download_item line that
            // GenerateSteamCMDScript writes.
            Validate = true; // Validate by default, performance isn't a concern when checking anyway as we have to wait for it to complete

            // ProcessOutput tries these patterns against each stdout line in the dictionary's
            // enumeration order; the first handler that returns true ends the search for that
            // line.
            MessageHandlers = new()
            {
                {
                    new("^ Update state \\(0x(\\d+?)\\) (downloading|validating|preallocating|committing), progress: (\\d+)\\.\\d+ \\((\\d+?) \\/ (\\d+?)\\)$"),
                    ProgressUpdate
                },
                {
                    new("^Logging in user '(.+?)' to Steam Public...$"),
                    PasswordPrompt
                },
                {
                    new("^Cached credentials not found.$"),
                    PasswordPrompt
                },
                {
                    new("(enter the Steam Guard|code from your Steam Guard)"),
                    SteamGuardNeeded
                },
                {
                    new("No subscription"),
                    NoSubError
                },
                {
                    new("No subscription error!"),
                    NoSubError
                },
                {
                    new("login <username> \\[<password>\\] \\[<Steam guard code>\\]"),
                    InvalidAuth
                },
                {
                    new("^Two-factor code:FAILED"),
                    Bad2FA
                },
                {
                    new("^Error! App '(?<AppID>\\d+)' state is (?<UpdateState>[0-9A-Fx]+) after update job\\.$"),
                    ErrorAfterUpdate
                },
                {
                    new("^ERROR! Password check for AppId \\d+ returned error|^Logging in user '.+?' to Steam Public\\.\\.\\.(.+?)FAILED \\(Invalid Password\\)$|FAILED \\(Invalid Password\\)$"),
                    InvalidAuth
                },
                {
                    new("^ERROR! (.+?)$"),
                    OtherError
                }
            };
        }
        /// <summary>
        /// Replaces the whole app list from the JSON file and throws FileNotFoundException if the
        /// file is absent; the isShared argument is not read here.
        /// </summary>
        internal void LoadApps(bool isShared)
        {
            if (!File.Exists(AppsFile))
                throw new FileNotFoundException("Apps definition file is missing.");   
            
            string appDefinitions = File.ReadAllText(AppsFile);
            AllApps = JsonConvert.DeserializeObject<List<AppInfo>>(appDefinitions)!;
        }
        
        /// <summary>
        /// Returns the first app with a matching ID, or null; the list must already be loaded.
        /// </summary>
        public AppInfo? GetAppInfo(int AppID) => AllApps.Find(app => app.ID == AppID);

        public AppInfo? GetAppInfo(string AppName) => AllApps.Find(app => app.Server == AppName);

        /// <summary>
        /// Sets CurrentApp to null when no app matches, and later update calls then fail on
        /// CurrentApp.
        /// </summary>
        public void SetCurrentApp(int AppID) { CurrentApp = GetAppInfo(AppID); }

        public void SetCurrentApp(string AppName) { CurrentApp = GetAppInfo(AppName); }

        #region built-in handlers
        /// <summary>
        /// Group 1 holds the text after "ERROR! ", which becomes the failure reason of the running
        /// task.
        /// </summary>
        private bool OtherError(Match match)
        {
            UpdateTask?.End(TaskState.Failed, match.Groups[1].Value);
            return true;
        }

        /// <summary>
        /// Group 1 is the user name only for the "Logging in user" pattern; for "Cached credentials
        /// not found." it is empty, so that prompt always gets the password written.
        /// </summary>
        private bool PasswordPrompt(Match match)
        {
            if (match.Groups[1].Value == "anonymous")
                return true;
            // The password is sent through stdin, not placed in the script, and is cleared right
            // after so it is written at most once.
            proc.StandardInput.WriteLine(Password);
            Password = string.Empty;
            return true;
        }

        /// <summary>
        /// Falls back to anonymous and ends the task as Killed, so the failed credentials are not
        /// offered again in this session.
        /// </summary>
        private bool InvalidAuth(Match match)
        {
            Username = "anonymous";
            Password = null;
            messages.Push("steam_NoUsernamePassword", 5, null);
            UpdateTask?.End(TaskState.Killed);
            return true;
        }

        private bool ErrorAfterUpdate(Match match)
        {
            // Convert.ToInt32 with base 16 accepts a leading "0x", so for example "0x202" parses
            // to 514 and maps to OutOfDiskSpace.
            ExitState = (SteamUpdateState)Convert.ToInt32(match.Groups["UpdateState"].Value, 16);
            return true;
        }

        /// <summary>
        /// Asks the user for a Steam Guard code and gives them 60 seconds; SendSteamGuardCode or
        /// CancelSteamGuard cancels the timer.
        /// </summary>
        private bool SteamGuardNeeded(Match match)
        {
            Logger.Warning("Steam Guard needed!");
            messages.Push("steam_SteamGuardReq", 5, null);

            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            // The continuation runs even when the delay is cancelled, so the cancellation check is
            // what stops it from killing the process once a code has arrived.
            Task.Delay(TimeSpan.FromSeconds(60), cancellationToken).ContinueWith(task =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    proc.Kill();
                    cancellationTokenSource = null;
                }
            });

            return true;
        }

        /// <summary>
        /// Stops the timeout and kills SteamCMD at once, which makes UpdateApp's wait for the exit
        /// return.
        /// </summary>
        internal void CancelSteamGuard()
        {
            cancellationTokenSource?.Cancel();
            proc.Kill();
        }

        /// <summary>
        /// Cancels the 60-second kill timer before sending the code, so a code that arrives late
        /// does not race the timeout.
        /// </summary>
        internal void SendSteamGuardCode(string code)
        {
            cancellationTokenSource?.Cancel();
            proc.StandardInput.WriteLine(code);
        }

        private bool Bad2FA(Match match)
        {
            Logger.Warning("Invalid 2FA code");
            messages.Push("steam_Bad2FA", 5, null);
            UpdateTask?.End(TaskState.Killed);
            return true;
        }

        /// <summary>
        /// Tells an anonymous user that a login is needed and tells a named user that the account
        /// lacks access, then clears both credentials and ends the task through Abort, which also
        /// kills the process.
        /// </summary>
        private bool NoSubError(Match match)
        {
            Logger.Warning("No subscription error!");
            if (string.IsNullOrWhiteSpace(Username) || Username == "anonymous")
            {
                messages.Push("steam_NoUsernamePassword", 5, null);
                Logger.Warning("No username and password");
            }
            else
            {
                messages.Push("steam_NoAccess", 5, null);
                Logger.Warning("Your steam account does not have access to this game");
            }

            Username = "";
            Password = "";
            Abort(TaskState.Killed, "Steam login required");

            return true;
        }

        /// <summary>
        /// Returns true only when a handler has fully dealt with the line; on false the caller logs
        /// the line at Debug level.
        /// </summary>
        private bool ProcessOutput(string data)
        {
            // Strips terminal color escape sequences such as ESC[0m so the anchored patterns can
            // match the plain text.
            data = data.RegexReplace("\x1b\\[[\\dm;]*m", "");
            // Lines matching IgnoreOutput are dropped before both the console event and the
            // handlers.
            if (IgnoreOutput.IsMatch(data))
                return false;

            SteamCMDConsoleOutput?.Invoke(this, new(data));
            foreach ((Regex regex, MessageHandlingDelegate handler) in MessageHandlers)
            {
                var match = regex.Match(data);
                if (match.Success)
                    if (handler(match))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// For " Update state (0x61) downloading, progress: 45.12 (1000 / 2000)" the groups give
        /// stage "downloading", percent 45 (the fraction is dropped), and 1000 of 2000 bytes.
        /// </summary>
        private bool ProgressUpdate(Match match)
        {
            string Stage = match.Groups[2].Value;
            // Capitalizes the first letter, so "downloading" becomes "Downloading".
            Stage = $"{char.ToUpper(Stage[0])}{Stage[1..]}";
            int Percentage = Convert.ToInt32(match.Groups[3].Value);
            long CurrentSize = Convert.ToInt64(match.Groups[4].Value);
            long TotalSize = Convert.ToInt64(match.Groups[5].Value);
            if (LastUpdateTask != Stage)
            {
                LastUpdateTask = Stage;
                StartUpdateTime = DateTime.UtcNow;
            }

            // Speed and ETA are only computed above 2 percent, and only while a task is attached.
            if (UpdateTask != null && Percentage > 2)
            {
                TimeSpan runtime = DateTime.UtcNow.Subtract(StartUpdateTime);
                // Bytes done in this stage divided by the time spent in it: 50,000,000 bytes after
                // 10 seconds gives 5,000,000 B/s.
                float bytesPerSecond = CurrentSize / (float)runtime.TotalSeconds;
                long bytesRemaining = TotalSize - CurrentSize;
                string totalSizeFriendly = TotalSize.GetFriendlyFileSize();
                // Continuing the example, a total of 200,000,000 leaves 150,000,000 bytes, so 30
                // seconds, shown as 00:00:30.
                float secondsRemaining = bytesRemaining / bytesPerSecond;
                string downloadSpeed;
                if(settings!.SteamUpdateSettings.ShowDownloadSpeedInBits)
                    downloadSpeed = $"{bytesPerSecond.GetFriendlyFileSizeBitsFromBytes()}/sec";
                else
                    downloadSpeed = $"{bytesPerSecond.GetFriendlyFileSize()}/sec";
                TimeSpan remaining = new(0, 0, (int)secondsRemaining);
                UpdateTask.Speed = $"{Stage} : {totalSizeFriendly}@{downloadSpeed} ETA {remaining}";
                UpdateTask.IsIndeterminate = false;
                UpdateTask.ProgressPercent = Percentage;
            }

            UpdateProgressChange?.Invoke(this, new(Percentage, false, false));
            // Returns false so the progress line is also logged at Debug level by the output
            // callback.
            return false;
        }
        #endregion
        #region prepare script
        /// <summary>
        /// Builds the SteamCMD script lines: the install directory and login first, optional
        /// platform and throttle lines next, then either one app_update line or one line per
        /// workshop item, and quit last.
        /// </summary>
        private List<string> GenerateSteamCMDScript(string betaTag = "", IEnumerable<string>? WorkshopItemIDs = null)
        {
            var app = CurrentApp ?? throw new InvalidOperationException("CurrentApp is not set!");
            // An empty user name turns into an anonymous login with an empty password.
            if (string.IsNullOrWhiteSpace(Username))
            {                   
                Username = "anonymous";
                Password = "";
            }
                   
            // The login line holds only the user name; the password is supplied later through
            // stdin by PasswordPrompt.
            List<string> ret = [
                "force_install_dir \"" + InstallDir + "\"",
                "login " + Username
            ];


            // Makes SteamCMD fetch Windows files on a non-Windows host.
            if (ForceWindowsDownload && OS != SupportedOS.Windows)
            {
                ret.Add("@sSteamCmdForcePlatformType windows");
            }

            if (settings.SteamUpdateSettings.ThrottleDownloadSpeed > 0)
            {
                // The setting is multiplied by 1024, so a setting of 500 gives
                // "set_download_throttle 512000".
                ret.Add($"set_download_throttle {settings.SteamUpdateSettings.ThrottleDownloadSpeed * 1024}");
            }

            string validateFlag = Validate ? " validate" : string.Empty;


            // A null list means an app run; a non-null list, even an empty one, skips app_update,
            // so each chunk run downloads only workshop items.
            if (WorkshopItemIDs == null)
            {
                if (app.ID == 90)
                {
                    ret.Add($"app_set_config 90 mod {app.ModName}");
                }

                // betaTag "beta1" gives " -beta beta1"; a configured beta password is appended
                // even when no beta tag is given.
                string betaFlag = string.IsNullOrWhiteSpace(betaTag) ? string.Empty : " -beta " + betaTag;
                if (!string.IsNullOrWhiteSpace(settings.SteamUpdateSettings.SteamCMDBetaPassword))
                {
                    betaFlag += " -betapassword " + settings.SteamUpdateSettings.SteamCMDBetaPassword;
                }
                ret.Add($"app_update {app.ID}{betaFlag}{validateFlag}");
            }

            if (WorkshopItemIDs is not null && WorkshopItemIDs.Any())
            {
                // IDs are trimmed and blank ones dropped: [" 123 ", " "] with ClientAppID 4000 and
                // Validate on gives "workshop_download_item 4000 123 validate".
                ret.AddRange(WorkshopItemIDs.Where(id => !string.IsNullOrWhiteSpace(id.Trim())).Select(id => $"workshop_download_item {app.ClientAppID} {id.Trim()}{validateFlag}"));
            }

            ret.Add("quit");
            return ret;
        }
        #endregion
        #region Download Utilities
        /// <summary>
        /// Downloads and unpacks SteamCMD into WorkingDirectory, creating the directory first; the
        /// result comes from SteamCMDIsInstalled rather than from the download call.
        /// </summary>
        public async Task<bool> FetchSteamCMD(IRunningTasksManager taskMgr)
        {
            if (WorkingDirectory == null)
                throw new InvalidOperationException("The working directory for SteamCMD was not set!");
            
            if (!Directory.Exists(WorkingDirectory))
                Directory.CreateDirectory(WorkingDirectory);
            
            var task = taskMgr.CreateTask("SteamCMD Download", "Downloading SteamCMD");
            // Only Windows and Linux have download entries, so any other OS makes this lookup
            // throw.
            string uri = SteamCMDDownloadURIs[OS];
            const string targetFile = "steamcmddl.tmp";
            string targetPath = Path.Combine(WorkingDirectory, targetFile);
            Logger.Debug("Saving {0} to {1}", uri, targetPath);
            if (await Utilities.DownloadFileWithProgressAsync(uri, targetPath, task, false, httpClientName: "CaldaNix/AMP_DLM"))
            {
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        await Utilities.ExtractZipArchiveAsync(targetPath, WorkingDirectory, deleteFile: true);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(e);
                        return false;
                    }
                }
                else
                {
                    // The archive is named relative to the working directory the utility runs in,
                    // so tar unpacks it in place.
                    await Utilities.RunUtilityAsync(Utilities.UnixUtils.TAR, "zxf \"" + targetFile + "\"", Path.GetFullPath(WorkingDirectory), null, false);
                }

                // File.Delete does nothing when the file is missing, as it is on Windows once
                // extraction has deleted it.
                File.Delete(targetPath);
                task.End(TaskState.Completed);
            }
            return SteamCMDIsInstalled;
        }
        
        /// <summary>
        /// True when the launcher for this OS exists in WorkingDirectory; it throws if
        /// WorkingDirectory is null.
        /// </summary>
        public bool SteamCMDIsInstalled => File.Exists(Path.Combine(WorkingDirectory!, SteamCMDAppPath[OS]));
        #endregion

        /// <summary>
        /// Returns at once with the task; the update itself runs in the background, and null
        /// workshop IDs fall back to the IDs in settings.
        /// </summary>
        public RunningTask UpdateAndInstallApplication(string appName, string betaTag = "", List<string>? WorkshopItemIDs = null)
        {
            var task = taskmgr.CreateTask("Updating...", $"Updating {appName}", true);
            task.FastDismiss = true;

            // The task runs UpdateAndInstall as a fire-and-forget call, and its progress and end
            // state are set from inside that method.
            _ = task.RunAsync(async t => await UpdateAndInstall(appName, betaTag, WorkshopItemIDs ?? settings.SteamWorkshop.WorkshopItemIDs, task));

            return task;
        }
        
	    /// <summary>
	    /// Retry method when autoretry is enabled and the number of retries is less than the limit (hence RetryAttempts++)
	    /// </summary>
        private RunningTask RetryInstallApplication(string appName, string betaTag, IEnumerable<string>? WorkshopItemIDs = null)
        {
            // The displayed attempt is RetryAttempts+1 because UpdateAndInstall increments the
            // counter only when the retry starts.
            var task = taskmgr.CreateTask("Updating...", $"Updating {appName} (Retry attempt {RetryAttempts+1} of {settings.SteamUpdateSettings.AutomaticRetryLimit})", true);
            task.FastDismiss = true;
            
            _ = task.RunAsync(async t => await UpdateAndInstall(appName, betaTag, WorkshopItemIDs ?? settings.SteamWorkshop.WorkshopItemIDs, task, true));

            return task;
        }

	    /// <summary>
	    /// Updates and installs a game
	    /// </summary>
	    /// <param name="appName">The name of the application being updated</param>
	    /// <param name="betaTag">The beta tag to use (override settings)</param>
	    /// <param name="WorkshopItemIDs">Optional workshop items (override setting)</param>
	    /// <param name="task">The running task to update</param>
	    /// <param name="isRetry">True if this is being called as a retry</param>
	    /// <exception cref="InvalidOperationException">Thrown when the task manager is not set.</exception>
	    private async Task<ActionResult> UpdateAndInstall(string appName, string betaTag = "", IEnumerable<string>? WorkshopItemIDs = null, RunningTask? task = null, bool isRetry = false)
        {
            if (taskmgr == null) throw new InvalidOperationException("Task manager not inited!");
            // An update already running makes this call return Success without touching the new
            // task.
            if (UpdateTask != null)
            {
                Logger.Warning("Update already in progress, ignoring...");
                return ActionResult.Success;
            }

            UpdateTask = task;
            // Lets an abort request on the task kill SteamCMD through UpdateTask_StateChanged.
            UpdateTask.StateChanged += UpdateTask_StateChanged;
            LastUpdateTask = "";

            // An unset InstallDir defaults to the app ID, so the files land under
            // WorkingDirectory/<AppID>.
            if (string.IsNullOrWhiteSpace(InstallDir)) InstallDir = CurrentApp!.ID.ToString();

            // steam_appid.txt in the install directory is taken as the sign that the app is
            // already installed.
            bool appInstalled = File.Exists(Path.Combine(WorkingDirectory!, InstallDir, "steam_appid.txt"));
            // A login is required when the app forces one, does not allow anonymous access, or is
            // already installed and workshop items are wanted.
            bool loginRequired = CurrentApp!.ForceLogin || !CurrentApp!.AnonymousLogin || (appInstalled && WorkshopItemIDs != null && WorkshopItemIDs.Any());

            // Only the password is checked here; a login-required run with no password ends the
            // task as Killed before SteamCMD starts.
            if (loginRequired && string.IsNullOrWhiteSpace(Password))
            {
                messages.Push("steam_NoUsernamePassword", 5, null);
                UpdateTask.End(TaskState.Killed, "Steam login required");
                UpdateTask = null;
                return ActionResult.Failure;
            }
            
            if(isRetry) // If this is a retry, tick up the attempt number
                ++RetryAttempts;
            else        // If this is the first attempt, reset the limiter
                RetryAttempts = 0;

            if (!SteamCMDIsInstalled)
            {
                // Download Steam
                if (!await FetchSteamCMD(taskmgr))
                {
                    UpdateProgressChange?.Invoke(this, new(0, false, true));
                    UpdateTask?.End(TaskState.Failed);
                    Logger.Error("Could not download SteamCMD.");
                    return ActionResult.FailureReason("Could not download SteamCMD");

                }
            }

            // The app is always updated before any workshop items. Only the last chunk's result
            // decides the final status. Items are skipped once the app run has aborted the task or
            // handed it on to a retry.
            ActionResult res = await UpdateApp(appName, betaTag, null);

            if (UpdateTask == task && WorkshopItemIDs != null && WorkshopItemIDs.Any() && !SuppressModDownloads)
            {
                Logger.Info("Downloading steam workshop items...");
                UpdateTask.Name = "Installing Workshop Items...";

                // Splits the IDs into lists of five by index: 12 IDs give chunks of 5, 5 and 2,
                // each sent to its own SteamCMD run.
                var chunks =
                    WorkshopItemIDs
                        .Select((x, i) => new { Index = i, Value = x })
                        .GroupBy(x => x.Index / 5)
                        .Select(x => x.Select(v => v.Value).ToList())
                        .ToList();

                // Each chunk overwrites res, so an earlier failed chunk is hidden by a later
                // successful one.
                foreach (var chunk in chunks)
                {
                    Logger.Info($"Downloading items {string.Join(",", chunk)}...");
                    res = await UpdateApp(appName, betaTag, chunk);
                }

            }
            if (res.Status)
            {
                UpdateProgressChange?.Invoke(this, new(100, true, false));
            }
            else
            {
                UpdateProgressChange?.Invoke(this, new(100, false, true));
            }

            // A task still Ready ends Completed, or Failed with the result's reason. A task already
            // ended by a handler keeps its state and reason, and one handed on to a retry is left to it.
            if (UpdateTask == task)
            {
                if (UpdateTask.State == TaskState.Ready)
                    UpdateTask.End(res.Status ? TaskState.Completed : TaskState.Failed, res.Reason);
                else
                    UpdateTask.End(UpdateTask.State, UpdateTask.Reason);
                UpdateTask = null;
            }

            return res;
        }

        /// <summary>
        /// Reacts only to Aborting: the process is killed before the task is ended as Aborted and
        /// the handler is removed.
        /// </summary>
        private void UpdateTask_StateChanged(object? sender, TaskStateChangedEventArgs e)
        {
            if (e.NewState == TaskState.Aborting)
            {
                proc?.Kill();
                if (UpdateTask == null)
                    return;
                UpdateTask.End(TaskState.Aborted);
                UpdateTask.StateChanged -= UpdateTask_StateChanged;
            }
        }

        /// <summary>
        /// Runs SteamCMD once on a generated script and waits for it to exit; the exit code sets
        /// the result, while ExitState decides whether workshop items are linked or a retry starts.
        /// </summary>
        internal async Task<ActionResult> UpdateApp(string appName, string betaTag, IEnumerable<string>? WorkshopItemIDs)
        {

            // Fails at once instead of waiting when another run holds the shared slot, though two
            // calls can still both pass this check and then queue on WaitAsync.
            if(updateSemaphore.CurrentCount == 0)
            {
                return ActionResult.FailureReason("An update is currently in progress");
            }

            if (CurrentApp == null) return ActionResult.FailureReason("CurrentApp hasn't been set!");
            if (WorkingDirectory == null)
                return ActionResult.FailureReason("The working directory for SteamCMD was not set!");

            await updateSemaphore.WaitAsync();

            ExitState = SteamUpdateState.Success;

            // The previous process is disposed only here or in Dispose, so it stays reachable for
            // the handlers until the next run.
            proc?.Dispose();
            proc = new()
            {
                Win32RequiresConsoleAssistant = true,
                LinuxRequiresBufferFix = true,
                SensitiveCommandLine = false,
                MetricsMontioring = false
            };
            
            // Script lines go to steamscript.dat in WorkingDirectory, which SteamCMD reads by
            // relative name through +runscript.
            string filename = Path.Combine(WorkingDirectory, SteamCMDAppPath[OS]);
            string scriptFile = Path.Combine(WorkingDirectory, "steamscript.dat");
            var fileContents = GenerateSteamCMDScript(betaTag, WorkshopItemIDs);
            await File.WriteAllLinesAsync(scriptFile, fileContents);
            Logger.Debug("Running {0} +runscript {1}", filename, scriptFile);
            // Masks the beta password in the logged script; the file on disk still holds it in
            // plain text.
            Logger.Debug("fileContents: {0}", string.Join("\n", fileContents).RegexReplace("-betapassword \\S+", "-betapassword ****"));
            proc.StartInfo = new ProcessStartInfo(filename, "+runscript steamscript.dat")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                Arguments = "+runscript steamscript.dat",
                WorkingDirectory = WorkingDirectory,
                FileName = filename,
                CreateNoWindow = true,
                UseShellExecute = false,
                ErrorDialog = false
            };
            proc.EnableRaisingEvents = true;
            proc.OutputDataReceived += Proc_OutputDataReceived;
            proc.ErrorDataReceived += Proc_ErrorDataReceived;

            ActionResult res;
            try
            {
                proc.Start();
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                // Each failure path releases the slot only if it is held, so the count never rises
                // above one.
                if (updateSemaphore.CurrentCount == 0)
                {
                    updateSemaphore.Release();
                }
                return ActionResult.FailureReason($"Couldn't run steamcmd to update application: {e.Message}");
            }

            try
            {
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine(); // Read stderr as well, otherwise the process may block when it writes a lot of output to stderr
            }
            catch (Exception e)
            {
                File.Delete(scriptFile);
                Logger.WriteException(e);
                if (updateSemaphore.CurrentCount == 0)
                {
                    updateSemaphore.Release();
                }
                return ActionResult.FailureReason("Unable to read output from srcds process, update progress will not be available.");
            }
            // Restarts the clock for speed figures after output reading has begun.
            StartUpdateTime = DateTime.UtcNow;
            try
            {
                await proc.WaitForExitAsync();
                if (ExitState != SteamUpdateState.Success) Logger.Warning($"SteamCMD last reported exit state was {ExitState}");
                // A non-zero exit code makes the result a failure whose message includes the last
                // parsed ExitState.
                res = proc.ExitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"SteamCMD failed with exit code {proc.ExitCode} ({ExitState})");
            }
            catch (Exception e)
            {
                res = ActionResult.FailureReason($"SteamCMD could not be executed: {e.Message}");
            }
            finally
            {
                // Kept scripts are renamed with a local timestamp in year-month-day and
                // hour-minute-second form, so repeated runs do not overwrite each other.
                if (!settings.SteamUpdateSettings.KeepSteamCMDScripts)
                {
                    File.Delete(scriptFile);
                }
                else
                {
                    File.Move(scriptFile, $"{scriptFile}-{DateTime.Now:yyyyMMdd-HHmmss}.dat");
                }

                if (updateSemaphore.CurrentCount == 0)
                {
                    updateSemaphore.Release();
                }
            }
            // This branch tests the parsed ExitState, not the exit code, so a run with a non-zero
            // code but no "after update job" error line neither retries nor syncs.
            if (ExitState == SteamUpdateState.Success)
            {
                Logger.Info("SteamCMD Update successful");

                // SteamCMD fails to copy downloaded workshop items to the destination folder on Linux. This method will copy items to the workshop_install_dir directory using a symbolic link.
                if (WorkshopItemIDs != null && WorkshopItemIDs.Any() && !string.IsNullOrWhiteSpace(SteamWorkshopInstallDir))
                {
                    SyncWorkshopItems(WorkshopItemIDs);
                }
            }
            else if (settings!.SteamUpdateSettings.AutomaticallyRetryOnFailure)
            {
                Logger.Warning($"Steamcmd update failure - {ExitState}");
                // Below the limit a new task is started; at the limit the counter is reset and a
                // "Retry limit reached" failure is returned.
                if (RetryAttempts < settings.SteamUpdateSettings.AutomaticRetryLimit)
                {
                    // The failed run's task ends here, so the retry runs as a separate task, and
                    // its RunningTask is returned in place of the failed result.
                    UpdateTask?.End(TaskState.Failed, res.Reason);
                    UpdateTask = null;
                    res = RetryInstallApplication(appName, betaTag, WorkshopItemIDs);
                }
                else
                {
                    RetryAttempts = 0;
                    return ActionResult.FailureReason("Retry limit reached");
                }
            }

            return res;
        }

        /// <summary>
        /// Links each downloaded workshop item folder from the install's
        /// steamapps/workshop/content/&lt;ClientAppID&gt;/&lt;id&gt; into
        /// SteamWorkshopInstallDir/&lt;id&gt;.
        /// </summary>
        private void SyncWorkshopItems(IEnumerable<string> WorkshopItemIDs)
        {
            Logger.Info("Syncing steam workshop items...");

            if (!Directory.Exists(SteamWorkshopInstallDir))
            {
                Directory.CreateDirectory(SteamWorkshopInstallDir!);
            }

            var workshopFolders = Directory.GetDirectories(SteamWorkshopInstallDir!);

            foreach (var folder in workshopFolders)
            {
                if (!Directory.Exists(folder))
                {
                    Logger.Info($"Removing deleted workshop item {folder} from {folder}");
                    Directory.Delete(folder);
                }
            }

            foreach (string item in WorkshopItemIDs)
            {
                string workshopItemFolder = Path.GetFullPath(Path.Combine(WorkingDirectory!, InstallDir!, "steamapps", "workshop", "content", CurrentApp!.ClientAppID.ToString(), item));
                string workshopItemLocation = Path.GetFullPath(Path.Combine(SteamWorkshopInstallDir!, item));

                // Items not downloaded are skipped, and an existing target is left alone so links
                // are not recreated on every run.
                if (Directory.Exists(workshopItemFolder) && !Directory.Exists(workshopItemLocation))
                {
                    Logger.Info($"Linking workshop item {item} from {workshopItemFolder} to {workshopItemLocation}");

                    // Linux gets a symbolic link through ln -s, and any other OS gets a directory
                    // junction through cmd.exe mklink /J.
                    int returnCode = OperatingSystem.IsLinux() ? Utilities.RunUtility("ln", $"-s \"{workshopItemFolder}\" \"{workshopItemLocation}\"", WorkingDirectory) : Utilities.RunUtility("cmd.exe", $"/C mklink /J \"{workshopItemLocation}\" \"{workshopItemFolder}\"", "");

                    // The first failed link ends the sync, so later items are not linked.
                    if (returnCode != 0)
                    {
                        Logger.Error($"Failed to create symlink, return code {returnCode}");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Null data marks the end of the stream; stderr lines are logged as warnings and never
        /// reach the handlers.
        /// </summary>
        private void Proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            Logger.Warning(e.Data);
        }

        private void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            // Lines that no handler fully dealt with, progress lines included, are logged at Debug
            // level.
            if (!ProcessOutput(e.Data)) Logger.Debug(e.Data); // Unmatched out
        }

        /// <summary>
        /// Does nothing when no update task is attached, so the process is not killed in that case.
        /// </summary>
        public void Abort(TaskState State = TaskState.Failed, string? Reason = null)
        {
            if (UpdateTask != null)
            {
                UpdateTask.End(State, Reason);
                UpdateTask = null;
                // Kill ends the child, so UpdateApp's wait for its exit returns. The task is ended
                // first so handlers can no longer reach it.
                proc?.Kill();
            }
        }

        /// <summary>
        /// Filled in the constructor; keys are patterns matched against cleaned stdout lines and
        /// values return true when the line needs no further handling.
        /// </summary>
        private readonly Dictionary<Regex, MessageHandlingDelegate> MessageHandlers;

        private delegate bool MessageHandlingDelegate(Match match);

        /// <summary>
        /// Adds seconds to the UTC Unix epoch: 86400 gives the moment one day after the epoch.
        /// </summary>
        public static DateTime UnixTimeToDateTime(int seconds)
        {
            return Epoch.AddSeconds(seconds);
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Picks the comparison from settings; an unknown method reports no update.
        /// </summary>
        public Task<bool> CheckForUpdates()
        {
            return settings.SteamUpdateSettings.UpdateCheckMethod switch
            {
                SteamCMDSettings.UpdateCheckMethod.ByTimestamp => CheckForUpdatesByUpdateDate(),
                SteamCMDSettings.UpdateCheckMethod.ByBuildID => CheckForUpdatesByBuildID(),
                _ => Task.FromResult(false)
            };
        }

        /// <summary>
        /// Reports an update only when the branch's remote "timeupdated" is strictly greater than
        /// the local "LastUpdated"; a zero on either side, or any exception, gives false.
        /// </summary>
        public async Task<bool> CheckForUpdatesByUpdateDate()
        {
            try
            {
                if (CurrentApp == null)
                {
                    Logger.Error("CurrentApp is null. Cannot check for updates.");
                    return false;
                }

                Logger.Info("Checking current version info for {0}...", CurrentApp.ID);
                // A missing or unreadable manifest comes back as an empty object, not null, so
                // that case ends at the zero check below.
                var manifest = GetCurrentAppManifest();
                if (manifest == null)
                {
                    Logger.Error("Failed to get current app manifest.");
                    return false;
                }

                int currentTimeUpdated = Convert.ToInt32(manifest?["AppState"]?["LastUpdated"] ?? 0);
                if (currentTimeUpdated == 0)
                {
                    Logger.Error("Failed to retrieve current version info for {0}.", CurrentApp.ID);
                    return false;
                }

                var currentVersionTimestamp = UnixTimeToDateTime(currentTimeUpdated);

                Logger.Info("Checking latest version info for {0}...", CurrentApp.ID);
                var result = await GetAppManifestData();
                // Walks data/<AppID>/depots/branches/<BetaTag or "public">/timeupdated in the API
                // response; any missing step yields 0.
                var latestTimeUpdated = Convert.ToInt32(
                    result?["data"]?[CurrentApp.ID.ToString()]?["depots"]?["branches"]?[CurrentApp.BetaTag ?? "public"]?[
                        "timeupdated"] ?? 0);
                if (latestTimeUpdated == 0)
                {
                    Logger.Error("Failed to retrieve latest version info for {0}.", CurrentApp.ID);
                    return false;
                }

                var latestVersionTimestamp = UnixTimeToDateTime(latestTimeUpdated);

                Logger.Info("Checked updates for {0} - current timestamp is {1} - latest version is {2}",
                    CurrentApp.ID, currentVersionTimestamp, latestVersionTimestamp);
                return latestTimeUpdated > currentTimeUpdated;
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred while checking for updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reports an update whenever the remote build ID differs from the local one, so a remote
        /// build lower than the local one also counts.
        /// </summary>
        public async Task<bool> CheckForUpdatesByBuildID()
        {
            try
            {
                if (CurrentApp == null)
                {
                    Logger.Error("CurrentApp is null. Cannot check for updates.");
                    return false;
                }

                Logger.Info("Checking current version info for {0}...", CurrentApp.ID);
                var manifest = GetCurrentAppManifest();
                if (manifest == null)
                {
                    Logger.Error("Failed to get current app manifest.");
                    return false;
                }

                int currentBuildId = Convert.ToInt32(manifest?["AppState"]?["buildid"] ?? 0);
                if (currentBuildId == 0)
                {
                    Logger.Error("Current build ID is 0. Cannot check for updates.");
                    return false;
                }

                Logger.Debug("BetaTag: {0}", CurrentApp.BetaTag);

                Logger.Debug("Checking latest build info for {0}...", CurrentApp.ID);
                var appData = await GetAppManifestData();
                if (appData == null)
                {
                    Logger.Error("Failed to get latest app manifest data.");
                    return false;
                }

                var latestVersionBuildId = Convert.ToInt32(
                    appData?["data"]?[CurrentApp.ID.ToString()]?["depots"]?["branches"]?[CurrentApp.BetaTag ?? "public"]?[
                        "buildid"] ?? 0);
                if (latestVersionBuildId == 0)
                {
                    Logger.Error("Latest build ID is 0. Cannot check for updates.");
                    return false;
                }

                Logger.Info("Checked updates for {0} - current build is {1} - latest build is {2}", CurrentApp.ID,
                    currentBuildId, latestVersionBuildId);
                return latestVersionBuildId != currentBuildId;
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred while checking for updates: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// Reads appmanifest_&lt;AppID&gt;.acf under WorkingDirectory/&lt;AppID&gt;/steamapps,
        /// which is based on the app ID even when InstallDir is set to something else, and returns
        /// an empty object on any failure.
        /// </summary>
        public JObject GetCurrentAppManifest()
        {
            string appManifestPath = Path.Combine(WorkingDirectory!, CurrentApp!.ID.ToString(), "steamapps",
                $"appmanifest_{CurrentApp.ID}.acf");
            if (!File.Exists(appManifestPath))
            {
                Logger.Error("App manifest file not found: {0}", appManifestPath);
                return new JObject();
            }

            try
            {
                // The manifest is in SteamCMD's key-value text format, so JSONifySteamCMDOutput
                // rewrites it as JSON before parsing.
                return (JObject)JsonConvert.DeserializeObject(JSONifySteamCMDOutput(File.ReadAllText(appManifestPath)))!;
            }
            catch (Exception ex)
            {
                Logger.Error("Error reading or parsing app manifest file: {0}. Exception: {1}", appManifestPath,
                    ex.Message);
                return new JObject();
            }
        }


        /// <summary>
        /// Queries the info API for CurrentApp up to three times, one second apart, and returns the
        /// parsed object only when its "status" is "success"; otherwise it returns null.
        /// </summary>
        public async Task<JObject?> GetAppManifestData()
        {
            if (CurrentApp == null) throw new InvalidOperationException("CurrentApp hasn't been set!");
            using HttpClient client = new HttpClient();
            var SteamCMDAPI = $"{SteamCMDAPIURI}{CurrentApp.ID}";
            client.DefaultRequestHeaders.Clear();
            // Clears the default headers and sends a fixed user-agent string with each request.
            client.DefaultRequestHeaders.Add("user-agent", "CaldaNix-AMP-SteamCMDPlugin");
            string? result = null;
            JObject? info = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    result = await client.GetStringAsync(SteamCMDAPI).ConfigureAwait(false);
                    Logger.Debug("Got response from {0} - {1}", SteamCMDAPI, result);
                    info = JsonConvert.DeserializeObject<JObject>(result);
                    if (!string.IsNullOrWhiteSpace(result) && (string)info["status"] == "success")
                    {
                        return info;
                    }
                    else
                    {
                        Logger.Error("Failed to get response from {0} - {1}", SteamCMDAPI, result);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to get response from {0} - {1}", SteamCMDAPI, ex.Message);
                }

                // The delay also runs after the third failure, just before null is returned.
                await Task.Delay(1000);
            }

            return null;
        }

        /// <summary>
        /// Turns key-value text into JSON through a series of regex rewrites:
        /// "appid"&lt;tab&gt;"90" becomes "appid":&lt;tab&gt;"90", with a comma added unless the
        /// next line closes the block.
        /// </summary>
        public static string JSONifySteamCMDOutput(string Input)
        {
            string inp = Input;
            // Drops a leading "CPID: <number>" line so the parse begins at the first key.
            if (inp.StartsWith("CPID"))
            {
                inp = inp.RegexReplace("^CPID: \\d+\\s+(.+)", "$1", RegexOptions.Singleline);
            }

            // When the text holds an "AppID" line after a closing brace, keeps only the block that
            // follows it and drops the rest.
            inp = inp.RegexReplace(".+\\n}\\r?\\nAppID.+?\\r?\\n(.+?\\n}).+", "$1",
                RegexOptions.Singleline);
            // Remove comments
            inp = inp.RegexReplace("\\s*\\/\\/.+$", "", RegexOptions.Multiline);

            // Puts a colon after the first quoted token on each line, turning it into a JSON key;
            // a block name followed by a line break becomes "Name": with its block opening on the
            // next line.
            inp = inp.RegexReplace("^(\\s*)(\"[\\w\\d-_\\.]+?\")(\\r?\\n|\\s)", "$1$2:$3", RegexOptions.Multiline);

            // Add commas
            inp = inp.RegexReplace("\"\\r?\\n", "\",\r\n", RegexOptions.Multiline);

            // Fix incorrect placement of commas
            inp = inp.RegexReplace("}(\\r?\\n^\\s*\")", "},$1", RegexOptions.Multiline);

            // Fix commas in blocks of KV data
            inp = inp.RegexReplace(",(\\r?\\n\\s*})", "$1", RegexOptions.Multiline);

            // Escape escape characters
            inp = inp.RegexReplace(@"\\", @"\\", RegexOptions.Multiline);
            // Add enclosing {
            inp = $"{{\n{inp}}}";

            // Backslashes have been doubled, so Windows paths such as C:\games stay valid JSON
            // strings.
            return inp;
        }

        /// <summary>
        /// Releases the last SteamCMD process and the Steam Guard timer source.
        /// </summary>
        public void Dispose()
        {
            proc?.Dispose();
            cancellationTokenSource?.Dispose();
        }
    }
}
