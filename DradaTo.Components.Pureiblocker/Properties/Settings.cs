namespace DradaTo.Components.Pureiblocker.Properties {
    /// <summary>
    /// Application-scoped settings. The program's .exe.config may set them in its
    /// applicationSettings/DradaTo.Components.Pureiblocker.Properties.Settings section.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get { return defaultInstance; }
        }

        /// <summary> The address of the rating service that PIBService calls. </summary>
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [System.Configuration.SpecialSettingAttribute(System.Configuration.SpecialSetting.WebServiceUrl)]
        [System.Configuration.DefaultSettingValueAttribute("http://verify.contentfilter.example/PIBService.asmx")]
        public string DradaTo_Components_Pureiblocker_Services_PIBService {
            get { return ((string)(this["DradaTo_Components_Pureiblocker_Services_PIBService"])); }
        }
    }
}
