namespace Simple.OCRProcess.Properties
{
    /// <summary>
    /// Application settings, read from the applicationSettings section of App.config.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string Font
        {
            get { return (string)this["Font"]; }
        }
    }
}
