using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ModuleShared;
using System.Reflection;

namespace MinecraftModule
{
    //The main module class var, this is the initial nexus between our module and AMP.
    public sealed class ModuleMain : AppModule,IDisposable, IDefaultScheduleProvider
    {

        /// <summary>
        /// Assigned only in InitAsync, so RefreshVersionListsAsync checks it for null before use.
        /// </summary>
        private MinecraftApp app;

        // ###########  The config variables ###########
        public ILogger Log { get; private set; }                            // Gives us access to the logging output from the module
        public MCConfig Settings { get; private set; }                       // The group of our configs that AMP can edit
        public IConfigSerializer Config { get; private set; }               // The de/serializer

        // ###########  The Method Port variables ###########
        public IPlatformInfo CurrentPlatform { get; private set; }          // This contains a refrence to Environment.OS, which is a AMP's version of Environment
        public UpdateManager Updates { get; private set; }                  // This contains the main updating methods
        public IRunningTasksManager Tasks { get; private set; }             // This tells us what processes are running
        public IPluginMessagePusher Messages { get; private set; }
        /// <summary>
        /// Serialises every read-modify-write of server.properties. Game_SettingModified and
        /// SaveMinecraftServerSettings both take it, and C# locks are re-entrant, so the nested
        /// call on the same thread does not deadlock.
        /// </summary>
        private readonly object _minecraftServerSettingsLock = new object();
        /// <summary>
        /// Rebuilt from disk on every load, so it only holds keys the file already had plus
        /// whatever the current update adds.
        /// </summary>
        private Dictionary<string, string> MinecraftServerSettings = new Dictionary<string, string>();
        private const string MinecraftServerConfigFile = "server.properties";
        /// <summary>
        /// Changing any of these nodes resets ServerJAR to "[Autoselect]", because the previously
        /// chosen jar may no longer match.
        /// </summary>
        private static readonly string[] _jarResetSettings = new[]
        {
            "MinecraftModule.Minecraft.ServerType",
            "MinecraftModule.Minecraft.FTBModpack",
            "MinecraftModule.Minecraft.FTBModpackNew",
            "MinecraftModule.Minecraft.FabricMCVersion",
            "MinecraftModule.Minecraft.FabricLoaderVersion",
            "MinecraftModule.Minecraft.FabricInstallerVersion"
        };
        /// <summary>
        /// When __ENT_NOWRITEGAMESETTINGS is set, a full overwrite only writes these network keys
        /// and leaves every other game key as it is in the file.
        /// </summary>
        private readonly string[] legacymig_OnlyWriteNetSettings = { "max-players", "server-ip", "server-port", "server-portv6" };

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IPluginMessagePusher messages )
        {

            Log = log;
            // Settings are loaded here, before InitAsync subscribes any handlers, so loading
            // raises no file writes.
            Settings = config.Load<MCConfig>("");
            Config = config;
            CurrentPlatform = currentPlatform;
            Tasks = taskManager;
            Messages = messages;
        }

        public override Task<(IApplicationWrapper app, WebMethodsBase webMethods)> InitAsync()
        {
            Settings.SettingModified += Game_SettingModified;
            // Every setting change is persisted. This handler runs after Game_SettingModified, so
            // changes that handler cascades are saved as well.
            Settings.SettingModified += (_, _) => Config.Save(Settings);

            Updates = new UpdateManager(Log, Settings,  Tasks, CurrentPlatform.OS);

            PluginManager pluginManager = new PluginManager(Settings, Log);
            // Discovery runs in the background, so InstalledPlugins may be partial or empty until
            // it finishes.
            _ = Task.Run(pluginManager.DiscoverPlugins);

            app = new(this);
            // Must come after app is constructed, because the callback writes installer output
            // into the app console.
            Updates.OutputReceived = (data) => app.InjectOutput("Installer", data);
         
            WebMethods webMethods = new(pluginManager, Tasks, Log, app);
            // Runs before the version check finishes, so defaults here come from whatever version
            // lists are already cached. PostInitAsync applies them again once fresh lists arrive.
            Settings.ApplySelectionDefaults(this.app);
            Config.Save(Settings);
            return Task.FromResult<(IApplicationWrapper app, WebMethodsBase webMethods)>((this.app, webMethods));
        }

