/*
 * Runs the steamcmd plugin end to end with the steamcmd.sh copied from the test output folder into
 * a per-test temporary directory. The constructor builds a PluginMain using that directory as its
 * config folder, calls Init, and takes the Steamcmdhelper feature and the single settings store.
 * Updates are started through UpdateAndInstallApplication and followed through
 * UpdateProgressChange events, RunningTasksManager task states and messages pushed by
 * PluginMessagePusher. Credentials and Steam Guard codes go through the web methods object that
 * Init returns. The process current directory and the static SteamCMDAPIURI are shared between
 * tests.
 */
using ModuleShared;
using steamcmdplugin;
using Xunit;
using static steamcmdplugin.Steamcmdhelper;

public class SteamcmdTests : IDisposable
{
	/// <summary>
	/// Each test gets its own temporary directory, used both as the ConfigSerializer folder and as
	/// the helper's working directory.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory().FullName;
	readonly RunningTasksManager tasks = new();
	readonly FeatureManager features = new();
	readonly PluginMessagePusher messages = new();
	readonly List<string> pushed = new();
	readonly PluginMain main;
	readonly WebMethodsBase api;
	readonly Steamcmdhelper helper;
	readonly SteamCMDSettings settings;

	public SteamcmdTests()
	{
		// Resets the process current directory, which the workshop test moves, so that the
		// relative "steamcmd.sh" below is found in the test output folder.
		Directory.SetCurrentDirectory(AppContext.BaseDirectory);
		messages.Pushed += (_, m) => { lock (pushed) pushed.Add(m.Message); };
		main = new PluginMain(new ConsoleLogger(), new ConfigSerializer(dir), new PlatformInfo(), tasks, features, messages, new InstanceInfo());
		main.Init(out api);
		helper = features.GetFeature<Steamcmdhelper>();
		settings = (SteamCMDSettings)main.SettingStores.Single();
		helper.WorkingDirectory = dir;
		File.Copy("steamcmd.sh", Path.Combine(dir, "steamcmd.sh"));
	}

	public void Dispose() => Directory.Delete(dir, true);

	void Call(string method, params object[] args) => api.GetType().GetMethod(method).Invoke(api, args);

	// Starts an update as another module does and waits for the helper's finished or error event.
	async Task<(RunningTask Task, UpdateProgressChangedEventArgs End, List<int> Progress)> Update(List<string> items = null)
	{
		var done = new TaskCompletionSource<UpdateProgressChangedEventArgs>();
		var progress = new List<int>();
		// Handlers stay attached, so a second Update in one test also fires the first one;
		// TrySetResult ignores any event after the first end.
		helper.UpdateProgressChange += (_, e) => { if (e.Finished || e.Error) done.TrySetResult(e); else progress.Add(e.Progress); };
		var task = helper.UpdateAndInstallApplication("app", "", items);
		var end = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
		// The end event can come before the RunningTask leaves Ready, so its state is polled for
		// up to 100 × 20 ms = 2 s.
		for (int i = 0; i < 100 && task.State == TaskState.Ready; i++) await Task.Delay(20);
		return (task, end, progress);
	}

	async Task<bool> WaitForPush(string message)
	{
		// Polls for up to 500 × 20 ms = 10 s, locking as the Pushed handler does.
		for (int i = 0; i < 500; i++) { lock (pushed) if (pushed.Contains(message)) return true; await Task.Delay(20); }
		return false;
	}

	[Fact]
	public void InitLoadsAppsAndRegistersHelper()
	{
		Assert.NotNull(helper);
		Assert.NotEmpty(helper.AppData);
	}

	[Fact]
	public async Task AnonymousUpdateRunsScriptShowsProgressAndWritesManifest()
	{
		settings.SteamUpdateSettings.KeepSteamCMDScripts = true;
		// Worked number: a throttle of 8 becomes "set_download_throttle 8192" in the script, which
		// is 8 × 1024.
		settings.SteamUpdateSettings.ThrottleDownloadSpeed = 8;
		helper.ForceWindowsDownload = true;
		helper.SetCurrentApp(90);
		var (task, end, progress) = await Update();
		Assert.True(end.Finished && !end.Error);
		Assert.Equal(TaskState.Completed, task.State);
		Assert.Equal(100, task.ProgressPercent);
		Assert.StartsWith("Downloading : 1000 MB@", task.Speed);
		Assert.Contains(50, progress);
		// KeepSteamCMDScripts leaves the generated steamscript.dat-* file in the working
		// directory, so its exact lines can be read back.
		Assert.Equal(new[] { "force_install_dir \"90\"", "login anonymous", "@sSteamCmdForcePlatformType windows", "set_download_throttle 8192", "app_set_config 90 mod cstrike", "app_update 90 validate", "quit" },
			File.ReadAllLines(Directory.GetFiles(dir, "steamscript.dat-*").Single()));
		Assert.Equal("90", File.ReadAllText(Path.Combine(dir, "90", "steam_appid.txt")).Trim());
		Assert.True(File.Exists(Path.Combine(dir, "90", "steamapps", "appmanifest_90.acf")));
		Assert.Empty(pushed);
	}

