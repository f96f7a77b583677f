/*
 * Holds the plugin's saved configuration as a SettingStore with two section objects. One section
 * lists workshop item IDs, and the other holds the download and update options. Each field's
 * WebSetting attribute gives its label, category, order and description, and sometimes its units
 * or form type. StoreEncrypted and RequiresFeatures add per-field storage and licence
 * requirements. In the download section the Category and Order values run 0 through 8 with no gaps
 * or repeats, while the workshop list sits alone at 10.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;

namespace steamcmdplugin {
	public class SteamCMDSettings : SettingStore {
		/// <summary>
		/// The explicit integer values fix each choice to a number: ByTimestamp is 0 and ByBuildID,
		/// the default used below, is 1. Reordering the members would not change these numbers.
		/// </summary>
		public enum UpdateCheckMethod : int {
			[EnumDisplayName("By Timestamp")]
			ByTimestamp = 0,
			[EnumDisplayName("By Build ID")]
			ByBuildID = 1
		}

		[SettingsGroupName("Steam Workshop:share"), Description("Updates")]
		public class SteamWorkshopSettings : SettingSectionStore {
			[WebSetting(Name = "Steam workshop items", Category = 10, Order = 10, Description = "Item IDs for steam workshop items that should be downloaded/updated when the main application is updated")]
			public List<string> WorkshopItemIDs = new List<string>();
		}

		[SettingsGroupName("Steam Downloads:download"), Description("Updates")]
		public class SteamCMDUpdateSettings : SettingSectionStore {
			[WebSetting(Name = "Automatic retry count", Category = 3, Order = 3, Description = "How many times AMP should attempt to automatically retry failed updates if 'Automatically retry on failure' is enabled.", Units = "attempts")]
			public int AutomaticRetryLimit = 5;
			[WebSetting(Name = "Automatically retry on failure", Category = 2, Order = 2, Description = "Some applications require multiple attempts at an update to actually update correctly (notably those that use App ID 90). If enabled AMP will retry updates on certain error conditions that would normally indicate failure.")]
			public bool AutomaticallyRetryOnFailure = false;
			[WebSetting(Name = "Update check method", Category = 1, Order = 1, Description = "Which method AMP should use to check for application updates, by either comparing the build timestamps, or by comparing the build ID from the application manifest.")]
			public UpdateCheckMethod UpdateCheckMethod = UpdateCheckMethod.ByBuildID;
			[WebSetting(Name = "Throttle Downloads", Category = 4, Order = 4, Description = "Limits downloads to a given speed (In megabits/sec) to avoid disrupting other applications. 0 for unlimited.", Units = "MBits/sec")]
			public int ThrottleDownloadSpeed = 0;
			[WebSetting(Name = "Keep SteamCMD scripts", Category = 8, Order = 8, Description = "If enabled, AMP will keep the SteamCMD scripts it uses to update applications. This can be useful for debugging purposes.")]
			public bool KeepSteamCMDScripts = false;

			/// <summary>
			/// Stored encrypted, as is the account password below; the username is marked
			/// StoreEncrypted(false).
			/// </summary>
			[WebSetting(Name = "Beta Password", Category = 0, Order = 0, FormType = FormType.Password, Description = "The password to be used for participating in betas via SteamCMD if required.")]
			[StoreEncrypted(true)]
			public string SteamCMDBetaPassword = "";
			/// <summary>
			/// Has the same RequiresFeatures(LicenceFeatures.DownloadCredentials) requirement as
			/// the password field below.
			/// </summary>
			[WebSetting(Name = "Steam Username", Category = 6, Order = 6, FormType = FormType.Password, Description = "Pre-supplied username for SteamCMD. Must not have Steam Guard enabled.")]
			[StoreEncrypted(false)]
			[RequiresFeatures(LicenceFeatures.DownloadCredentials)]
			public string SteamUsername = "";
			[WebSetting(Name = "Steam Password", Category = 7, Order = 7, FormType = FormType.UserPassword, Description = "Pre-supplied password for SteamCMD")]
			[StoreEncrypted(true)]
			[RequiresFeatures(LicenceFeatures.DownloadCredentials)]
			public string SteamPassword = "";
			[WebSetting(Name = "Show download speed in bits", Category = 5, Order = 5, Description = "If enabled, download speeds will be shown in bits per second instead of bytes.")]
			public bool ShowDownloadSpeedInBits = true;
		}

		/// <summary>
		/// Both sections are created inline, so a newly constructed store never has a null section.
		/// </summary>
		public SteamWorkshopSettings SteamWorkshop = new SteamWorkshopSettings();
		public SteamCMDUpdateSettings SteamUpdateSettings = new SteamCMDUpdateSettings();
	}
}
