/*
 * Holds the persisted settings for a Minecraft server module as one root store with four sections:
 * Java and memory, server and startup, gameplay, and limits and sleep. A fifth object holds store
 * integration values, and the enums the fields use are declared alongside. Field initializers are
 * the values a new config starts with. Attributes on each field drive how it is offered for
 * editing: WebSetting for the label and category, ProvisionSetting for provisioning defaults, and
 * StringSelectionSource or InlineAction for dropdowns and their refresh buttons. Those attributes
 * name methods and settings through nameof, so renaming a referenced member fails at compile time
 * instead of breaking the link silently.
 */
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;

namespace MinecraftModule
{
    [Description("Minecraft")]
    public partial class MCConfig : SettingStore
    {
        /// <summary>
        /// Each section is a separate object so it can be serialized and shown as its own settings
        /// group. These instances must never be set to null, because ApplySelectionDefaults and the
        /// selection sources dereference Java and Minecraft without a check.
        /// </summary>
        public JavaSettings Java = new JavaSettings();
        /// <summary>
        /// Server identity, network and version choices live here, together with the JAR and world
        /// pickers. Most of its dropdown sources are static members of MCConfig, and each is named
        /// through nameof.
        /// </summary>
        public MinecraftSettings Minecraft = new MinecraftSettings();
        /// <summary>
        /// Gameplay section. Its GameMode default is built from the GameModes enum and lowercased.
        /// </summary>
        public GameSettings Game = new GameSettings();
        /// <summary>
        /// Sleep mode, jar hash approval, player cap and neighbour-update limits are grouped in
        /// this section.
        /// </summary>
        public LimitsSettings Limits = new LimitsSettings();

        /// <summary>
        /// None of StoreConfig's fields carry WebSetting or ProvisionSetting attributes, so none of
        /// them get a label or provisioning default from this class.
        /// </summary>
        public StoreConfig Stores = new StoreConfig();

        /// <summary>
        /// Settings for locating Java and sizing its heap. The heap limits are only honoured when
        /// container memory limits are not in use.
        /// </summary>
        [Serializable]
        [Description("Minecraft")]
        [SettingsGroupName("Java and Memory:memory_alt")]
        public class JavaSettings : SettingSectionStore
        {
            /// <summary>
            /// Only the path text is stored. Nothing in this class checks that the file exists or
            /// is executable.
            /// </summary>
            [Description("Full path to the java executable (java/java.exe) if it's in a non-standard location.")]
            public string CustomPath = "";

            /// <summary>
            /// The cast to PlatformFeatures combines flag bits and limits this setting to platforms
            /// with those features. The value stays opaque here and should be changed only through
            /// named flags.
            /// </summary>
            [WebSetting("Use container memory limits", "If enabled, AMP will automatically adjust the minimum and maximum heap size (memory usage) based on the containers memory limit. Disable this setting if you want to manually control Xms and Xmx.", false, Tags = "RAM,Xms,Xmx,Heap,Memory,Allocation")]
            [PlatformFeatures((PlatformFeatures)9)]
            public bool UseContainerMemoryLimits = true;

            /// <summary>
            /// The default is 1024 MB, with a 256 MB minimum below. Nothing in this class enforces
            /// Min &lt; Max, so saving 512 for both, or a larger minimum, goes through unchecked.
            /// </summary>
            [ProvisionSetting("Maximum Java heap size (Megabytes)", null, 1024)]
            [WebSetting("Memory Limit (MB)", "Java's maximum heap size. Must be greater than the minimum heap size.", Units = "MB", Tags = "RAM,Xmx,Xms")]
            public int MaxHeapSizeMB = 1024;
            /// <summary>
            /// The provisioning default and the field initializer are both 256, so a provisioned
            /// instance and a freshly created config start from the same minimum heap.
            /// </summary>
            [ProvisionSetting("Minimum Java heap size (Megabytes)", null, 256)]
            [WebSetting("Memory pre-allocation (MB)", "Java's minimum heap size. Must be lower than the maximum heap size.", Units = "MB", Tags = "RAM,Xms,Heap")]
            public int MinHeapSizeMB = 256;

            /// <summary>
            /// With the default false, the status percentage uses MaxHeapSizeMB as 100%, according
            /// to the description. With a 1024 MB heap, 512 MB in use reads as 50%.
            /// </summary>
            [WebSetting("Use system RAM as total", "By default the 100% mark on the Status tab is based on the Maximum Java Heap Size. Turning this setting on uses the total system memory instead.", true)]
            public bool UseSystemRAMAsTotal = false;

            /// <summary>
            /// The text is meant for the Java command line, not the server. AdditionalOpts is the
            /// field for server arguments. The Textarea widget allows the value to span several
            /// lines.
            /// </summary>
            [ProvisionSetting("Additional java options", null, "")]
            [WebSetting("Additional java options", "Extra arguments to pass to Java in addition to the default AMP uses for a given server type", WidgetType = "Textarea", Tags = "Flags,Arguments,Args,Aikar")]
            public string CustomOpts = "";

            /// <summary>
            /// This returns null when the app is not a MinecraftApp. The selection attribute then
            /// has no values to offer, and ApplySelectionDefaults falls back to an empty string.
            /// </summary>
            static IDictionary<string, string> JavaVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.GetJavaVersions();
            /// <summary>
            /// The inline action's SettingName is assembled from nameof parts into
            /// "MinecraftModule.Java.JavaVersion", so it tracks renames of the module, section or
            /// field. The dropdown values come from JavaVersionSelectionSource.
            /// </summary>
            [WebSetting("Java Version", "Which version of Java the server should be started with for server types that rely on Java")]
            [StringSelectionSource(typeof(JavaSettings), nameof(JavaVersionSelectionSource))]
            [InlineAction(nameof(Core), nameof(Core.RefreshSettingValueList), "Scan for Java Installs", SettingName = $"{nameof(MinecraftModule)}.{nameof(MCConfig.Java)}.{nameof(MCConfig.Java.JavaVersion)}", Confirm = false)]
            public string JavaVersion = "";
        }

        /// <summary>
        /// Server identity, network and server.properties values. VariableName is the
        /// server.properties key each field is written to.
        /// </summary>
        [Serializable]
        [Description("Minecraft")]
        [SettingsGroupName("Server and Startup:dns")]
        public class MinecraftSettings : SettingSectionStore
        {
            /// <summary>
            /// This field has no initializer, so it starts as false and the EULA check runs unless
            /// someone enables this.
            /// </summary>
            [WebSetting("Skip startup EULA check", "Skips checking if the EULA is accepted. Note you'll still need to accept the EULA if the server prompts for it during startup.")]
            public bool SkipEULACheck;

            /// <summary>
            /// The initializer is qualified with MCConfig because the field shares its name with
            /// the enum type. The default Stable is member 0. The Specific*Version fields below
            /// describe themselves as applying under the SpecificVersion stream.
            /// </summary>
            [WebSetting("Release Stream", "")]
            public ReleaseStream ReleaseStream = MCConfig.ReleaseStream.Stable;

            /// <summary>
            /// This is a relative path, resolved against the process working directory. The JAR and
            /// world scans both read it, so a change here changes what those dropdowns list.
            /// </summary>
            public string ServerPath = "./Minecraft/";