	[Fact]
	public async Task LoginAppWithoutCredentialsIsRefused()
	{
		helper.SetCurrentApp(233780);
		var task = helper.UpdateAndInstallApplication("Arma 3", "");
		for (int i = 0; i < 100 && task.State == TaskState.Ready; i++) await Task.Delay(20);
		Assert.Equal(TaskState.Killed, task.State);
		Assert.Equal("Steam login required", task.Reason);
		Assert.Equal(new[] { "steam_NoUsernamePassword" }, pushed);
		Assert.False(Directory.Exists(Path.Combine(dir, "233780")));
	}

	/// <summary>
	/// Rows: a Steam Guard code of 123456 installs; an empty code fails with steam_Bad2FA; a null
	/// code cancels the guard and fails; an empty password on app 4020 fails with
	/// steam_NoUsernamePassword and leaves the username anonymous.
	/// </summary>
	[Theory]
	[InlineData(233780, "pw", "123456", "steam_SteamGuardReq", false)]
	[InlineData(233780, "pw", "", "steam_Bad2FA", true)]
	[InlineData(233780, "pw", null, "steam_SteamGuardReq", true)]
	[InlineData(4020, "", null, "steam_NoUsernamePassword", true)]
	public async Task CredentialsAndSteamGuardThroughWebMethods(int app, string password, string code, string push, bool error)
	{
		Call("SteamUsernamePassword", "bob", password);
		helper.SetCurrentApp(app);
		// A good login is followed by a workshop chunk, which SteamCMD runs on the remembered login.
		var update = Update(error ? null : new() { "1" });
		if (password != "")
		{
			Assert.True(await WaitForPush("steam_SteamGuardReq"));
			if (code == null) Call("CancelSteamGuard"); else Call("SteamGuardCode", code);
		}
		var (task, end, _) = await update;
		Assert.Equal(error, end.Error);
		Assert.Equal(!error, File.Exists(Path.Combine(dir, app.ToString(), "steamapps", $"appmanifest_{app}.acf")));
		Assert.Contains(push, pushed);
		// The successful and cancelled rows both push steam_SteamGuardReq, so their task state is
		// not checked here.
		if (push != "steam_SteamGuardReq") Assert.Equal(TaskState.Killed, task.State);
		if (password == "") Assert.Equal("anonymous", helper.Username);
	}

	[Fact]
	public async Task UnknownAppFailsWithNoSubscription()
	{
		// Built here instead of chosen with SetCurrentApp; although it allows anonymous login, the
		// update is refused with the login message and the username stays empty.
		helper.CurrentApp = new AppInfo { ID = 1, AnonymousLogin = true };
		// The aborted update downloads none of the workshop items.
		var (task, end, _) = await Update(new() { "7" });
		Assert.True(end.Error);
		Assert.Equal(TaskState.Killed, task.State);
		Assert.Equal("Steam login required", task.Reason);
		Assert.Equal(new[] { "steam_NoUsernamePassword" }, pushed);
		Assert.Equal("", helper.Username);
		Assert.False(Directory.Exists(Path.Combine(dir, "1", "steamapps", "workshop")));

		// A logged-in account that lacks the app has no access.
		Call("SteamUsernamePassword", "bob", "pw");
		// The same helper now has a login; after the guard code, this update fails with
		// steam_NoAccess.
		var update = Update();
		Assert.True(await WaitForPush("steam_SteamGuardReq"));
		Call("SteamGuardCode", "123456");
		(task, end, _) = await update;
		Assert.True(end.Error);
		Assert.Contains("steam_NoAccess", pushed);
	}

