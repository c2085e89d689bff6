/*
 * Builds ApplicationSettings from configuration keys and validates it before any consumer, such as
 * DBConnection, receives it. Construction fails when the configuration is incomplete.
 */
using BitacoraHelper.Infrastructure.Validation;

namespace BitacoraHelper.Configuration
{
    public class Settings : ISettings
    {
        public ApplicationSettings ApplicationSettings { get; }
        /// <summary>
        /// Each new Settings reads and validates the configuration again, and nothing is cached
        /// between instances.
        /// </summary>
        public Settings()
        {
            ApplicationSettings = SettingsOptions.InitializeSettings();
        }
    }

    public static class SettingsOptions
    {
        public static ApplicationSettings InitializeSettings()
        {
            var applicationSettings = new ApplicationSettings
            {
                BitacoraUrl = BitacoraSettingsHelper.GetSetting<string>("BitacoraUrl"),
                ClientId = BitacoraSettingsHelper.GetSetting<string>("ClientId"),
                ClientSecret = BitacoraSettingsHelper.GetSetting<string>("ClientSecret"),
                TipoVersion = BitacoraSettingsHelper.GetSetting<string>("TipoVersion"),
                ConnectionDBContext = BitacoraSettingsHelper.GetSetting<string>("ConexionBDIntegraciones"),
                DirectorioDeBitacora = BitacoraSettingsHelper.GetSetting<string>("DirectorioDeBitacora")
            };

            // ValidateModel reports the names of the failing properties, and the exception message
            // joins them with commas so every missing value shows at once.
            if (!applicationSettings.ValidateModel(out string[] properties))
                throw new System.Exception($"No se tienen todos los datos configurados en BitacoraSettings.json: {string.Join(", ", properties)}.");
            return applicationSettings;
        }
    }
}
