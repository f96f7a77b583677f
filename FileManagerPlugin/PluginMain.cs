/*
 * Hooks the file manager into the host: the constructor loads the setting store and keeps the
 * injected services, Init builds the WebMethods object that serves the API, and Dispose hands off
 * to it, so Init must run first.
 */
using ModuleShared;
using System;
using System.Collections.Generic;

namespace FileManagerPlugin
{
    public sealed class PluginMain : AMPPlugin, IDisposable
    {
        private readonly ILogger _log;
        private readonly IPlatformInfo _platform;
        private readonly IRunningTasksManager _tasks;
        private readonly IVirtualDirectoryService _vds;
        private readonly FileManagerSettingStore _settings;
        private WebMethods _webMethods;

        public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager tasks,
            IVirtualDirectoryService vds)
        {
            _log = log;
            _platform = platform;
            _tasks = tasks;
            _vds = vds;
            _settings = config.Load<FileManagerSettingStore>(true);
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            // The same object is returned to the host and kept, so that Dispose can release it
            // later.
            APIMethods = _webMethods = new WebMethods(_settings, _tasks, _platform.OS, _log, _vds);
        }

        /// <summary>
        /// The host is given only the one setting store loaded in the constructor.
        /// </summary>
        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(_settings);

        public void Dispose() => _webMethods.Dispose();
    }
}
