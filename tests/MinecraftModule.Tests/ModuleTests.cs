/*
 * Drives the module end to end through Instance against the local feed server. Each test writes
 * saved settings and files, runs Init, then acts through the web methods, Core.SetConfig or the
 * module itself. It checks the results in the settings object, the saved settings file,
 * server.properties, pushed messages and the log. Background refreshes are awaited with
 * Instance.Until before asserting on what they write.
 */
using LocalFileBackupPlugin;
using ModuleShared;
using Xunit;
using static MinecraftModule.MCConfig;

namespace MinecraftModule.Tests;

public class ModuleTests
{
    [Fact]
    public async Task InitLoadsSettingsDiscoversPluginsAndAppliesDefaults()
    {
        using var i = new Instance("MinecraftModule.Minecraft.ServerMOTD=Hello", "MinecraftModule.Minecraft.SpecificPaperVersion=1.20.6");
        Directory.CreateDirectory(i.Plugins);
        File.WriteAllText(Path.Combine(i.Plugins, "123-v4.jar"), "");
        File.WriteAllText(Path.Combine(i.Plugins, "own.jar"), "");
        File.WriteAllText(Path.Combine(i.Plugins, "Vault-v1.7.3.jar"), "");
        // The pause gives 123-v5.jar a later write time than 123-v4.jar, so "newest" is decided by
        // time.
        Thread.Sleep(20);
        File.WriteAllText(Path.Combine(i.Plugins, "123-v5.jar"), "");
        await i.Init();
        var mc = i.Module.Settings.Minecraft;
        Assert.Equal("Hello", mc.ServerMOTD);
        Assert.Equal("[Autoselect]", mc.ServerJAR);
        // SpecificVersion is filled in the background from the feed's latest release, 1.21.4. The
        // test waits until it reaches the saved file.
        await Instance.Until(() => File.ReadAllText(i.Kvp).Contains("MinecraftModule.Minecraft.SpecificVersion=1.21.4"));
        // A saved Paper version survives even though the feed's newest is 1.21.4.
        Assert.Equal("1.20.6", mc.SpecificPaperVersion);
        // 47.10.1 beats 47.2.0, so build numbers are compared numerically, not as text.
        Assert.Equal("1.20.1-47.10.1", mc.SpecificForgeVersion);
        Assert.Equal("7", mc.FTBModpackNew);
        await Instance.Until(() => i.Web.GetInstalledPlugins().Count == 3);
        var plugins = i.Web.GetInstalledPlugins();
        // Of two files of one id the newest one's version is recorded.
        Assert.Contains(plugins, p => p.id == 123 && p.name == "Essentials" && p.installedVersion == 5 && p.version.id == 9 && p.PluginFilename.EndsWith("123-v5.jar"));
        // Files without an id and version in their name get a negative id and the file name plus "
        // (External Plugin)".
        Assert.Contains(plugins, p => p.id < 0 && p.name == "own (External Plugin)");
        Assert.Contains(plugins, p => p.id < 0 && p.name == "Vault-v1.7.3 (External Plugin)");
        // Two discovery runs at once still list each file once.
        var manager = new PluginManager(i.Module.Settings, new ListLogger());
        await Task.WhenAll(manager.DiscoverPlugins(), manager.DiscoverPlugins());
        Assert.Equal(3, manager.InstalledPlugins.Count);
    }

    [Fact]
    public async Task RefreshListPushesTheServerTypesVersions()
    {
        using var i = new Instance("MinecraftModule.Minecraft.ServerType=Paper_Spigot");
        await i.Init();
        await i.Web.RefreshVersionLists();
        var (node, items) = i.Pushes("enumrefresh").Last();
        Assert.Equal("MinecraftModule.Minecraft.SpecificPaperVersion", node);
        // The feed lists 1.20.6 before 1.21.4, but the pushed choices are newest first.
        Assert.Equal(new[] { "1.21.4", "1.20.6" }, ((Dictionary<string, string>)items).Keys);
        Assert.Equal("1.21.4", i.Module.Settings.Minecraft.SpecificPaperVersion);

        // An empty list keeps the current value as the only entry.
        FeedServer.Shared.Pages["Paper/paper"] = """{"versions":[]}""";
        await i.Web.RefreshVersionLists();
        Assert.Equal(new Dictionary<string, string> { ["1.21.4"] = "No versions available - try Refresh list" }, (Dictionary<string, string>)i.Pushes("enumrefresh").Last().Value);
    }

