namespace telbeTix.Properties
{

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        ///  Gets The product name
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValueAttribute("bridafen")]
        public string ProductName
        {
            get
            {
                return ((string)(this["ProductName"]));
            }
        }

        /// <summary>
        ///  Gets The company name
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("Gallerel")]
        public string CompanyName
        {
            get
            {
                return ((string)(this["CompanyName"]));
            }
        }
    }
}
