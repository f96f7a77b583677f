using ModuleShared;
using steamcmdplugin;
using Xunit;
using static steamcmdplugin.Steamcmdhelper;

public class SteamcmdTests : IDisposable
{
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
		helper.UpdateProgressChange += (_, e) => { if (e.Finished || e.Error) done.TrySetResult(e); else progress.Add(e.Progress); };
		var task = helper.UpdateAndInstallApplication("app", "", items);
		var end = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
		for (int i = 0; i < 100 && task.State == TaskState.Ready; i++) await Task.Delay(20);
		return (task, end, progress);
	}

	async Task<bool> WaitForPush(string message)
	{
		for (int i = 0; i < 500; i++) { lock (pushed) if (pushed.Contains(message)) return true; await Task.Delay(20); }
		return false;
	}

	[Fact]
	public void InitLoadsAppsAndRegistersHelper()
	{
		Assert.NotNull(helper);
		Assert.Contains(helper.AppData, a => a.AnonymousLogin);
		Assert.Contains(helper.AppData, a => !a.AnonymousLogin);
		Assert.Contains(helper.AppData, a => a.ClientAppID != 0);
		helper.SetCurrentApp("Garry's Mod Dedicated Server");
		Assert.Equal(4000, helper.CurrentApp.ClientAppID);
		helper.SetCurrentApp(233780);
		Assert.False(helper.CurrentApp.AnonymousLogin);
	}

	[Fact]
	public async Task AnonymousUpdateRunsScriptShowsProgressAndWritesManifest()
	{
		settings.SteamUpdateSettings.KeepSteamCMDScripts = true;
		settings.SteamUpdateSettings.ThrottleDownloadSpeed = 8;
		helper.ForceWindowsDownload = true;
		helper.SetCurrentApp(90);
		var (task, end, progress) = await Update();
		Assert.True(end.Finished && !end.Error);
		Assert.Equal(TaskState.Completed, task.State);
		Assert.Equal(100, task.ProgressPercent);
		Assert.StartsWith("Downloading : 1000 MB@", task.Speed);
		Assert.Contains(50, progress);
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

	[Theory]
	[InlineData(233780, "pw", "123456", "steam_SteamGuardReq", false)]
	[InlineData(233780, "pw", "", "steam_Bad2FA", true)]
	[InlineData(233780, "pw", null, "steam_SteamGuardReq", true)]
	[InlineData(4020, "", null, "steam_NoUsernamePassword", true)]
	public async Task CredentialsAndSteamGuardThroughWebMethods(int app, string password, string code, string push, bool error)
	{
		Call("SteamUsernamePassword", "bob", password);
		helper.SetCurrentApp(app);
		var update = Update();
		if (password != "")
		{
			Assert.True(await WaitForPush("steam_SteamGuardReq"));
			if (code == null) Call("CancelSteamGuard"); else Call("SteamGuardCode", code);
		}
		var (task, end, _) = await update;
		Assert.Equal(error, end.Error);
		Assert.Equal(!error, File.Exists(Path.Combine(dir, app.ToString(), "steamapps", $"appmanifest_{app}.acf")));
		Assert.Contains(push, pushed);
		if (push != "steam_SteamGuardReq") Assert.Equal(TaskState.Killed, task.State);
		if (password == "") Assert.Equal("anonymous", helper.Username);
	}

	[Fact]
	public async Task UnknownAppFailsWithNoSubscription()
	{
		helper.CurrentApp = new AppInfo { ID = 1, AnonymousLogin = true };
		var (task, end, _) = await Update();
		Assert.True(end.Error);
		Assert.Equal(TaskState.Killed, task.State);
		Assert.Equal("Steam login required", task.Reason);
		Assert.Equal(new[] { "steam_NoUsernamePassword" }, pushed);
		Assert.Equal("", helper.Username);
	}

	[Fact]
	public async Task WorkshopItemsAreDownloadedAndLinked()
	{
		var ids = Enumerable.Range(1, 7).Select(i => i.ToString()).ToList();
		settings.SteamWorkshop.WorkshopItemIDs = ids;
		helper.SteamWorkshopInstallDir = Path.Combine(dir, "mods");
		helper.SetCurrentApp(4020);
		var (task, end, _) = await Update();
		Assert.True(end.Finished);
		Assert.Equal(TaskState.Completed, task.State);
		foreach (var id in ids)
			Assert.Equal(Path.Combine(dir, "4020", "steamapps", "workshop", "content", "4000", id), new DirectoryInfo(Path.Combine(dir, "mods", id)).LinkTarget);
	}

	[Fact]
	public async Task UpdateCheckReadsInstalledManifest()
	{
		helper.SetCurrentApp(258550);
		var seen = new List<bool>();
		main.UpdateAvailable += (_, _) => seen.Add(true);
		main.UpdateNotAvailable += (_, _) => seen.Add(false);
		foreach (var method in Enum.GetValues<SteamCMDSettings.UpdateCheckMethod>())
		{
			settings.SteamUpdateSettings.UpdateCheckMethod = method;
			await main.CheckForUpdates();
		}
		Assert.Equal(new[] { false, false }, seen);
		Assert.Empty(helper.GetCurrentAppManifest());
		await Update();
		var acf = File.ReadAllText(Path.Combine(dir, "258550", "steamapps", "appmanifest_258550.acf"));
		var state = helper.GetCurrentAppManifest()["AppState"];
		Assert.Equal("258550", (string)state["appid"]);
		Assert.Contains($"\"buildid\"\t\t\"{state["buildid"]}\"", acf);
		Assert.Contains($"\"LastUpdated\"\t\t\"{state["LastUpdated"]}\"", acf);
	}
}
