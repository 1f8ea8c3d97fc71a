namespace Get.Front.Plugins.PoolEnterance.Properties {
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Diagnostics;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.1.0.0")]
    internal sealed class AppSettings : ApplicationSettingsBase {
        
        private static AppSettings defaultInstance = ((AppSettings)(SettingsBase.Synchronized(new AppSettings())));
        
        public static AppSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  <string>GUID</string>\r\n</ArrayOfString>")]
        public StringCollection TariffItems {
            get {
                return ((StringCollection)(this["TariffItems"]));
            }
        }
    }
}