        public override async Task PostInitAsync()
        {
            // Fire-and-forget, so startup does not wait on network version checks. Any exception
            // is lost with the discarded task.
            _ = Task.Run(async () =>
            {
                await Updates.CheckForMinecraftUpdates();
                Settings.ApplySelectionDefaults(this.app);
                Config.Save(Settings);
            });
        }
        public IEnumerable<DefaultScheduleSpec> GetDefaultSchedules()
        {
            // Fires at minute 0 of every hour, every day and every month. Ranges are zero-based:
            // hours 0-23, days 0-6, months 0-11.
            yield return new DefaultScheduleSpec
            {
                Name = "Hourly Backup",
                Description = "Enable to back up the server every hour.",
                MatchMinutes = new[] { 0 },
                MatchHours = Enumerable.Range(0, 24).ToArray(),
                MatchDays = Enumerable.Range(0, 7).ToArray(),
                MatchMonths = Enumerable.Range(0, 12).ToArray(),
                Tasks = new[]
                {
                    new ScheduleEntryDefinition
                    {
                        // A new Guid is made on each enumeration, so two calls produce entries
                        // with different ids.
                        Id = Guid.NewGuid(),
                        TaskMethodName = "Event.LocalFileBackupPlugin.TakeBackup",
                        ParameterMapping = new Dictionary<string, string>
                        {
                            ["Local"] = "true",
                            ["S3"] = "false",
                            ["Sticky"] = "false",
                            ["DirtyOnly"] = "false",
                            ["BackupWhileRunning"] = "true"
                        },
                        EnabledState = ScheduleEnabledState.Enabled
                    }
                }
            };
        }