	[Fact]
	public async Task FailedStateAfterUpdateIsRetried()
	{
		// A regular file where the install folder should be makes SteamCMD report state 0x606.
		string blocker = Path.Combine(dir, "90");
		File.WriteAllText(blocker, "");
		helper.SetCurrentApp(90);
		var (task, end, _) = await Update();
		Assert.True(end.Error);
		Assert.Equal((TaskState.Failed, "SteamCMD failed with exit code 8 (WriteToDiskFailure)"), (task.State, task.Reason));

		// Each retry runs SteamCMD again, up to the limit; the last one gives up.
		settings.SteamUpdateSettings.AutomaticallyRetryOnFailure = true;
		settings.SteamUpdateSettings.AutomaticRetryLimit = 2;
		// Clears earlier tasks, starts an update and polls for up to 10 s until no task is Ready,
		// then returns a copy of the list taken under the lock.
		async Task<List<RunningTask>> Run()
		{
			lock (tasks.Tasks) tasks.Tasks.Clear();
			helper.UpdateAndInstallApplication("app");
			for (int i = 0; i < 500; i++) { lock (tasks.Tasks) if (tasks.Tasks.All(t => t.State != TaskState.Ready)) break; await Task.Delay(20); }
			lock (tasks.Tasks) return tasks.Tasks.ToList();
		}
		var run = await Run();
		// A limit of 2 gives three tasks: the first run and two retries, with the last failing as
		// "Retry limit reached".
		Assert.Equal(new[] { "Updating app", "Updating app (Retry attempt 1 of 2)", "Updating app (Retry attempt 2 of 2)" }, run.Select(t => t.Description));
		Assert.Equal(new[] { task.Reason, task.Reason, "Retry limit reached" }, run.Select(t => t.Reason));
		Assert.All(run, t => Assert.Equal(TaskState.Failed, t.State));

		// The count starts again, and a retry that gets through installs the app.
		tasks.TaskChanged += (_, t) => { if (t.Description.EndsWith("(Retry attempt 1 of 2)") && File.Exists(blocker)) File.Delete(blocker); };
		run = await Run();
		// Exactly two tasks: the first run fails and the first retry, with its blocker gone,
		// completes, after which no retry is started.
		Assert.Equal(new[] { TaskState.Failed, TaskState.Completed }, run.Select(t => t.State));
		Assert.True(File.Exists(Path.Combine(blocker, "steam_appid.txt")));
	}

	[Fact]
	public async Task WorkshopItemsAreDownloadedAndLinked()
	{
		var ids = Enumerable.Range(1, 7).Select(i => i.ToString()).ToList();
		settings.SteamWorkshop.WorkshopItemIDs = ids;
		// A relative folder, as a setting may hold; the second chunk's sync lists the first chunk's links.
		Directory.SetCurrentDirectory(dir);
		helper.SteamWorkshopInstallDir = "mods";
		helper.SetCurrentApp(4020);
		var (task, end, _) = await Update();
		Assert.True(end.Finished);
		Assert.Equal(TaskState.Completed, task.State);
		// Each mods/<id> entry must be a link to that item's folder under app 4020's workshop
		// content.
		foreach (var id in ids)
			Assert.Equal(Path.Combine(dir, "4020", "steamapps", "workshop", "content", "4000", id), new DirectoryInfo(Path.Combine(dir, "mods", id)).LinkTarget);
	}

	[Fact]
	public async Task UpdateCheckComparesInstalledManifestWithLatest()
	{
		helper.SetCurrentApp(258550);
		var seen = new List<bool>();
		main.UpdateAvailable += (_, _) => seen.Add(true);
		main.UpdateNotAvailable += (_, _) => seen.Add(false);
		var methods = new[] { SteamCMDSettings.UpdateCheckMethod.ByBuildID, SteamCMDSettings.UpdateCheckMethod.ByTimestamp };
		// Without an installed manifest there is nothing to compare.
		foreach (var method in methods)
		{
			settings.SteamUpdateSettings.UpdateCheckMethod = method;
			await main.CheckForUpdates();
		}
		Assert.Equal(new[] { false, false }, seen);
		await Update();
		// The installed manifest's buildid and LastUpdated are the values that the served latest
		// data is compared against.
		var state = helper.GetCurrentAppManifest()["AppState"];
		long build = (long)state["buildid"], updated = (long)state["LastUpdated"];

		var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		probe.Start();
		string url = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		using var listener = new System.Net.HttpListener();
		listener.Prefixes.Add(url);
		listener.Start();
		// Static, so each update check for 258550 goes to this local listener, which must see a
		// request for /258550.
		Steamcmdhelper.SteamCMDAPIURI = url;
		seen.Clear();
		// Build ids: the same build is no update, another is. Timestamps: only a newer one is.
		foreach (var (method, latest) in new[] { (methods[0], $"\"buildid\":{build}"), (methods[0], $"\"buildid\":{build - 1}"), (methods[1], $"\"timeupdated\":{updated + 60}"), (methods[1], $"\"timeupdated\":{updated - 60}") })
		{
			settings.SteamUpdateSettings.UpdateCheckMethod = method;
			var check = main.CheckForUpdates();
			var c = await listener.GetContextAsync();
			Assert.Equal("/258550", c.Request.Url.AbsolutePath);
			// Doubled braces are escapes in the interpolated string; the body nests the latest
			// value under data, 258550, depots, branches, public.
			await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"{{\"status\":\"success\",\"data\":{{\"258550\":{{\"depots\":{{\"branches\":{{\"public\":{{{latest}}}}}}}}}}}}}"));
			c.Response.Close();
			await check;
		}
		Assert.Equal(new[] { false, true, true, false }, seen);
	}
}