            /// <summary>
            /// With NoWriteIfFalse the flag is left out of the saved file while it is false.
            /// </summary>
            [NoWriteIfFalse]
            public bool __ENT_NOWRITEGAMESETTINGS;

            /// <summary>
            /// The value is stored as free text with no length or format check in this class.
            /// </summary>
            [WebSetting("MOTD", "Headline to show in the server list.", VariableName = "motd")]
            public string ServerMOTD = "Powered by AMP";

            /// <summary>
            /// The type name is qualified with MCConfig because the field has the same name as the
            /// enum. The inline action names its target with string literals rather than nameof, so
            /// a rename there is not caught by the compiler.
            /// </summary>
            [WebSetting("Server Type", "")]
            [InlineAction("Core", "UpdateApplication", "Download / Update")]
            public ServerType ServerType = MCConfig.ServerType.Official;

            /// <summary>
            /// Grouped under the Network category through Category. The default false writes
            /// prevent-proxy-connections as false.
            /// </summary>
            [WebSetting("Disallow proxied connections", "Tries to prevent players who are using proxies/VPNs from joining", VariableName = "prevent-proxy-connections", Category = "Network:lan")]
            public bool PreventProxy = false;
            /// <summary>
            /// Zero disables the limit, so the default adds no packet limit.
            /// </summary>
            [WebSetting("Rate Limit", "Sets the maximum amount of packets a user can send before getting kicked. Setting to 0 disables this feature.", Units = "packets", VariableName = "rate-limit", Category = "Network:lan")]
            public int RateLimt = 0;
            /// <summary>
            /// With the default false, online players stay in status responses.
            /// </summary>
            [WebSetting("Hide Online Players", "If enabled, the list of online players will not be included in server status requests", VariableName = "hide-online-players")]
            public bool HideOnlinePlayers = false;

            /// <summary>
            /// The default true is still written under its key even though, by the description,
            /// newer server versions no longer read it.
            /// </summary>
            [WebSetting("Allow Analytics", "If enabled, the Minecraft server will automatically send data back to Mojang. (Removed in 1.18 and newer)", VariableName = "snooper-enabled")]
            public bool AllowAnalytics = true;

            /// <summary>
            /// This only has meaning together with ResourcePackURL. The field itself is independent
            /// and is not checked against the URL.
            /// </summary>
            [WebSetting("Require Resource Pack", "If enabled, this requires the client have the specified resource pack before they connect.", VariableName = "require-resource-pack")]
            public bool RequireResourcePack = false;
            /// <summary>
            /// There is no VariableName, so this value has no server.properties key. It is a
            /// module-side behaviour flag.
            /// </summary>
            [WebSetting("Restart on errors", "Automatically restart the Minecraft server if the server (or a plugin) produces a 'severe' message")]
            public bool RestartOnSevere = false;
            /// <summary>
            /// Grouped under Performance. The default leaves JMX monitoring off.
            /// </summary>
            [WebSetting("Enable JMX monitoring", "Exposes server performance information via MBean", VariableName = "enable-jmx-monitoring", Category = "Performance:speed")]
            public bool EnableJMX = false;
            /// <summary>
            /// The default false means the server rejects transfer packets.
            /// </summary>
            [WebSetting("Accepts Transfers", "Allows servers to accept incoming transfers via a transfer packet.", VariableName = "accepts-transfers", Category = "Network:lan")]
            public bool AcceptsTransfers = false;
            /// <summary>
            /// The default deflate is written by its member name, which is already lowercase.
            /// </summary>
            [WebSetting("Region File Compression", "Changes the algorithm for the compression of chunks in regions. \"Deflate\" uses the old algorithm. \"LZ4\" uses less CPU, but more disk space", VariableName = "region-file-compression", Category = "Performance:speed")]
            public Compression Compression = Compression.deflate;

            /// <summary>
            /// The description says this requires server 1.21.9 or newer. The field is written
            /// whatever the version.
            /// </summary>
            [WebSetting("Enable Code of Conduct", "Show players the code of conduct files placed in the 'codeofconduct' subfolder of the server directory when they join. Requires 1.21.9 or newer.", VariableName = "enable-code-of-conduct")]
            public bool EnableCodeOfConduct = false;

            /// <summary>
            /// RelatedSetting links this format to TextFilteringConfig through nameof. By the
            /// description it has no effect while that config is blank.
            /// </summary>
            [WebSetting("Chat Filtering Format", "Which format the chat filtering credentials above are written in. Select whichever is appropriate for your provider. Has no effect while the credentials are blank.", VariableName = "text-filtering-version", Tags = "chat,filter,moderation", Category = "Security:key")]
            [RelatedSetting(nameof(TextFilteringConfig))]
            public TextFilteringVersions TextFilteringVersion = TextFilteringVersions.Original;

            /// <summary>
            /// By its description, enabling this with the other defaults left alone (TLS true,
            /// keystore path blank) makes the Minecraft server refuse to start. Enabling it
            /// therefore also needs a keystore or TLS turned off.
            /// </summary>
            [WebSetting("Enable Management Server", "Enables the Minecraft Server Management Protocol, a JSON-RPC API for administering the server. Requires 1.21.9 or newer. The access secret is generated by the Minecraft server itself and can be found in server.properties. If you enable this, either supply a TLS keystore or turn TLS off, otherwise the Minecraft server will refuse to start.", VariableName = "management-server-enabled", Tags = "MSMP,JSON-RPC,API", Category = "Management Server:admin_panel_settings")]
            public bool ManagementServerEnabled = false;

            /// <summary>
            /// The default localhost keeps the listener on the local machine unless this is
            /// changed.
            /// </summary>
            [WebSetting("Management Server Host", "Which address the management server should listen on. Leave as 'localhost' unless it must be reachable from another machine.", VariableName = "management-server-host", Category = "Management Server:admin_panel_settings")]
            public string ManagementServerHost = "localhost";

            /// <summary>
            /// Zero is the default and the port is not allocated automatically. The value written
            /// to server.properties stays 0 until someone sets it.
            /// </summary>
            [WebSetting("Management Server Port", "Which port the management server should listen on. AMP does not allocate this port automatically. You can assign a port using the pencil icon for the instance in ADS.", Units = "TCP", VariableName = "management-server-port", Category = "Management Server:admin_panel_settings")]
            public int ManagementServerPort = 0;

            /// <summary>
            /// Measured in seconds. The default 0 turns the heartbeat off, per the description.
            /// </summary>
            [WebSetting("Status Heartbeat Interval", "How often the management server sends a status heartbeat notification. Set to 0 to disable.", Units = "seconds", VariableName = "status-heartbeat-interval", Category = "Management Server:admin_panel_settings")]
            public int StatusHeartbeatInterval = 0;

            /// <summary>
            /// Kept as one comma-separated string. This class never splits or validates it.
            /// </summary>
            [WebSetting("Management Server Allowed Origins", "Comma separated list of origins permitted to make requests to the management server. Leave blank to allow any.", VariableName = "management-server-allowed-origins", Category = "Management Server:admin_panel_settings")]
            public string ManagementServerAllowedOrigins = "";

            /// <summary>
            /// RelatedSetting ties this flag to ManagementServerTLSKeystore, because TLS on
            /// requires a keystore path by the description.
            /// </summary>
            [WebSetting("Management Server TLS", "Whether the management server should require TLS. A keystore **must** also be supplied below - the Minecraft server refuses to start if TLS is enabled without one. Disabling this sends the access secret in plain text.", VariableName = "management-server-tls-enabled", Category = "Management Server:admin_panel_settings")]
            [RelatedSetting(nameof(ManagementServerTLSKeystore))]
            public bool ManagementServerTLSEnabled = true;