        public async Task RefreshVersionListsAsync(bool force)
        {
            try
            {
                await Updates.CheckForMinecraftUpdates(force);
                // Can be reached from a setting change before InitAsync has created the app. In
                // that case the versions are refreshed but no lists are pushed.
                if (app == null)
                {
                    return;
                }

                Settings.ApplySelectionDefaults(app);
                Config.Save(Settings);

                // Only the version fields for the current server type get refreshed lists.
                foreach (string fieldName in Updates.VersionSettingFields(Settings.Minecraft.ServerType))
                {
                    var field = typeof(MCConfig.MinecraftSettings).GetField(fieldName);
                    var selectionItems = field?.GetCustomAttribute<StringSelectionSourceAttribute>()?.GetSelectionItems(Settings.Minecraft, app);
                    if (field is null || selectionItems is null)
                    {
                        continue;
                    }

                    // An empty list would blank the dropdown. Keeping the current value as the
                    // only key preserves the selection and shows a hint instead.
                    if (selectionItems.Count == 0)
                    {
                        string currentValue = field.GetValue(Settings.Minecraft)?.ToString() ?? "";
                        selectionItems = new Dictionary<string, string> { [currentValue] = "No versions available - try Refresh list" };
                    }

                    // Pushed under the full node name so the frontend can replace that field's
                    // options.
                    Messages.Push("enumrefresh", ($"MinecraftModule.Minecraft.{fieldName}", selectionItems), 5);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to refresh version lists for the selected server type.");
                Log.WriteException(ex);
            }
        }

        private void Game_SettingModified(object sender, SettingModifiedEventArgs e)
        {
            // Without a node name there is nothing to match, and the server.properties sync below
            // is skipped as well.
            if (e.NodeName == null)
            {
                return;
            }

            // Creates a regex match to see if its one of our intended modified settings
            if (e.NodeName != null && (StringExtensions.IsMatch(e.NodeName, "\\.Specific\\w*Version$") || StringExtensions.IsMatch(e.NodeName, "\\.Fabric\\w*Version$")))
            {
                // Picking a specific or Fabric version implies SpecificVersion mode. The notify
                // call re-enters this handler with the ReleaseStream node, which matches neither
                // pattern, so it does not recurse.
                Settings.Minecraft.ReleaseStream = MCConfig.ReleaseStream.SpecificVersion; // Swaps the setting to specific version mode and triggers an update to be consumed
                Settings.NotifySettingModified(this, new SettingModifiedEventArgs(() => Settings.Minecraft.ReleaseStream));
                
            }
            if (e.NodeName != null && (StringExtensions.IsMatch(e.NodeName, @"\.Specific\w*Version$")
                || _jarResetSettings.Contains(e.NodeName)))
            {
                // Fabric version nodes only reach this branch when listed in _jarResetSettings.
                // Generic Specific*Version nodes always reset the jar.
                Settings.Minecraft.ServerJAR = "[Autoselect]";
                Settings.NotifySettingModified(this, new SettingModifiedEventArgs(() => Settings.Minecraft.ServerJAR));
            }

            if (e.NodeName == "MinecraftModule.Minecraft.ServerType")
            {
                // Runs off-thread so this handler does not block on network refreshes.
                _ = Task.Run(() => RefreshVersionListsAsync(false));
            }

            // We need to force remove any -jar ect as its our job to assemble that argument string.
            if (e.NodeName == "MinecraftModule.Java.CustomOpts")
            {
               
                // Strips heap sizes (e.g. "-Xmx4G "), any "-jar x.jar", "nogui" and "java ",
                // case-insensitively. For example, "java -Xms1G -Dfoo" becomes "-Dfoo".
                string customOpts = Settings.Java.CustomOpts ?? "";
                var pattern = "-Xm[sx]\\d+[mg]\\s?|\\s?-jar .+?\\.jar ?|nogui|java\\s";
                customOpts = StringExtensions.RegexReplace(customOpts, pattern, "", RegexOptions.IgnoreCase);
                // Only writing back when the value changed stops the re-raised event from looping
                // forever. The second pass finds nothing left to strip, pushes the stored value and
                // syncs the file, so this pass stops here rather than push the unstripped text last.
                if(customOpts != Settings.Java.CustomOpts)
                {
                    Settings.Java.CustomOpts = customOpts;
                    Settings.NotifySettingModified(this, new SettingModifiedEventArgs(() => Settings.Java.CustomOpts));
                    return;
                }

            }

            if (e.NodeName != null && e.NewValue != null)
            {
                // The push still goes out for unknown nodes. The warning is only diagnostic.
                if (!Settings.IsKnownSettingNode(e.NodeName))
                {
                    Log.Warning($"settingValueUpdate pushed for unknown node '{e.NodeName}'. Inform the developers to have this addressed.");
                }
                Messages.Push("settingValueUpdate", (e.NodeName, e.NewValue), client: $"Settings.{e.NodeName}");
            }

            // Also update Minecraft settings in file
            lock (_minecraftServerSettingsLock)
            {
                // Reloads from disk so edits made to the file outside the panel are kept.
                LoadMinecraftServerSettings();

                // Only keys already present in server.properties are updated. A tagged setting
                // whose key is missing from the file is never added here.
                if (e.SettingInfo != null &&
                    ! String.IsNullOrEmpty( e.SettingInfo.Tag  ) &&
                    MinecraftServerSettings.ContainsKey(e.SettingInfo.Tag))
                {
                    string settingValue = e.NewValue?.ToString() ?? String.Empty;
                    // Needs to be separately handled,
                    // As bools save as capitalized True/False instead of lower true/false
                    // The Game expects exact casing
                    if (e.NewValue is bool)
                    {
                        settingValue = settingValue.ToLower();
                    }
                    else if ((e.NewValue?.GetType().IsEnum ?? false) && !e.NewValue.GetType().IsDefined(typeof(WriteAsStringAttribute), false))
                    {
                        // Enums are written as their numeric value, e.g. an enum member with value
                        // 2 is written as "2", unless the enum is marked WriteAsString, which keeps
                        // the member name (e.g. "lz4").
                        settingValue = Convert.ChangeType(e.NewValue, Enum.GetUnderlyingType(e.NewValue.GetType())).ToString();
                    }

                    MinecraftServerSettings[e.SettingInfo.Tag] = settingValue ?? String.Empty;
                }

                // Writes on every setting change, even unrelated ones, which also re-sorts the
                // file.
                SaveMinecraftServerSettings(Reload: false);
            }
        }
        private void LoadMinecraftServerSettings()
        {
            MinecraftServerSettings = new Dictionary<string, string>();

            string currentConfigPath = Path.Combine(Settings.Minecraft.ServerPath, MinecraftServerConfigFile);

            // A missing file leaves the dictionary empty, so a later save writes only the keys set
            // in that call.
            if (!File.Exists(currentConfigPath))
            {
                return;
            }

            IEnumerable<string> configLines;

            try
            {
                configLines = File.ReadLines(currentConfigPath);

            }
            catch (Exception e)
            {
                Log.Error($"Unable to read existing Minecraft server settings: {e.Message}");
                Log.WriteException(e);
                return;
            }

            foreach (string line in configLines)
            {
                // Comment lines are dropped, so saving rewrites the file without them.
                if (line.StartsWith('#'))
                {
                    continue;
                }
                // Splits only on the first '=', so values containing '=' stay whole. Lines with no
                // '=' are dropped.
                string[] configLine = line.Split(new char[] { '=' }, 2);
                if (configLine.Length == 2)
                {
                    MinecraftServerSettings[configLine[0]] = configLine[1];
                }
            }

        }

        /// <summary>
        /// Writes server.properties. With Reload the file is read first; Game_SettingModified
        /// passes false so the change it has just made is kept. With OverwriteAll every tagged
        /// setting is written; without it only what is on disk is normalised and re-written, plus
        /// the v6 port.
        /// </summary>
        public void SaveMinecraftServerSettings(bool OverwriteAll = false, bool Reload = true)
        {
            lock (_minecraftServerSettingsLock)
            {
                if (Reload)
                {
                    LoadMinecraftServerSettings();
                }

                if (OverwriteAll)
                {
                    IEnumerable<KeyValuePair<string, object>> taggedValues = Settings.Sections.SelectMany(s => s.Value.GetTaggedValues(showHidden: false, serializableOnly: true));

                    foreach (KeyValuePair<string, object> kvp in taggedValues)
                    {
                        if (kvp.Value == null)
                        {
                            continue;
                        }

                        string settingValue = kvp.Value.ToString();

                        // Needs to be separately handled,
                        // As bools save as capitalized True/False instead of lower true/false
                        // The Game expects exact casing
                        if (kvp.Value is bool)
                        {
                            settingValue = kvp.Value.ToString().ToLower();
                        }
                        else if (kvp.Value.GetType().IsEnum && !kvp.Value.GetType().IsDefined(typeof(WriteAsStringAttribute), false))
                        {
                            settingValue = Convert.ChangeType(kvp.Value, Enum.GetUnderlyingType(kvp.Value.GetType())).ToString();
                        }

                        if (settingValue != null)
                        {
                            // Legacy mode: only the network keys are written from the panel, and
                            // other game keys keep their file values.
                            if (Settings.Minecraft.__ENT_NOWRITEGAMESETTINGS)
                            {
                                if (legacymig_OnlyWriteNetSettings.Contains(kvp.Key))
                                    MinecraftServerSettings[kvp.Key] = settingValue;
                            }
                            else
                            {
                                MinecraftServerSettings[kvp.Key] = settingValue;
                            }
                        }
                            
                    }
                }
                // Inject a portv6 arg based on portv4 number
                if (MinecraftServerSettings.ContainsKey("server-port"))
                {
                    // The v6 port is always the v4 PortNumber + 1, e.g. 25565 gives 25566,
                    // overriding any file value. It is only added when server-port exists.
                    MinecraftServerSettings["server-portv6"] = (Settings.Minecraft.PortNumber + 1).ToString();
                }


                // Keys are sorted so output is deterministic. Original line order and comments are
                // lost.
                string[] settingsLines = MinecraftServerSettings.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Key + "=" + kvp.Value).ToArray();

                string configFilePath = Path.Combine(Settings.Minecraft.ServerPath, MinecraftServerConfigFile);

                try
                {
                    // Blocks until the write finishes so the lock covers it. A failure is logged
                    // as an error.
                    File.WriteAllLinesAsync(configFilePath, settingsLines).UnwrapTask();
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to write Minecraft config file: {e.Message}");
                }
            }
        }


        public override bool HasFrontendContent => true;

        public override IEnumerable<SettingStore> SettingStores
        {
            get
            {
                yield return Settings;
            }
        }


        public void Dispose()
        {
            app?.Dispose();
        }
    }
}
