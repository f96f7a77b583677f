/*
 * Hosts the SteamCMD plugin. The constructor stores the injected services and loads the settings.
 * Init then builds the helper, loads apps, exposes web methods and registers the helper as a
 * feature. A scheduled task raises one of two events based on the helper's update check. Init must
 * run before CheckForUpdates or Dispose, since both use the helper it creates.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace steamcmdplugin {
	public sealed class PluginMain : AMPPlugin, IDisposable {
		public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features, IPluginMessagePusher messages, IAMPInstanceInfo info) {
			tasks = taskManager;
			logger = log;
			platform = currentPlatform;
			this.features = features;
			this.messages = messages;
			this.info = info;
			this.settings = config.Load<SteamCMDSettings>(true);
		}

		private readonly IRunningTasksManager tasks;
		private readonly ILogger logger;
		private readonly IPlatformInfo platform;
		private readonly IFeatureManager features;
		private readonly IPluginMessagePusher messages;
		private readonly IAMPInstanceInfo info;
		private readonly SteamCMDSettings settings;

		private Steamcmdhelper helper;

		public override void Init(out WebMethodsBase APIMethods) {
			helper = new Steamcmdhelper(platform, info, tasks, logger, messages, settings);
			// Apps are loaded before the helper is handed to the web methods and the feature
			// manager.
			helper.LoadApps(info.IsShared);
			APIMethods = new WebMethods(tasks, logger, helper);
			features.RegisterFeature(helper);
		}

		[ScheduleableTask("Check for available updates via SteamCMD")]
		public async Task CheckForUpdates() {
			try {

				if (await helper.CheckForUpdates()) {
					this.UpdateAvailable?.Invoke(this, EventArgs.Empty);
				} else {
					this.UpdateNotAvailable?.Invoke(this, EventArgs.Empty);
				}


			} catch (Exception e) {
				// Exceptions from the update check are logged and not rethrown, so neither event
				// fires when the check fails.
				logger.WriteException(e);
			}
		}

		[ScheduleableEvent("An update is available via SteamCMD")]
		public event EventHandler<EventArgs> UpdateAvailable;

		[ScheduleableEvent("An update is NOT available via SteamCMD")]
		public event EventHandler<EventArgs> UpdateNotAvailable;

		/// <summary>
		/// Exposes the single settings instance loaded in the constructor.
		/// </summary>
		public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(settings);

		public override bool HasFrontendContent => true;

		public void Dispose() {
			helper.Dispose();
		}
	}
}