            /// <summary>
            /// A path to a PKCS12 file. Only the text is stored here.
            /// </summary>
            [WebSetting("Management Server TLS Keystore", "Path to the PKCS12 keystore file holding the certificate and private key used for TLS. Required whenever the management server and TLS are both enabled.", VariableName = "management-server-tls-keystore", Category = "Management Server:admin_panel_settings")]
            public string ManagementServerTLSKeystore = "";

            /// <summary>
            /// Paired with ManagementServerTLSKeystore. The Password widget type governs how the
            /// value is entered.
            /// </summary>
            [WebSetting("Management Server TLS Keystore Password", "Password for the TLS keystore file.", WidgetType = "Password", VariableName = "management-server-tls-keystore-password", Category = "Management Server:admin_panel_settings")]
            public string ManagementServerTLSKeystorePassword = "";

            /// <summary>
            /// The default is on. Per the description, only some server types report TPS.
            /// </summary>
            [WebSetting("Enable TPS Monitoring", "Available on selected server types", ServerStartOnly = false)]
            public bool EnableTPSMonitor = true;

            /// <summary>
            /// The tokens {JarFile} and {Memory} must appear exactly as written, braces included,
            /// to be recognised as placeholders.
            /// </summary>
            [WebSetting("Custom startup arguments", "For use only with the 'Custom' server type. Add {JarFile} to insert the selected jar file, and {Memory} for the selected memory limit", WidgetType = "Textarea")]
            public string CustomStartupString = "";

            /// <summary>
            /// Works as a pair with CustomNormalizerReplacement. Each incoming line is tested
            /// against this pattern.
            /// </summary>
            [WebSetting("Custom normalizer regex", "The regular expression to match all incoming lines against to normalize log entries.")]
            public string CustomNormalizerRegex = "";

            /// <summary>
            /// Used only for lines that the regex above matches, per its description.
            /// </summary>
            [WebSetting("Custom normalizer replacement", "What to replace line entries with if they match the above regex.")]
            public string CustomNormalizerReplacement = "";

            /// <summary>
            /// FTBModpack and FTBModpackNew share a display name but are filled from different
            /// sources: a list of strings versus a dictionary keyed by pack id.
            /// </summary>
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.FTBModpackSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            [WebSetting("FTB Modpack", "Which Feed The Beast modpack to use (If FTB is selected)")]
            public string FTBModpack = "";

            /// <summary>
            /// The description is the same as FTBModpack's. Only the selection source differs:
            /// NewFTBModpackSelectionSource instead of FTBModpackSelectionSource.
            /// </summary>
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.NewFTBModpackSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            [WebSetting("FTB Modpack", "Which Feed The Beast modpack to use (If FTB is selected)")]
            public string FTBModpackNew = "";

