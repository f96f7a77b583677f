using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ModuleShared;

namespace MinecraftModule
{
    /// <summary>
    /// The module's web calls: the "Refresh list" inline action and the server plug-in calls.
    /// </summary>
    public class WebMethods : WebMethodsBase
    {
        private readonly PluginManager plugins;
        private readonly IRunningTasksManager tasks;
        private readonly ILogger log;
        private readonly MinecraftApp app;

        public WebMethods(PluginManager plugins, IRunningTasksManager tasks, ILogger log, MinecraftApp app)
        {
            this.plugins = plugins;
            this.tasks = tasks;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        public Task RefreshVersionLists() => app.Module.RefreshVersionListsAsync(true);

        [JSONMethod]
        public List<PluginManager.PluginEntry> GetInstalledPlugins() => plugins.InstalledPlugins;

        /// <summary>
        /// Looks the plug-in up in the catalogue and downloads its jar into the plugins folder as
        /// a running task.
        /// </summary>
        [JSONMethod]
        public async Task<ActionResult> InstallPlugin(int id)
        {
            var plugin = await PluginManager.GetPluginInfo(id);
            if (plugin == null)
                return ActionResult.FailureReason($"Plugin {id} was not found.");
            plugin.installedVersion = plugin.version.id;
            plugin.PluginFilename = plugins.ProposePluginFilename(plugin);
            Directory.CreateDirectory(plugins.PluginBasePath);
            log.Activity($"Installing plugin {plugin.name} ({plugin.PluginFilename})");
            var task = tasks.CreateTask("Installing plugin", plugin.name);
            if (!await Utilities.DownloadFileWithProgressAsync(plugin.DownloadURL, plugin.PluginFilename, task))
                return ActionResult.FailureReason($"Unable to download plugin {plugin.name}.");
            // Replaces an installed version, deleting its jar unless the download overwrote it.
            var installed = plugins.InstalledPlugins.Find(p => p.id == id);
            if (installed != null && Path.GetFileName(installed.PluginFilename) != Path.GetFileName(plugin.PluginFilename))
                plugins.RemovePlugin(id);
            plugins.InstalledPlugins.Remove(installed);
            plugins.AddInstalledPlugin(plugin);
            return ActionResult.Success;
        }

        [JSONMethod]
        public ActionResult RemovePlugin(int id) => plugins.RemovePlugin(id) ? ActionResult.Success : ActionResult.FailureReason($"Plugin {id} could not be removed.");
    }
}
