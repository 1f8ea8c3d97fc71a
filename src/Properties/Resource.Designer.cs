namespace Get.Front.Plugins.PoolEnterance.Properties {
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCodeAttribute()]
    [CompilerGeneratedAttribute()]
    internal class Resource {
        
        private static ResourceManager resourceMan;
        
        private static CultureInfo resourceCulture;
        
        internal Resource() {
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    ResourceManager temp = new ResourceManager("Get.Front.Plugins.PoolEnterance.Properties.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ConfigError {
            get {
                return ResourceManager.GetString("ConfigError", resourceCulture);
            }
        }
        
        internal static string GuestCardWarn {
            get {
                return ResourceManager.GetString("GuestCardWarn", resourceCulture);
            }
        }
        
        internal static string GuestNotLinked {
            get {
                return ResourceManager.GetString("GuestNotLinked", resourceCulture);
            }
        }
        
        internal static string GuestUnlinked {
            get {
                return ResourceManager.GetString("GuestUnlinked", resourceCulture);
            }
        }
        
        internal static string GuestWarn {
            get {
                return ResourceManager.GetString("GuestWarn", resourceCulture);
            }
        }
        
        internal static string GuestWithoutCard {
            get {
                return ResourceManager.GetString("GuestWithoutCard", resourceCulture);
            }
        }
        
        internal static string OneTable {
            get {
                return ResourceManager.GetString("OneTable", resourceCulture);
            }
        }
        
        internal static string OrderCanceledException {
            get {
                return ResourceManager.GetString("OrderCanceledException", resourceCulture);
            }
        }
        
        internal static string PluginStarted {
            get {
                return ResourceManager.GetString("PluginStarted", resourceCulture);
            }
        }
        
        internal static string UnlinkGuest {
            get {
                return ResourceManager.GetString("UnlinkGuest", resourceCulture);
            }
        }
    }
}
