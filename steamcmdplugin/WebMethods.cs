/*
 * Exposes the plugin's JSON web methods. Three of them require the
 * Core.AppManagement.UpdateApplication permission and pass Steam credentials and Steam Guard
 * actions straight to the shared Steamcmdhelper. A fourth, with no permission attribute, forwards
 * workshop browse queries through a proxy this class owns and releases in Dispose.
 */
using ModuleShared;

namespace steamcmdplugin {
	class WebMethods : WebMethodsBase, IDisposable {
		private readonly IRunningTasksManager taskMgr;
		private readonly ILogger log;
		private readonly Steamcmdhelper helper;
		private readonly WorkshopBrowserProxy proxy = new WorkshopBrowserProxy();


		public WebMethods(IRunningTasksManager taskMgr, ILogger log, Steamcmdhelper helper) {
			this.taskMgr = taskMgr;
			this.log = log;
			this.helper = helper;
		}

		[JSONMethod]
		[RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
		public void SteamUsernamePassword(string username, string password) {
			// Both values are passed to the helper as given, with no validation, so empty strings
			// go through unchanged.
			helper.Username = username;
			helper.Password = password;
		}

		[JSONMethod]
		[RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
		public void SteamGuardCode(string code) {
			helper.SendSteamGuardCode(code);
		}

		[JSONMethod]
		[RequiresPermissions(new string[] { "Core.AppManagement.UpdateApplication" })]
		public void CancelSteamGuard() {
			helper.CancelSteamGuard();
		}

		[JSONMethod]
		public Task<string> BrowseWorkshop(string QueryString) => proxy.Browse(QueryString);

		public void Dispose() => proxy.Dispose();

	}
}