    [Fact]
    public async Task SetConfigPushesSavesAndSyncsServerProperties()
    {
        using var i = new Instance();
        File.WriteAllLines(Path.Combine(i.Server, "server.properties"), new[] { "#comment", "motd=old", "pvp=false", "difficulty=0", "region-file-compression=deflate", "server-port=25565" });
        await i.Init();
        var core = i.Core;
        core.SetConfig("MinecraftModule.Minecraft.ServerMOTD", "Hi = there");
        core.SetConfig("MinecraftModule.Game.EnablePVPCombat", "True");
        core.SetConfig("MinecraftModule.Game.Difficulty", "Hard");
        core.SetConfig("MinecraftModule.Minecraft.RateLimt", "5");
        core.SetConfig("MinecraftModule.Minecraft.Compression", "LZ4");
        // The comment line is dropped, "Hard" becomes "3", the boolean and compression values are
        // written in lower case, and server-portv6 is added as server-port + 1 (25565 → 25566).
        // The rate limit setting adds no key here.
        Assert.Equal(new Dictionary<string, string> { ["difficulty"] = "3", ["motd"] = "Hi = there", ["pvp"] = "true", ["region-file-compression"] = "lz4", ["server-port"] = "25565", ["server-portv6"] = "25566" }, i.Properties());
        Assert.Contains(("MinecraftModule.Minecraft.ServerMOTD", (object)"Hi = there"), i.Pushes("settingValueUpdate"));
        // Settings with no server.properties key are still saved to the settings file.
        Assert.Contains("MinecraftModule.Minecraft.RateLimt=5", File.ReadAllLines(i.Kvp));
    }