            /// <summary>
            /// This version pin is for the Official server type. Its list comes from
            /// MCVanillaVersionSelectionSource. Every version field in this run shares the
            /// WebMethods.RefreshVersionLists inline action.
            /// </summary>
            [WebSetting("Official Version", "When using the 'specific version' release stream, which version of Minecraft to use. Official server only.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.MCVanillaVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificVersion = "";

            /// <summary>
            /// Under the specific-version stream this picks which Spigot/CraftBukkit version is
            /// compiled, with values from SpigotVersionSelectionSource.
            /// </summary>
            [WebSetting("Spigot/CraftBukkit Version", "When using the 'specific version' release stream, which version of the Spigot/CraftBukkit server to compile and install.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.SpigotVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificSpigotVersion = "";

            /// <summary>
            /// Unlike most pins here, the description does not tie this to the specific-version
            /// stream. The values come from ForgeVersionSelectionSource.
            /// </summary>
            [WebSetting("Forge Version", "Which specific version of the ForgeMod server to download. Consider [supporting the developers](https://www.patreon.com/ForgeDevelopers) on Patreon!")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.ForgeVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificForgeVersion = "";

            /// <summary>
            /// Like the Forge pin, this is offered without a release-stream condition in its
            /// description. The values come from NeoForgeVersionSelectionSource.
            /// </summary>
            [WebSetting("NeoForge Version", "Which specific version of the NeoForge server to download.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.NeoForgeVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificNeoForgeVersion = "";

            /// <summary>
            /// The Sponge pin, which applies under the specific-version stream, with values from
            /// SpongeVersionSelectionSource.
            /// </summary>
            [WebSetting("Sponge Version", "When using the 'specific version' release stream, which version of the Sponge server to download.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.SpongeVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificSpongeVersion = "";

            /// <summary>
            /// The Paper pin, with values from PaperVersionSelectionSource. It relates to the
            /// Paper_Spigot server type, which is shown as Paper.
            /// </summary>
            [WebSetting("Paper Version", "When using the 'specific version' release stream, which version of the Paper server to download.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.PaperVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificPaperVersion = "";

            /// <summary>
            /// The Folia pin, which applies under the specific-version stream, with values from
            /// FoliaVersionSelectionSource.
            /// </summary>
            [WebSetting("Folia Version", "When using the 'specific version' release stream, which version of the Folia server to download.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.FoliaVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificFoliaVersion = "";

            /// <summary>
            /// The Velocity pin, with values from VelocityVersionSelectionSource. It relates to the
            /// VelocityProxy server type.
            /// </summary>
            [WebSetting("Velocity Version", "When using the 'specific version' release stream, which version of the Velocity server to download.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.VelocityVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificVelocityVersion = "";

            /// <summary>
            /// The Purpur pin, which applies under the specific-version stream, with values from
            /// PurpurVersionSelectionSource.
            /// </summary>
            [WebSetting("Purpur Version", "When using the 'specific version' release stream, which version of the Purpur server to download.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.PurpurVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string SpecificPurpurVersion = "";

            /// <summary>
            /// The first of three Fabric choices: the game version, then the loader, then the
            /// installer. Each has its own selection source.
            /// </summary>
            [WebSetting("Fabric Minecraft Version", "Which version of Minecraft you want to use Fabric for")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.FabricMCVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string FabricMCVersion = "";

            /// <summary>
            /// The Fabric loader version, which is chosen separately from the game version above.
            /// </summary>
            [WebSetting("Fabric Loader Version", "Which version of the Fabric loader to use.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.FabricLoaderVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string FabricLoaderVersion = "";

            /// <summary>
            /// The Fabric installer version, the third value needed to set up a Fabric server.
            /// </summary>
            [WebSetting("Fabric Installer Version", "Which version of the Fabric installer to use.")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.FabricInstallerVersionSelectionSource))]
            [InlineAction(nameof(MinecraftModule), nameof(WebMethods.RefreshVersionLists), "Refresh list")]
            public string FabricInstallerVersion = "";

            /// <summary>
            /// The extra arguments to StringSelectionSource change how the list is offered. The
            /// list always begins with "[Autoselect]", so a new config picks that entry by default.
            /// </summary>
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.JarSelectionSource), false, true)]
            [WebSetting("Server JAR", "Which jar file to use. [Autoselect] picks the default for the given server type.")]
            [InlineAction(nameof(Core), nameof(Core.RefreshSettingValueList), "Scan for new JARs", SettingName = $"{nameof(MinecraftModule)}.{nameof(MCConfig.Minecraft)}.{nameof(MCConfig.Minecraft.ServerJAR)}")]
            public string ServerJAR = "";

            [ProvisionSetting("IP Binding", "IPAddress", null, "Minecraft Server Address", null)]
            [WebSetting("Server IP Address", "Which IP address the Minecraft server should listen on. Leave blank to use any available interface.", true, VariableName = "server-ip", Category = "Network:lan")]
            public string ServerIPBinding = "0.0.0.0";

            /// <summary>
            /// This reserves one port starting at the game port. The default 25565 is also the
            /// provision default.
            /// </summary>
            [ProvisionSetting("Game Port", "TCPUDPPort", 25565)]
            [ReservedPortRange(1)]
            [WebSetting("Game Port", "Which port number the IP address should accept requests on.", true, VariableName = "server-port", Units = "TCP/UDP", Category = "Network:lan")]
            [RelatedSetting(nameof(ServerIPBinding))]
            public int PortNumber = 25565;

            /// <summary>
            /// Placed after the normal server arguments, per the description. Java and GC flags
            /// belong in Java.CustomOpts instead.
            /// </summary>
            [ProvisionSetting("Additional server arguments", null, "")]
            [WebSetting("Additional server arguments", "Extra arguments to append at the end of those normally given to the Minecraft server, useful for doing forced spigot/paper upgrades. Don't use this for Java/GC arguments.", WidgetType = "Textarea", Tags = "Flags,Arguments,Args,forceUpgrade")]
            public string AdditionalOpts = "";
            /// <summary>
            /// Filters console output on the module side. There is no VariableName, so nothing is
            /// written to server.properties.
            /// </summary>
            [WebSetting("Suppress Garbage", "Ignores garbage console output from the Minecraft server")]
            public bool SuppressGarbage = true;

            /// <summary>
            /// The default is true. The description limits the benefit to Linux.
            /// </summary>
            [WebSetting("Use Native Transport", "On Linux systems, improve network performance by using optimized packet sending/recieving (Recommended)", VariableName = "use-native-transport", Category = "Network:lan")]
            public bool UseNativeTransport = true;

            /// <summary>
            /// The setting text gives a range of 64 to 1500 bytes, but the field does not clamp the
            /// value.
            /// </summary>
            [WebSetting("Network Compression Threshold", "Packets below this size (in bytes) will be sent uncompresesd. Should not be lower than 64 or higher than 1500.", VariableName = "network-compression-threshold", Units = "bytes", Category = "Network:lan")]
            public int NetworkCompressionThreshold = 256;

            /// <summary>
            /// A percentage of the game's own default: 100 keeps that range unchanged, 200 doubles
            /// it, and 50 halves it.
            /// </summary>
            [WebSetting("Entity Broadcast Range", "Controls how close entities need to be before being sent to clients. Higher values means they'll be rendered from farther away. Expressed as a percentage of the default value.", VariableName = "entity-broadcast-range-percentage", Units = "%", Category = "Performance:speed")]
            public int EntityBroadcastRange = 100;

            /// <summary>
            /// The seed is a string and is written as-is under level-seed.
            /// </summary>
            [WebSetting("World Seed", "Seed value to use for the world generator.", VariableName = "level-seed")]
            public string WorldSeed = "CaldaNixPowered";

            /// <summary>
            /// ToString on an enum gives the member name, so the stored default is "DEFAULT" in
            /// upper case. GameMode, by contrast, is lowercased.
            /// </summary>
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.WorldTypesSelectionSource))]
            [WebSetting("World Type", "The type of terrain the server should generate.", VariableName = "level-type", WidgetType = "Combo")]
            public string WorldType = WorldTypes.DEFAULT.ToString();

            /// <summary>
            /// In chunks. The default is 10.
            /// </summary>
            [WebSetting("View Distance", "How far ahead clients can request chunk data. Higher values may degrade performance.", VariableName = "view-distance", Units = "chunks", Category = "Performance:speed")]
            public int ViewDistance = 10;

            /// <summary>
            /// Also in chunks with a default of 10. It is separate from ViewDistance, so the two
            /// can be set differently.
            /// </summary>
            [WebSetting("Simulation Distance", "How far away (in chunks) entities and blocks are updated. Higher values use more resources", VariableName = "simulation-distance", Units = "chunks", Category = "Performance:speed")]
            public int SimulationDistance = 10;

            /// <summary>
            /// Per the description, turning this off also disables the module's sleep mode, so it
            /// interacts with Limits.SleepMode.
            /// </summary>
            [WebSetting("Enable Status", "If disabled, servers will always appear 'offline' in the server list unless players connect. This will also disable AMPs sleep mode.", VariableName = "enable-status")]
            public bool EnableStatus = true;
            /// <summary>
            /// The default true is written under its key. The description points newer versions to
            /// a game rule instead.
            /// </summary>
            [WebSetting("Announce Player Achievements", "Whether or not to publicly announce when a player completes an achievement. (Removed in 1.12 and newer - use the announceAdvancements game rule)", VariableName = "announce-player-achievements")]
            public bool AnnouncePlayerAchievements = true;
            /// <summary>
            /// The inline action's SettingName resolves to "MinecraftModule.Minecraft.LevelName".
            /// The world list comes from WorldSelectionSource, and the Combo widget also allows
            /// typing a name.
            /// </summary>
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.WorldSelectionSource))]
            [WebSetting("Level Name", "Which world should the Minecraft server be started with.", VariableName = "level-name", WidgetType = "Combo")]
            [InlineAction(nameof(Core), nameof(Core.RefreshSettingValueList), "Scan for new worlds", SettingName = $"{nameof(MinecraftModule)}.{nameof(MCConfig.Minecraft)}.{nameof(MCConfig.Minecraft.LevelName)}")]
            public string LevelName = "world";
            /// <summary>
            /// The default of 29999984 is written as-is to max-world-size.
            /// </summary>
            [WebSetting("Maximum World Size", "", VariableName = "max-world-size")]
            public Int32 MaxWorldSize = 29999984;
            /// <summary>
            /// Only meaningful with the Flat world type, per the description. This class does not
            /// check that pairing.
            /// </summary>
            [WebSetting("World Generator Settings", "Controls how the world generator will build the world. Requires the 'Flat' world type to be set.", VariableName = "generator-settings")]
            public string WorldGenSettings = "";
            /// <summary>
            /// The default true keeps villages and similar structures generating.
            /// </summary>
            [WebSetting("Generate Structures", "Whether or not structures such as villages or mineshafts will be created", VariableName = "generate-structures")]
            public bool GenStructures = true;
            /// <summary>
            /// The default true is written under allow-nether. The description points newer
            /// versions to a game rule.
            /// </summary>
            [WebSetting("Enable 'The Nether'", "Whether or not 'The Nether' can be accessed via portals. (Removed in 1.21.9 and newer - use the allowEnteringNetherUsingPortals game rule)", VariableName = "allow-nether")]
            public bool EnableNether = true;

            /// <summary>
            /// The default is a JSON text component held in a C# string with escaped quotes. Any
            /// replacement must stay valid JSON.
            /// </summary>
            [WebSetting("Resource Pack Prompt", "The message shown to the user if they do not have the required resource pack when they are prompted for it. JSON formatted.", VariableName = "resource-pack-prompt")]
            public string ResourcePackPrompt = "{\"text\":\"A resource pack is required to connect to this server.\",\"color\":\"red\"}";
            /// <summary>
            /// The Placeholder is only an input hint and is not a default. The field starts empty.
            /// </summary>
            [WebSetting("Resource Pack URL", "URL of a resource pack .zip file that clients should download and use.", WidgetType = "URL", Placeholder = "https://example.org/resourcepack.zip", VariableName = "resource-pack")]
            public string ResourcePackURL = "";
            /// <summary>
            /// Meant to be the SHA1 of the file at ResourcePackURL. The two are not checked against
            /// each other here.
            /// </summary>
            [WebSetting("Resource Pack Hash", "A SHA1 Hash of the resource pack to be used in order to verify its integrity.", VariableName = "resource-pack-sha1")]
            public string ResourcePackSHA1 = "";
            /// <summary>
            /// The all-zero placeholder is only an input hint. The description says an ID is
            /// required alongside a URL on newer versions.
            /// </summary>
            [WebSetting("Resource Pack ID", "A UUID that uniquely identifies the resource pack. Required when a resource pack URL is set on 1.20.3 and newer.", Placeholder = "00000000-0000-0000-0000-000000000000", VariableName = "resource-pack-id")]
            public string ResourcePackID = "";

            /// <summary>
            /// The default true favours data safety over write speed, per the description.
            /// </summary>
            [WebSetting("Use Synchronous IO", "When enabled, offers better data protection in the event of a crash or power outage at the expense of slightly slower read/write times", VariableName = "sync-chunk-writes", Category = "Performance:speed")]
            public bool SyncChunkWrites = true;

            /// <summary>
            /// The Placeholder is an input hint. The field starts empty.
            /// </summary>
            [WebSetting("Bug Report Link", "URL that players are sent to by the 'Report Bug' option in the pause menu. Requires 1.21 or newer.", WidgetType = "URL", Placeholder = "https://example.org/bugs", VariableName = "bug-report-link")]
            public string BugReportLink = "";

            /// <summary>
            /// The default "vanilla" keeps the base data pack enabled for new worlds. Several names
            /// are separated by commas.
            /// </summary>
            [WebSetting("Initially Enabled Packs", "Comma separated list of data packs to enable when a new world is created. Requires 1.19.3 or newer.", Tags = "datapack,data pack", VariableName = "initial-enabled-packs")]
            public string InitialEnabledPacks = "vanilla";

            /// <summary>
            /// Comma separated like InitialEnabledPacks, and it starts empty.
            /// </summary>
            [WebSetting("Initially Disabled Packs", "Comma separated list of data packs to leave disabled when a new world is created. Requires 1.19.3 or newer.", Tags = "datapack,data pack", VariableName = "initial-disabled-packs")]
            public string InitialDisabledPacks = "";

            /// <summary>
            /// Written as online-mode, so switching this off writes online-mode false. That suits a
            /// server reached through a proxy.
            /// </summary>
            [WebSetting("Standalone Server", "Disable this setting if the server is connected to via a proxy such as Velocity or Bungeecord. Make sure the server is not accessible directly when disabled and can only be accessed via the proxy.", Tags = "online,online-mode", VariableName = "online-mode", Category = "Network:lan")]
            public bool StandaloneServer = true;

            /// <summary>
            /// The default true writes log-ips as true, so client addresses appear in logs.
            /// </summary>
            [WebSetting("Log IP Addresses", "Whether client IP addresses are written to the server console and log files. Requires 1.20.2 or newer.", Tags = "privacy,GDPR", VariableName = "log-ips", Category = "Security:key")]
            public bool LogIPs = true;

            /// <summary>
            /// Written as enforce-secure-profile. The default is true.
            /// </summary>
            [WebSetting("Enforce Secure Profile", "Only allow players that have a Mojang-signed public key to join. Requires 1.19 or newer.", Tags = "chat,signing", VariableName = "enforce-secure-profile", Category = "Security:key")]
            public bool EnforceSecureProfile = true;

            /// <summary>
            /// Stored as raw JSON text and written as-is. The Placeholder shows the expected keys,
            /// but it is only an input hint.
            /// </summary>
            [WebSetting("Chat Filtering Service", "Credentials for an external chat moderation service, as a JSON object (`apiServer`, `apiPath`, `scope`, `applicationId`, `tenantId` and more). Mojang built this for Realms and has never documented or published a service for it, so leave it blank unless a provider has given you a complete configuration. **A partial configuration stops the server booting** - Minecraft rejects it outright rather than ignoring it. Blank means no filtering.", WidgetType = "Textarea", Tags = "chat,profanity,realms,filter,moderation", VariableName = "text-filtering-config", Category = "Security:key", Placeholder = "{\"apiServer\":\"\",\"apiPath\":\"\",\"scope\":\"\",\"applicationId\":\"\",\"tenantId\":\"\"}")]
            public string TextFilteringConfig = "";
        }

        /// <summary>
        /// The group name is Sleep Mode, yet the class also holds hash whitelisting, max players
        /// and neighbour-update limits. Each of those fields sets its own Category where it
        /// differs.
        /// </summary>
        [Serializable]
        [Description("Minecraft")]
        [SettingsGroupName("Sleep Mode:bedtime")]
        public class LimitsSettings : SettingSectionStore
        {
            /// <summary>
            /// Works together with HashWhitelist and AutoWhitelistOfficial. The default false lets
            /// any jar run.
            /// </summary>
            [WebSetting("Require approved hash", "Only permit running Minecraft Server jars on the approved hash list.", Category = "Security:key")]
            public bool RequireApprovedHash = false;

            /// <summary>
            /// ServerStartOnly and ServerSleepOnly are both set false here. The default leaves the
            /// server awake after start.
            /// </summary>
            [WebSetting("Sleep On Start", "Puts the server to sleep immediately after starting if possible", ServerStartOnly = false, ServerSleepOnly = false)]
            public bool SleepOnStart = false;

            /// <summary>
            /// Measured in seconds, while SleepDelayMinutes and DozeDelay are in minutes. The
            /// default 0 keeps the game's own pause off so it does not overlap with sleep mode.
            /// </summary>
            [WebSetting("Pause when empty", "How long after the last player leaves before the Minecraft server pauses its own tick loop. Requires 1.21.2 or newer. Set to 0 to disable - leave it at 0 if AMP's sleep mode is in use.", Units = "seconds", VariableName = "pause-when-empty-seconds", ServerSleepOnly = false)]
            public int PauseWhenEmptySeconds = 0;

            /// <summary>
            /// The hidden advanced-sleep fields are only saved when they are set: true, non-zero or
            /// non-empty, according to their attributes.
            /// </summary>
            [NoWriteIfFalse]
            public bool UseAdvancedSleep = false;

            /// <summary>
            /// With NoWriteIfZero, the default 0 keeps this key out of the saved file.
            /// </summary>
            [NoWriteIfZero]
            public int AdvancedSleepPort = 0;

            /// <summary>
            /// Written as max-players and shown under Server and Startup through Category, even
            /// though it is declared in this section.
            /// </summary>
            [WebSetting("Max Players", "The maximum number of players on the server", VariableName = "max-players", Units = "players", Category = "Server and Startup:dns")]
            [ProvisionSetting("Maximum concurrent players", null, 8)]
            public int MaxPlayers = 20;

            /// <summary>
            /// The list is created non-null, so it can be appended to directly. A new config starts
            /// with no approved hashes.
            /// </summary>
            [WebSetting("Approved hash list", "Acceptable hashes for the Minecraft server jar.", ServerSleepOnly = false, Category = "Security:key")]
            public List<string> HashWhitelist = new List<string>();

            /// <summary>
            /// The default true adds official jars to HashWhitelist automatically, by the
            /// description.
            /// </summary>
            [WebSetting("Auto-add official to whitelist", "Automatically add official Minecraft server jars to the approved hash list.", ServerSleepOnly = false, Category = "Security:key")]
            public bool AutoWhitelistOfficial = true;

            /// <summary>
            /// On by default. The description notes some server types cannot use it.
            /// </summary>
            [WebSetting("Enable Sleep Mode", "Save resource consumption by stopping the Minecraft server when it's empty, and automatically restarting it when someone joins. Not available on certain server types.", ServerSleepOnly = false)]
            public bool SleepMode = true;

            /// <summary>
            /// Set explicitly to OnUserJoin because the enum's zero value is Never. An
            /// uninitialised value would mean the server never wakes on its own.
            /// </summary>
            [WebSetting("Wake from sleep", "When the server should wake from being in sleep mode", ServerSleepOnly = false)]
            public SleepWakeModes SleepWakeMode = SleepWakeModes.OnUserJoin;

            /// <summary>
            /// Shown to clients that connect while the server sleeps. The text is free-form.
            /// </summary>
            [WebSetting("Sleep Message", "The message shown to clients when they try to connect to the server while it's sleeping", ServerSleepOnly = false)]
            public string SleepMessage = "Server starting, please reconnect...";

            /// <summary>
            /// In minutes: the default 5 means 300 seconds of an empty server before it sleeps.
            /// </summary>
            [WebSetting("Sleep mode delay", "How many minutes to wait after the server is empty before entering sleep mode", Units = "minutes", ServerSleepOnly = false)]
            public int SleepDelayMinutes = 5;

            /// <summary>
            /// In minutes, and applies after a wake with no join. The default 2 sends the server
            /// back to sleep after 120 seconds.
            /// </summary>
            [WebSetting("Doze delay", "If the server is woken from sleep mode but nobody joins, how many minutes it should wait before going back to sleep", Units = "minutes", ServerSleepOnly = false)]
            public int DozeDelay = 2;

            /// <summary>
            /// A negative value disables the limit. The default is one million.
            /// </summary>
            [WebSetting("Max chained neighbour updates", "The maximum number of consecutive neighbours that can be updated before skipping them. Set to a negative number to disable.", VariableName = "max-chained-neighbor-updates", Category = "Performance:speed")]
            public int MaxChainedNeigbourUpdates = 1000000;

            /// <summary>
            /// With NoWriteIfEmpty, the default keeps this out of the saved file until a script is
            /// given.
            /// </summary>
            [NoWriteIfEmpty]
            public string AdvancedSleepManagementScript = "";
        }

        /// <summary>
        /// Gameplay section, with every field mapped to a server.properties key through
        /// VariableName.
        /// </summary>
        [Serializable]
        [Description("Minecraft")]
        [SettingsGroupName("Gameplay and Difficulty:joystick")]
        public class GameSettings : SettingSectionStore
        {
            /// <summary>
            /// The default false lets players keep the mode they had when they left.
            /// </summary>
            [WebSetting("Force Game Mode", "Force users to use the default game mode when they connect regardless of their state when they left", VariableName = "force-gamemode")]
            public bool ForceGameMode = false;

            /// <summary>
            /// The default is off.
            /// </summary>
            [WebSetting("Hardcore Mode", "Permanently ban players upon death.", VariableName = "hardcore")]
            public bool HardcoreMode = false;

            /// <summary>
            /// The default false disallows flight in survival.
            /// </summary>
            [WebSetting("Allow Flight", "Whether or not to allow players to use fly-hacks in survival mode.", VariableName = "allow-flight")]
            public bool AllowFlight = false;
            /// <summary>
            /// The default false is written under enable-command-block. The description points
            /// newer versions to a game rule.
            /// </summary>
            [WebSetting("Allow Command Blocks", "Whether or not command blocks are permitted in-game. (Removed in 1.21.9 and newer - use the enableCommandBlocks game rule)", VariableName = "enable-command-block")]
            public bool AllowCommandBlocks = false;

            /// <summary>
            /// In minutes, where 0 disables the kick. The default is 0.
            /// </summary>
            [WebSetting("Player idle timeout minutes", "How many minutes a player may stand idle/away before being kicked. (0 to disable)", Tags = "afk,kick", VariableName = "player-idle-timeout", Units = "minutes")]
            public int TimeoutMins = 0;

            /// <summary>
            /// Works together with EnforceWhitelist. Both default to off.
            /// </summary>
            [WebSetting("Use Whitelist", "Controls who can access the server.", VariableName = "white-list")]
            public bool Whitelist = false;

            /// <summary>
            /// Only matters while Whitelist is on. It acts when the whitelist is reloaded, per the
            /// description.
            /// </summary>
            [WebSetting("Enforce Whitelist", "Kick any online players that are not on the whitelist whenever it is reloaded.", VariableName = "enforce-whitelist")]
            public bool EnforceWhitelist = false;

            /// <summary>
            /// "Survival".ToLower() gives "survival", the lowercase form stored by default. The
            /// false argument to StringSelectionSource changes how the list is offered.
            /// </summary>
            [WebSetting("Game Mode", "The default game mode for players on the server", VariableName = "gamemode", WidgetType = "Combo")]
            [StringSelectionSource(typeof(MCConfig), nameof(MCConfig.GameModeSelectionSource), false)]
            public string GameMode = GameModes.Survival.ToString().ToLower();

            /// <summary>
            /// The enum value Easy is member 1 of Difficulty.
            /// </summary>
            [WebSetting("Difficulty", "How difficult the game is for players in survival mode", VariableName = "difficulty")]
            public Difficulty Difficulty = Difficulty.Easy;

            /// <summary>
            /// The enum's numeric values, 1 to 4, are the permission levels, so the members must
            /// keep their explicit numbers.
            /// </summary>
            [WebSetting("Op permission level", "What permissions 'opped' players have.", VariableName = "op-permission-level")]
            public OpPermissionLevels OpPermssions = OpPermissionLevels.StopServer;

            /// <summary>
            /// The default GameCommands has the value 2, so functions run with level 2 permissions.
            /// </summary>
            [WebSetting("Function permission level", "What permissions functions have when executed by in-game actions", VariableName = "function-permission-level")]
            public OpPermissionLevels FuncPermissions = OpPermissionLevels.GameCommands;

            /// <summary>
            /// A radius in blocks. The default is 16.
            /// </summary>
            [WebSetting("Spawn Protection Radius", "The radius around the spawn point that is protected.", VariableName = "spawn-protection", Units = "blocks")]
            public int SpawnProtectionRadius = 16;

            /// <summary>
            /// The default true is written as spawn-monsters. The description points newer versions
            /// to a game rule.
            /// </summary>
            [WebSetting("Allow Monsters", "Whether or not monsters (such as zombies and skeletons) spawn in-game. (Removed in 1.21.9 and newer - use the spawnMonsters game rule)", VariableName = "spawn-monsters")]
            public bool EnableMonsters = true;

            /// <summary>
            /// The description says newer versions removed this key. The field is still written
            /// under it.
            /// </summary>
            [WebSetting("Allow Animals", "Whether or not friendly animals (such as cows and pigs) spawn in-game. (Removed in 1.21.2 and newer)", VariableName = "spawn-animals")]
            public bool EnableAnimals = true;
            /// <summary>
            /// The same removal note applies as for EnableAnimals.
            /// </summary>
            [WebSetting("Allow NPCs", "Whether or not friendly mobs (such as villagers) spawn in-game. (Removed in 1.21.2 and newer)", VariableName = "spawn-npcs")]
            public bool EnableNPCs = true;

            /// <summary>
            /// The default true allows PvP. The description points newer versions to a game rule.
            /// </summary>
            [WebSetting("Allow Player v.s. Player combat (PvP)", "Control whether or not players may fight each other. (Removed in 1.21.9 and newer - use the pvp game rule)", VariableName = "pvp")]
            public bool EnablePVPCombat = true;

            /// <summary>
            /// The default true sends console command output to online operators.
            /// </summary>
            [WebSetting("Broadcast console output to ops", "Send the output of commands run from the console to all online operators.", VariableName = "broadcast-console-to-ops")]
            public bool BroadcastConsoleToOps = true;
            /// <summary>
            /// The RCON counterpart of BroadcastConsoleToOps, and also on by default.
            /// </summary>
            [WebSetting("Broadcast RCON output to ops", "Send the output of commands run via RCON to all online operators.", VariableName = "broadcast-rcon-to-ops")]
            public bool BroadcastRconToOps = true;

            /// <summary>
            /// In seconds. The default is 10.
            /// </summary>
            [WebSetting("Chat spam threshold", "How many seconds worth of chat a player may send before being kicked for spam. Requires 26.2 or newer.", Tags = "spam,kick", VariableName = "chat-spam-threshold-seconds", Units = "seconds")]
            public int ChatSpamThresholdSeconds = 10;

            /// <summary>
            /// Works like ChatSpamThresholdSeconds but applies to commands. The default is also 10
            /// seconds.
            /// </summary>
            [WebSetting("Command spam threshold", "How many seconds worth of commands a player may send before being kicked for spam. Requires 26.2 or newer.", Tags = "spam,kick", VariableName = "command-spam-threshold-seconds", Units = "seconds")]
            public int CommandSpamThresholdSeconds = 10;

            /// <summary>
            /// 60_000 ms is 60 seconds per tick before the watchdog stops the server.
            /// </summary>
            [WebSetting("Max tick time", "The maximum number of milliseconds a single tick may take before the server watchdog stops the server.", VariableName = "max-tick-time", Units = "ms")]
            public int MaxTickTime = 60_000;

            /// <summary>
            /// The default 256 is written under max-build-height. The description notes newer
            /// versions dropped the key.
            /// </summary>
            [WebSetting("Max build height", "The highest number of blocks above the ground that players may place blocks. (Removed in 1.17 and newer)", VariableName = "max-build-height", Units = "blocks", Tags = "height")]
            public int MaxBuildHeight = 256;
        }

        /// <summary>
        /// Unlike the other sections, this class has no Serializable attribute, and MCConfig holds
        /// no field of this type.
        /// </summary>
        [Description("External Services")]
        [SettingsGroupName("Weather Sync:partly_cloudy_day")]
        public class WeatherSyncSettings : SettingSectionStore
        {
            /// <summary>
            /// Per the description, weather updates hourly once this is on.
            /// </summary>
            [WebSetting("Sync Weather", "Whether or not to sync the weather to a real-world location. Updates hourly.")]
            public bool SyncWeather = false;

            /// <summary>
            /// The description says this needs the day/night cycle turned off through game rules.
            /// </summary>
            [WebSetting("Sync Time", "Whether or not to sync the game time to the real-world time. Requires that the day/night cycle is disabled in game-rules.")]
            public bool SyncTime = false;

            /// <summary>
            /// The Password widget type governs how the key is entered. The description marks it as
            /// required for weather sync.
            /// </summary>
            [WebSetting("Weather API Key", "API key for the weather service. Required for weather sync. See [openweathermap.org](https://openweathermap.org/) to obtain a key.", WidgetType = "Password")]
            public string OpenWeatherMapAPIKey = "";

            /// <summary>
            /// Free text such as a city, or a city and country code.
            /// </summary>
            [WebSetting("Weather Location", "The location to sync the weather to. Use a city name or a city name and country code (e.g. London, UK).")]
            public string WeatherLocation = "";
        }

        /// <summary>
        /// Marked Serializable like the other section classes, which differ from
        /// WeatherSyncSettings in this respect.
        /// </summary>
        [Serializable]
        public class StoreConfig : SettingSectionStore
        {
            /// <summary>
            /// The cast combines SupportedStores flag bits. Keep it as a flags value.
            /// </summary>
            public SupportedStores StoresSupported = (SupportedStores)30;

            /// <summary>
            /// Store-specific keys use the "Store.Key" form. The game id is kept as a string.
            /// </summary>
            public Dictionary<string, string> StoreSpecificSettings = new Dictionary<string, string> { { "CurseForge.GameId", "432" } };
        }

        /// <summary>
        /// WriteAsString saves the member name, for example "lz4", so renaming a member breaks
        /// configs that are already saved.
        /// </summary>
        [WriteAsString]
        public enum Compression
        {
            /// <summary>
            /// The first member has value 0, so default(Compression) is deflate, which matches the
            /// field default.
            /// </summary>
            [EnumDisplayName("Deflate")]
            deflate,
            /// <summary>
            /// Saved as "lz4" because of WriteAsString.
            /// </summary>
            [EnumDisplayName("LZ4")]
            lz4,
            /// <summary>
            /// Saved as "none".
            /// </summary>
            [EnumDisplayName("None")]
            none
        }
        /// <summary>
        /// The members are implicitly numbered 0 to 3. GameMode stores the lowercase name as a
        /// string rather than this enum.
        /// </summary>
        [Serializable]
        public enum GameModes { Survival, Creative, Adventure, Spectator }
        /// <summary>
        /// WorldType stores ToString of these members, so each stored value is the member name
        /// exactly as written, including its case.
        /// </summary>
        [Serializable]
        public enum WorldTypes
        {
            /// <summary>
            /// Stored as "DEFAULT" and shown as Standard.
            /// </summary>
            [EnumDisplayName("Standard")]
            DEFAULT,
            /// <summary>
            /// Stored as "FLAT". WorldGenSettings applies only with this type.
            /// </summary>
            [EnumDisplayName("Flat")]
            FLAT,
            /// <summary>
            /// Stored as "LARGEBIOMES", with no separator.
            /// </summary>
            [EnumDisplayName("Large Biomes")]
            LARGEBIOMES,
            /// <summary>
            /// Stored as "AMPLIFIED".
            /// </summary>
            [EnumDisplayName("Amplified")]
            AMPLIFIED,
            /// <summary>
            /// Stored as "CUSTOMIZED".
            /// </summary>
            [EnumDisplayName("Customized")]
            CUSTOMIZED,
            /// <summary>
            /// Lowercase, unlike the other members, and stored exactly as "biomesoplenty".
            /// </summary>
            [EnumDisplayName("Biomes O' Plenty (Modded Only)")]
            biomesoplenty
        }
        /// <summary>
        /// Implicit values run from Peaceful 0 to Hard 3. The Difficulty field picks Easy, which is
        /// 1.
        /// </summary>
        [Serializable]
        public enum Difficulty { Peaceful, Easy, Normal, Hard }
        /// <summary>
        /// The numbering starts at 1, so there is no member for 0. default(OpPermissionLevels) is
        /// therefore not a named member.
        /// </summary>
        [Serializable]
        public enum OpPermissionLevels
        {
            /// <summary>
            /// Level 1, the lowest named level.
            /// </summary>
            [EnumDisplayName("1: Bypass spawn protection")]
            BypassSpawn = 1,
            /// <summary>
            /// Level 2, the default for FuncPermissions.
            /// </summary>
            [EnumDisplayName("2: Change game settings")]
            GameCommands = 2,
            /// <summary>
            /// Level 3.
            /// </summary>
            [EnumDisplayName("3: Kick/ban/op players")]
            AdminPlayers = 3,
            /// <summary>
            /// Level 4, the default for OpPermssions and the highest level.
            /// </summary>
            [EnumDisplayName("4: Stop the server")]
            StopServer = 4
        }
        /// <summary>
        /// The members are implicitly numbered from None 0 to Lockdown 3.
        /// </summary>
        [Serializable]
        public enum WhitelistModes
        {
            /// <summary>
            /// Value 0, so default(WhitelistModes) is None.
            /// </summary>
            None,
            /// <summary>
            /// Value 1, shown as "Match any group".
            /// </summary>
            [EnumDisplayName("Match any group")]
            AnyGroup,
            /// <summary>
            /// Value 2, shown as "Single group".
            /// </summary>
            [EnumDisplayName("Single group")]
            SingleGroup,
            /// <summary>
            /// Value 3.
            /// </summary>
            Lockdown
        }
        /// <summary>
        /// Implicit values run from Stable 0 to SpecificVersion 3. Stable is both the zero value
        /// and the field default.
        /// </summary>
        [Serializable]
        public enum ReleaseStream
        {
            /// <summary>
            /// Value 0, the default stream.
            /// </summary>
            Stable,
            /// <summary>
            /// Value 1.
            /// </summary>
            Beta,
            /// <summary>
            /// Value 2.
            /// </summary>
            Development,
            /// <summary>
            /// Value 3. The Specific*Version fields are described as applying under this stream.
            /// </summary>
            [EnumDisplayName("Specific Version")]
            SpecificVersion
        }
        /// <summary>
        /// Explicit numbers group related server types in bands, with gaps left between the bands.
        /// </summary>
        [Serializable]
        public enum ServerType
        {
            /// <summary>
            /// The numbers are spaced so related variants sit in one band, for example Spigot 30
            /// with Paper 31 to Folia 34. They are likely persisted, so existing values must not be
            /// renumbered.
            /// </summary>
            Official = 10,
            /// <summary>
            /// Band 20. Its version pin is shared with Spigot in SpecificSpigotVersion.
            /// </summary>
            CraftBukkit = 20,
            /// <summary>
            /// The base of the 30 band, which holds the Spigot-derived types.
            /// </summary>
            Spigot = 30,
            [EnumDisplayName("Paper")]
            Paper_Spigot = 31,
            /// <summary>
            /// Band 30. Its version pin is SpecificPurpurVersion.
            /// </summary>
            Purpur = 32,
            /// <summary>
            /// Numbered 33 inside the 30 band. The three Fabric fields configure it.
            /// </summary>
            Fabric = 33,
            /// <summary>
            /// Numbered 34, the last in the 30 band.
            /// </summary>
            Folia = 34,
            [EnumDisplayName("Cuberite (Experimental)")]
            Cuberite = 40,
            /// <summary>
            /// The base of the 50 band. Its version pin is SpecificForgeVersion.
            /// </summary>
            Forge = 50,
            /// <summary>
            /// Numbered 51 next to Forge. Its version pin is SpecificNeoForgeVersion.
            /// </summary>
            NeoForge = 51,
            [EnumDisplayName("SpongeVanilla")]
            Sponge = 60,
            [EnumDisplayName("KCauldron (Deprecated)")]
            KCauldron = 70,
            /// <summary>
            /// Numbered 80, between KCauldron 70 and MCPC_Plus 90.
            /// </summary>
            Cauldron = 80,
            [EnumDisplayName("MCPC+ (Deprecated)")]
            MCPC_Plus = 90,
            /// <summary>
            /// Numbered 100. GenericLegacy follows at 101.
            /// </summary>
            Tekkit = 100,
            [EnumDisplayName("Other legacy mod (Pre 1.7)")]
            GenericLegacy = 101,
            [EnumDisplayName("Tekkit Lite")]
            TekkitLite = 110,
            [EnumDisplayName("Feed The Beast (Legacy Source)")]
            FeedTheBeast = 120,
            /// <summary>
            /// The member name has a typo but must stay as it is, because it is the stored
            /// identifier.
            /// </summary>
            [EnumDisplayName("Feed The Beast (New Source)")]
            FeedTheBestNew = 122,
            /// <summary>
            /// Numbered 130.
            /// </summary>
            [EnumDisplayName("Project Rainbow")]
            ProjectRainbow = 130,
            /// <summary>
            /// Numbered 140. The display name marks it as runtime only.
            /// </summary>
            [EnumDisplayName("BungeeCord (Runtime only)")]
            BungeeCord = 140,
            /// <summary>
            /// Numbered 150. Its version pin is SpecificVelocityVersion.
            /// </summary>
            [EnumDisplayName("Velocity Proxy (Runtime only)")]
            VelocityProxy = 150,
            /// <summary>
            /// The display name calls this Custom. CustomStartupString applies only to this type.
            /// </summary>
            [EnumDisplayName("Custom (Additional configuration required)")]
            Snowflake = 999
        }
        /// <summary>
        /// Implicit values are Never 0, OnPing 1 and OnUserJoin 2. Unlike most enums here, this one
        /// has no Serializable attribute.
        /// </summary>
        public enum SleepWakeModes
        {
            /// <summary>
            /// Value 0, which is what an unset SleepWakeModes would hold.
            /// </summary>
            [EnumDisplayName("Don't wake automatically")]
            Never,
            /// <summary>
            /// Value 1.
            /// </summary>
            [EnumDisplayName("When the server is pinged")]
            OnPing,
            /// <summary>
            /// Value 2, the explicit default of SleepWakeMode.
            /// </summary>
            [EnumDisplayName("When a user joins the server")]
            OnUserJoin
        }
        /// <summary>
        /// Original is 0 and Revised is 1. These match the numbers in the display names, which in
        /// turn match text-filtering-version.
        /// </summary>
        [Serializable]
        public enum TextFilteringVersions
        {
            /// <summary>
            /// Value 0, the field default.
            /// </summary>
            [EnumDisplayName("0 - Original format")]
            Original,
            /// <summary>
            /// Value 1. The display name limits it to 1.21.2 and newer.
            /// </summary>
            [EnumDisplayName("1 - Revised format (1.21.2 and newer)")]
            Revised
        }
    }
}
