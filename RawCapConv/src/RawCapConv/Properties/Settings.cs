using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Text;

using Common.Configuration;

namespace RawCapConv.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        const string FileName = "\\user.config";

        public static readonly string AppPath = GetAppPath();

        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        static string GetAppPath()
        {
            FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            StringBuilder Path = new StringBuilder();
            Path.Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Path.Append("\\Ixlebex Software\\");
            Path.Append(VersionInfo.ProductName);
            Path.Append("2.0");
            return Path.ToString();
        }

        public Settings()
        {
            AppSettingEx.Load(this, AppPath + FileName);
        }

        public override void Save()
        {
            AppSettingEx.Save(this, AppPath + FileName);
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool ShowQueryDialog
        {
            get
            {
                return (bool)this["ShowQueryDialog"];
            }
            set
            {
                this["ShowQueryDialog"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string MainWindowBounds
        {
            get
            {
                return (string)this["MainWindowBounds"];
            }
            set
            {
                this["MainWindowBounds"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool MainWindowMaximized
        {
            get
            {
                return (bool)this["MainWindowMaximized"];
            }
            set
            {
                this["MainWindowMaximized"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("1")]
        public int ThumbnailSizeSelect
        {
            get
            {
                return (int)this["ThumbnailSizeSelect"];
            }
            set
            {
                this["ThumbnailSizeSelect"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string LastDir
        {
            get
            {
                return (string)this["LastDir"];
            }
            set
            {
                this["LastDir"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0,0,640,480")]
        public string PlayerWindowBounds
        {
            get
            {
                return (string)this["PlayerWindowBounds"];
            }
            set
            {
                this["PlayerWindowBounds"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool PlayerWindowMaximized
        {
            get
            {
                return (bool)this["PlayerWindowMaximized"];
            }
            set
            {
                this["PlayerWindowMaximized"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool PlayerVisibled
        {
            get
            {
                return (bool)this["PlayerVisibled"];
            }
            set
            {
                this["PlayerVisibled"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("100")]
        public int PlayerVolume
        {
            get
            {
                return (int)this["PlayerVolume"];
            }
            set
            {
                this["PlayerVolume"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool PlayerMute
        {
            get
            {
                return (bool)this["PlayerMute"];
            }
            set
            {
                this["PlayerMute"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool SameAsSrcFolder
        {
            get
            {
                return (bool)this["SameAsSrcFolder"];
            }
            set
            {
                this["SameAsSrcFolder"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string OutputFolder
        {
            get
            {
                return (string)this["OutputFolder"];
            }
            set
            {
                this["OutputFolder"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool ShowBuildPreview
        {
            get
            {
                return (bool)this["ShowBuildPreview"];
            }
            set
            {
                this["ShowBuildPreview"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool DeleteSrc
        {
            get
            {
                return (bool)this["DeleteSrc"];
            }
            set
            {
                this["DeleteSrc"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool ShutdownPC
        {
            get
            {
                return (bool)this["ShutdownPC"];
            }
            set
            {
                this["ShutdownPC"] = value;
            }
        }
    }
}
