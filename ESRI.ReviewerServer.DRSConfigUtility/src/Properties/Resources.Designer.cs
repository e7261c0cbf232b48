namespace ESRI.ReviewerServer.DRSConfigUtility.Properties {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ESRI.ReviewerServer.DRSConfigUtility.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Error_DRSExtensionNotFound {
            get {
                return ResourceManager.GetString("Error_DRSExtensionNotFound", resourceCulture);
            }
        }
        
        internal static string Error_MSDNotAccessibleAt {
            get {
                return ResourceManager.GetString("Error_MSDNotAccessibleAt", resourceCulture);
            }
        }
        
        internal static string Error_MXDNotAccessibleAt {
            get {
                return ResourceManager.GetString("Error_MXDNotAccessibleAt", resourceCulture);
            }
        }
        
        internal static string Error_NewWorkspaceNotAccessibleAt {
            get {
                return ResourceManager.GetString("Error_NewWorkspaceNotAccessibleAt", resourceCulture);
            }
        }
        
        internal static string Error_PythonExecutableNotFound {
            get {
                return ResourceManager.GetString("Error_PythonExecutableNotFound", resourceCulture);
            }
        }
        
        internal static string Error_ResourcingProcessTimedOut {
            get {
                return ResourceManager.GetString("Error_ResourcingProcessTimedOut", resourceCulture);
            }
        }
        
        internal static string Message_SetSOEPropertyStatus {
            get {
                return ResourceManager.GetString("Message_SetSOEPropertyStatus", resourceCulture);
            }
        }
    }
}
