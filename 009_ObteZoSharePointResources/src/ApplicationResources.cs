namespace ObteZo.SharePoint.Resources
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;
    
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    public class ApplicationResources {
        
        private static ResourceManager resourceMan;
        
        private static CultureInfo resourceCulture;
        
        internal ApplicationResources() {
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    ResourceManager temp = new ResourceManager("ObteZo.SharePoint.Resources.ApplicationResources", typeof(ApplicationResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string PropertySupportExpressionNotPropertyException {
            get {
                return ResourceManager.GetString("PropertySupportExpressionNotPropertyException", resourceCulture);
            }
        }
        
        public static string PropertySupportNotMemberAccessExpressionException {
            get {
                return ResourceManager.GetString("PropertySupportNotMemberAccessExpressionException", resourceCulture);
            }
        }
        
        public static string PropertySupportStaticExpressionException {
            get {
                return ResourceManager.GetString("PropertySupportStaticExpressionException", resourceCulture);
            }
        }
    }
}