    [Fact]
    public async Task SelectionSources()
    {
        // Builds a fake Java home outside the instance folder: a bin/java file plus a release file
        // whose JAVA_VERSION is read for the label.
        string home = Path.Combine(Path.GetTempPath(), "mcjdk" + Guid.NewGuid().ToString("N")), java = Path.Combine(home, "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(java));
        File.WriteAllText(java, "");
        File.WriteAllText(Path.Combine(home, "release"), "IMPLEMENTOR=\"x\"\nJAVA_VERSION=\"21.0.2\"\n");
        using var i = new Instance($"MinecraftModule.Java.CustomPath={java}");
        Directory.CreateDirectory(Path.Combine(i.Server, "world"));
        // Only a folder holding level.dat counts as a world, so "notaworld" is left out.
        File.WriteAllText(Path.Combine(i.Server, "world", "level.dat"), "");
        Directory.CreateDirectory(Path.Combine(i.Server, "notaworld"));
        File.WriteAllText(Path.Combine(i.Server, "paper.jar"), "");
        // An installer jar is left out of the server jar choices, and "[Autoselect]" always comes
        // first.
        File.WriteAllText(Path.Combine(i.Server, "forge-Installer.jar"), "");
        await i.Init();
        await i.Web.RefreshVersionLists();
        var core = i.Core;
        string[] Items(string node) => core.RefreshSettingValueList("MinecraftModule." + node).Keys.ToArray();
        Assert.Equal(new[] { "[Autoselect]", "paper.jar" }, Items("Minecraft.ServerJAR"));
        Assert.Equal(new[] { "world" }, Items("Minecraft.LevelName"));
        Assert.Equal(new[] { "survival", "creative", "adventure", "spectator" }, Items("Game.GameMode"));
        Assert.Contains("AMPLIFIED", Items("Minecraft.WorldType"));
        // Only "release" entries are listed, newest first by version: 1.10 sorts above 1.9,
        // although as text "1.9" would sort above "1.10".
        Assert.Equal(new[] { "1.21.4", "1.10", "1.9" }, Items("Minecraft.SpecificVersion"));
        // Builds from every game version are merged into one list, newest first.
        Assert.Equal(new[] { "1.20.1-47.10.1", "1.20.1-47.2.0", "1.9-12.16.1.1887" }, Items("Minecraft.SpecificForgeVersion"));
        Assert.Equal(new[] { "FTB Unleashed" }, Items("Minecraft.FTBModpack"));
        Assert.Equal("FTB StoneBlock", core.RefreshSettingValueList("MinecraftModule.Minecraft.FTBModpackNew").Single(p => p.Key == "7").Value);
        var javas = core.RefreshSettingValueList("MinecraftModule.Java.JavaVersion");
        Assert.Equal(java, javas.Keys.First());
        // Each Java is labelled with its home folder's name and the version from its release file.
        Assert.Equal(Path.GetFileName(home) + " (Java 21.0.2)", javas[java]);
        Assert.Equal(java, i.Module.Settings.Java.JavaVersion);
        // The fake Java home lives outside the instance folder, so Instance.Dispose does not
        // remove it.
        Directory.Delete(home, true);
    }

    [Fact]
    public async Task DefaultScheduleTakesABackup()
    {
        using var i = new Instance();
        await i.Init();
        var schedule = i.Module.GetDefaultSchedules().Single(s => s.Name == "Hourly Backup");
        // Minute 0 of each of the 24 hours, 7 days and 12 months, so the backup runs once an hour.
        Assert.Equal("0 24 7 12", $"{schedule.MatchMinutes.Single()} {schedule.MatchHours.Length} {schedule.MatchDays.Length} {schedule.MatchMonths.Length}");
        // Run each task as the host's RunSchedule does: "Event.<Part>.<Method>" with the mapping bound by name.
        var backup = new PluginMain(new ListLogger(), new PlatformInfo());
        string cwd = Directory.GetCurrentDirectory();
        // The backup writes relative to the working directory, so it is pointed at the instance
        // folder; the zip is expected under Backups there. The process-wide directory is restored
        // in finally.
        Directory.SetCurrentDirectory(i.Dir);
        try
        {
            foreach (var task in schedule.Tasks)
            {
                var name = task.TaskMethodName.Split('.');
                Assert.Equal(("Event", nameof(LocalFileBackupPlugin)), (name[0], name[1]));
                var method = typeof(PluginMain).GetMethod(name[2]);
                // Each parameter is looked up by name in ParameterMapping and converted to its
                // type; a missing name makes the lookup throw.
                method.Invoke(backup, method.GetParameters().Select(p => Convert.ChangeType(task.ParameterMapping[p.Name], p.ParameterType)).ToArray());
            }
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
        Assert.Single(Directory.GetFiles(Path.Combine(i.Dir, "Backups"), "*.zip"));
    }

    [Fact]
    public async Task PluginsInstallListAndRemove()
    {
        using var i = new Instance();
        Directory.CreateDirectory(i.Plugins);
        string discovered = Path.Combine(i.Plugins, "123-v4.jar");
        File.WriteAllText(discovered, "");
        await i.Init();
        await Instance.Until(() => i.Web.GetInstalledPlugins().Any(p => p.name == "Essentials"));

        Assert.True((await i.Web.InstallPlugin(555)).Status);
        // The jar is named from the resource id and the version id, "<id>-v<version>.jar", and
        // holds the download body.
        string jar = Path.Combine(i.Plugins, "555-v7.jar");
        Assert.Equal("JAR-CONTENT", File.ReadAllText(jar));
        Assert.Contains(i.Web.GetInstalledPlugins(), p => p.id == 555 && p.name == "WorldEdit" && p.installedVersion == 7);
        // The install runs as one tracked task that has completed by the time InstallPlugin
        // returns.
        Assert.Equal(TaskState.Completed, i.Tasks.Tasks.Single().State);
        // No page exists for 404, so the feed answers 404 and the install fails.
        Assert.False((await i.Web.InstallPlugin(404)).Status);

        // A newer version replaces the installed one and its jar; the same version keeps the jar it overwrote.
        FeedServer.Shared.Pages["spiget/resources/555"] = FeedServer.Shared.Pages["spiget/resources/555"].Replace("\"id\":7", "\"id\":8");
        Assert.True((await i.Web.InstallPlugin(555)).Status);
        Assert.True((await i.Web.InstallPlugin(555)).Status);
        Assert.False(File.Exists(jar));
        jar = Path.Combine(i.Plugins, "555-v8.jar");
        Assert.True(File.Exists(jar));
        Assert.Equal(8, i.Web.GetInstalledPlugins().Single(p => p.id == 555).installedVersion);

        // Removing deletes the jar, for an installed and for a discovered plug-in alike.
        Assert.True(i.Web.RemovePlugin(555).Status);
        Assert.True(i.Web.RemovePlugin(123).Status);
        Assert.False(File.Exists(jar) || File.Exists(discovered));
        Assert.Empty(i.Web.GetInstalledPlugins());
        // Removing a plug-in that is no longer listed fails.
        Assert.False(i.Web.RemovePlugin(555).Status);
    }

    [Fact]
    public async Task OverwriteAllWritesTaggedSettingsOrOnlyNetworkKeysInLegacyMode()
    {
        using var i = new Instance("MinecraftModule.Minecraft.PortNumber=30000", "MinecraftModule.Minecraft.ServerIPBinding=127.0.0.1");
        string file = Path.Combine(i.Server, "server.properties");
        File.WriteAllLines(file, new[] { "motd=keep", "max-players=1", "custom-key=x=y" });
        await i.Init();
        // With this flag set only some keys are written: max-players, server-ip and the ports,
        // with v6 as v4 + 1 (30000 → 30001). motd and the unknown custom-key are left as they
        // were.
        i.Module.Settings.Minecraft.__ENT_NOWRITEGAMESETTINGS = true;
        i.Module.SaveMinecraftServerSettings(true);
        Assert.Equal(new Dictionary<string, string> { ["custom-key"] = "x=y", ["max-players"] = "20", ["motd"] = "keep", ["server-ip"] = "127.0.0.1", ["server-port"] = "30000", ["server-portv6"] = "30001" }, i.Properties());

        i.Module.Settings.Minecraft.__ENT_NOWRITEGAMESETTINGS = false;
        i.Module.SaveMinecraftServerSettings(OverwriteAll: true);
        var all = i.Properties();
        // A full write replaces file values with the settings' defaults, but keeps keys the module
        // does not know.
        Assert.Equal((new MCConfig().Minecraft.ServerMOTD, "false", "1", "4", "deflate", "x=y"), (all["motd"], all["hardcore"], all["difficulty"], all["op-permission-level"], all["region-file-compression"], all["custom-key"]));
        // Keys are written in sorted order.
        Assert.Equal(all.Keys.Order(), all.Keys);

        // Without OverwriteAll only the file's keys are kept, and the v6 port only follows a v4 port.
        File.WriteAllLines(file, new[] { "motd=x" });
        i.Module.SaveMinecraftServerSettings();
        // The file had no server-port, so no server-portv6 is added either.
        Assert.Equal(new Dictionary<string, string> { ["motd"] = "x" }, i.Properties());
    }

    [Fact]
    public async Task SettingCascade()
    {
        using var i = new Instance("MinecraftModule.Minecraft.ServerJAR=custom.jar");
        await i.Init();
        await i.Web.RefreshVersionLists();
        var core = i.Core;
        var mc = i.Module.Settings.Minecraft;
        core.SetConfig("MinecraftModule.Minecraft.ServerMOTD", "x");
        // An unrelated setting leaves the release stream and the custom jar alone.
        Assert.Equal((ReleaseStream.Stable, "custom.jar"), (mc.ReleaseStream, mc.ServerJAR));
        core.SetConfig("MinecraftModule.Minecraft.SpecificPaperVersion", "1.20.6");
        // Choosing a specific Paper version switches the stream to SpecificVersion and resets the
        // jar to autoselect, pushing the jar change.
        Assert.Equal((ReleaseStream.SpecificVersion, "[Autoselect]"), (mc.ReleaseStream, mc.ServerJAR));
        Assert.Contains(i.Pushes("settingValueUpdate"), p => p.Node == "MinecraftModule.Minecraft.ServerJAR");
        // Set directly, with no cascade, so the Fabric change below can be seen resetting it
        // again.
        mc.ServerJAR = "custom.jar";
        core.SetConfig("MinecraftModule.Minecraft.FabricLoaderVersion", "0.16.9");
        Assert.Equal("[Autoselect]", mc.ServerJAR);
        Assert.Contains("MinecraftModule.Minecraft.ReleaseStream=SpecificVersion", File.ReadAllLines(i.Kvp));

        core.SetConfig("MinecraftModule.Java.CustomOpts", "java -XMX4G -Xms512m -Dfoo=1 -jar server.jar nogui");
        // Only the -D property survives: the java command, the memory flags and the -jar part are
        // removed.
        Assert.Equal("-Dfoo=1", i.Module.Settings.Java.CustomOpts);
        Assert.Equal("-Dfoo=1", i.Pushes("settingValueUpdate").Last(p => p.Node == "MinecraftModule.Java.CustomOpts").Value);

        core.SetConfig("MinecraftModule.Minecraft.ServerType", "Fabric");
        // A type change refreshes the three Fabric lists in the background; the test waits for all
        // three pushes.
        await Instance.Until(() => i.Pushes("enumrefresh").Count(p => p.Node.Contains(".Fabric")) == 3);
        // The game version marked stable false is left out.
        Assert.Equal(new[] { "1.21.4" }, ((Dictionary<string, string>)i.Pushes("enumrefresh").First(p => p.Node.EndsWith("FabricMCVersion")).Value).Keys);
    }

    [Fact]
    public async Task AFailingFeedKeepsItsListAndARecentCheckIsReused()
    {
        using var i = new Instance();
        await i.Init();
        await Instance.Until(() => File.ReadAllText(i.Kvp).Contains("MinecraftModule.Minecraft.SpecificVersion=1.21.4"));
        var u = i.Module.Updates;
        var server = FeedServer.Shared;
        server.Pages["Paper/paper"] = "{broken";
        server.Pages.TryRemove("Purpur/", out _);
        server.Pages.TryRemove("FTBNew/7", out _);
        server.Pages["FTBNew/8"] = """{"id":8,"name":"FTB Skies"}""";
        server.Pages["Fabric/loader"] = """[{"version":"0.17.0","stable":true}]""";
        // The lists were fetched moments ago, so this call keeps the old loader list instead of
        // fetching it.
        await i.Module.RefreshVersionListsAsync(false);
        Assert.Equal(new[] { "0.16.9" }, u.FabricLoaderVersions);
        await i.Web.RefreshVersionLists();
        // This refresh fetches again and picks up the new loader list.
        Assert.Equal(new[] { "0.17.0" }, u.FabricLoaderVersions);
        // The broken Paper answer and the missing Purpur feed keep their previous lists, newest
        // first.
        Assert.Equal("1.21.4,1.20.6 1.21.4,1.21.3", string.Join(",", u.PaperVersions) + " " + string.Join(",", u.PurpurVersions));
        // A populated pack is not fetched again; one whose fetch failed is.
        Assert.Equal(("FTB StoneBlock", "FTB Skies"), (u.ModpacksCache[7].Name, u.ModpacksCache[8].Name));
        var log = ((ListLogger)i.Module.Log).Lines;
        // Failures are logged with the path and the status code.
        Assert.Contains(log, l => l.Contains("Purpur/") && l.Contains("404"));
        Assert.Contains(log, l => l.Contains("Paper/paper"));
    }
}
