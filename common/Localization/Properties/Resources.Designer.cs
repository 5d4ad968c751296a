namespace Common.Localization.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Common.Localization.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string File_CalibrationFiles {
            get {
                return ResourceManager.GetString("File_CalibrationFiles", resourceCulture);
            }
        }
        
        public static string File_CalibrationSets {
            get {
                return ResourceManager.GetString("File_CalibrationSets", resourceCulture);
            }
        }
        
        public static string CalibrationLoadSuccess {
            get {
                return ResourceManager.GetString("CalibrationLoadSuccess", resourceCulture);
            }
        }
        
        public static string CalibrationLoadFailure {
            get {
                return ResourceManager.GetString("CalibrationLoadFailure", resourceCulture);
            }
        }
        
        public static string ReadyToTest {
            get {
                return ResourceManager.GetString("ReadyToTest", resourceCulture);
            }
        }
        
        public static string AdjustingLevel {
            get {
                return ResourceManager.GetString("AdjustingLevel", resourceCulture);
            }
        }
        
        public static string Measuring {
            get {
                return ResourceManager.GetString("Measuring", resourceCulture);
            }
        }
        
        public static string CannotReachLevel {
            get {
                return ResourceManager.GetString("CannotReachLevel", resourceCulture);
            }
        }
        
        public static string TooMuchNoise {
            get {
                return ResourceManager.GetString("TooMuchNoise", resourceCulture);
            }
        }
    }
}
