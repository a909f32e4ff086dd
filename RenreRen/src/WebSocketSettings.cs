using System.Configuration;

namespace RenreRen
{
    /// <summary>
    /// Настройки приложения из App.config (applicationSettings).
    /// </summary>
    public sealed class WebSocketSettings : ApplicationSettingsBase
    {
        public static WebSocketSettings Default { get; } = (WebSocketSettings)Synchronized(new WebSocketSettings());

        /// <summary>
        /// Адрес сервера обновлений, с которого скачиваются сертификаты получателей.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:8090")]
        public string UpdateServer => (string)this[nameof(UpdateServer)];
    }
}
