namespace ProxyEngine.Properties
{
    using System;
    using System.Configuration;

    /// <summary>
    /// The program's settings; their values stand in ProxyEngine.exe.config (App.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool ProxyMonitorDisableFilter
        {
            get { return (bool)this["ProxyMonitorDisableFilter"]; }
        }

        /// <summary>
        /// The web filter (an IHttpFilter class, "type, assembly") Module1.aiu loads; empty for none.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyMonitorFilter
        {
            get { return (string)this["ProxyMonitorFilter"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("ProxyConfiguration.xml")]
        public string ProxyMonitorConfigurationFileName
        {
            get { return (string)this["ProxyMonitorConfigurationFileName"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("logdata.on")]
        public string ProxyMonitorLogDataFileName
        {
            get { return (string)this["ProxyMonitorLogDataFileName"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("00:05:00")]
        public TimeSpan ProxyMonitorClientSessionTimeout
        {
            get { return (TimeSpan)this["ProxyMonitorClientSessionTimeout"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool waitForClientConfirmationBeforeSendingMoreData
        {
            get { return (bool)this["waitForClientConfirmationBeforeSendingMoreData"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("30000")]
        public int timeToWaitForClientConfirmationBeforeSendingMoreData
        {
            get { return (int)this["timeToWaitForClientConfirmationBeforeSendingMoreData"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("65536")]
        public int ProxySocketBufferSize
        {
            get { return (int)this["ProxySocketBufferSize"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("100")]
        public int waitForPipeMessagesToBeSentTimeout
        {
            get { return (int)this["waitForPipeMessagesToBeSentTimeout"]; }
        }
    }
}
