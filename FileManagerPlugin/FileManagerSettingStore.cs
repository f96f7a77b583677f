/*
 * Declares the file manager's settings as a store with two sections, each a nested
 * SettingSectionStore kept in a public field: the folder the file manager works in, and the
 * security switches with their extension lists.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;

namespace FileManagerPlugin
{
    public class FileManagerSettingStore : SettingStore
    {
        [SettingsGroupName("File Manager:folder"), Description("File Manager")]
        public class FileManagerSettings : SettingSectionStore
        {
            /// <summary>
            /// Defaults to ".", a relative path rather than an absolute folder.
            /// </summary>
            [WebSetting(Name = "Base path", Description = "The folder the file manager works in.")]
            public string BasePath = ".";
        }

        [SettingsGroupName("Security:security"), Description("File Manager")]
        public class SecuritySettings : SettingSectionStore
        {
            [WebSetting(Name = "Allow archive operations", Description = "If enabled, archives can be created and extracted.")]
            public bool AllowArchiveOperations = true;
            /// <summary>
            /// Both restrict flags default to false and both extension lists start empty. Per their
            /// descriptions, a list is consulted only while its flag is on.
            /// </summary>
            [WebSetting(Name = "Restrict upload extensions", Description = "If enabled, only files with an uploadable extension can be uploaded.")]
            public bool RestrictUploadExtensions = false;
            /// <summary>
            /// Entries are bare extensions, such as "zip" rather than ".zip".
            /// </summary>
            [WebSetting(Name = "Uploadable extensions", Description = "Extensions (without the dot) that can be uploaded when uploads are restricted.")]
            public List<string> UploadableExtensions = new List<string>();
            [WebSetting(Name = "Restrict download extensions", Description = "If enabled, only files with a downloadable extension can be downloaded.")]
            public bool RestrictDownloadExtensions = false;
            [WebSetting(Name = "Downloadable extensions", Description = "Extensions (without the dot) that can be downloaded when downloads are restricted.")]
            public List<string> DownloadableExtensions = new List<string>();
            [WebSetting(Name = "Allow extension change", Description = "If enabled, any user who may rename files may also change their extension.")]
            public bool AllowExtensionChange = false;
        }

        /// <summary>
        /// Both sections are created with the store, so neither field is null on a new instance and
        /// each starts with the defaults above.
        /// </summary>
        public FileManagerSettings FileManager = new FileManagerSettings();
        public SecuritySettings Security = new SecuritySettings();
    }
}
