/*
 * Loads the module's settings from BitacoraSettings.json under an App_Data folder, creating the
 * folder and the file with defaults when missing and adding any default keys the file lacks. Two
 * default sets exist, one for web use and one for the synchronizer, chosen by the flag Initialize
 * sets. The synchronizer's folder sits one directory above the base directory. Loaded values are
 * cached in _settings until a refresh is requested. Initialize should run before the first read,
 * since the folder path is computed once and kept.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BitacoraHelper
{
    public static class BitacoraSettingsHelper
    {
        #region Private propeties
        /// <summary>
        /// Defaults written for web use; Clientes is serialized as an array holding one empty
        /// client entry.
        /// </summary>
        private static IDictionary<string, object> _defaultWebSettings = new Dictionary<string, object>
        {
            { "BitacoraUrl", "" },
            { "ClientId", "" },
            { "ClientSecret", "" },
            { "TipoVersion", "1" },
            { "ConexionBDIntegraciones", ""},
            { "DirectorioDeBitacora", ""},
            { "Clientes", new Models.Clientes[] { new Models.Clientes { id = "", claveCliente = "" } } }
        };

        /// <summary>
        /// Synchronizer defaults: no Clientes entry, but a sync interval and a maximum try count,
        /// both stored as strings.
        /// </summary>
        private static IDictionary<string, object> _defaultSyncSettings = new Dictionary<string, object>
        {
            { "BitacoraUrl", "" },
            { "ClientId", "" },
            { "ClientSecret", "" },
            { "TipoVersion", "1" },
            { "ConexionBDIntegraciones", ""},
            { "DirectorioDeBitacora", ""},
            { "MinutosParaSincronizar", "5" },
            { "IntentosMaximosSincronizacion", "3" }
        };
        #endregion

        #region Private configurations to setting module
        public static IDictionary<string, object> _settings = null;
        private static bool _isSync = false;
        private static string _rootPath = null;
        private static string _fileName = "BitacoraSettings.json";
        /// <summary>
        /// RootPath already ends with a separator, because App_Data\ is combined with its trailing
        /// backslash, so plain concatenation gives a valid file path.
        /// </summary>
        private static string _fullName => string.Format(RootPath + _fileName);

        private static string RootPath
        {
            get
            {
                if (string.IsNullOrEmpty(_rootPath))
                {
                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string staticPath = @"App_Data\";

                    // In sync mode the last directory of the base path is dropped. Example:
                    // C:\app\bin\ splits into C:, app, bin and an empty string; the empty tail is
                    // detected, two parts are removed and C:\app remains. C:\app\bin gives the
                    // same result by dropping one part.
                    if (_isSync)
                    {
                        string[] paths = baseDirectory.Split('\\');
                        if (string.IsNullOrEmpty(paths[paths.Length - 1]))
                        {
                            baseDirectory = string.Join(@"\", paths.Take(paths.Length - 2));
                        }
                        else
                        {
                            baseDirectory = string.Join(@"\", paths.Take(paths.Length - 1));
                        }
                    }

                    // Cached after the first call, so later changes to _isSync do not move the
                    // folder.
                    _rootPath = Path.Combine(baseDirectory, staticPath);

                    if (!Directory.Exists(_rootPath))
                    {
                        Directory.CreateDirectory(_rootPath);
                    }
                }

                return _rootPath;
            }
        }
        #endregion

        #region Public methods
        public static IDictionary<string, object> GetAllSettings(bool refresh = false)
        {
            // The file is re-read on the first call or whenever refresh is true; the
            // non-short-circuit | simply evaluates both operands.
            if (_settings == null | refresh)
            {
                CheckSettingFile();
            }

            return _settings;
        }

        public static T GetSetting<T>(string key, T defValue = default, bool refresh = false)
        {
            var allSettings = GetAllSettings(refresh);
            // Values keep the types Newtonsoft.Json gives object values: strings as string, whole
            // numbers as long, arrays as JArray. The cast is exact, so
            // GetSetting<string>("TipoVersion") works but int would throw InvalidCastException. A
            // missing key or a JSON null yields defValue.
            return allSettings.TryGetValue(key, out object val) && val != null
                ? (T)val
                : defValue;
        }
        #endregion

        #region Generate default files if not exist
        private static void GenerateDefaultJsonSettings()
        {
            string settings = JsonConvert.SerializeObject(_isSync ? _defaultSyncSettings : _defaultWebSettings, Formatting.Indented);
            File.WriteAllText(_fullName, settings);
        }
        #endregion

        #region Check setting file
        private static void CheckSettingFile()
        {
            if (!File.Exists(_fullName))
            {
                GenerateDefaultJsonSettings();
            }
            else
            {
                ComparativeKeysDefault();
            }

            // Both branches leave a file on disk that is then read fresh, so the cache holds
            // exactly the file's contents, including keys absent from the defaults.
            _settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(_fullName));
        }
        #endregion

        #region Validations
        private static void ComparativeKeysDefault()
        {
            var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(_fullName));

            var differentSettings = new List<KeyValuePair<string, object>>();

            foreach (var settingKey in _isSync ? _defaultSyncSettings : _defaultWebSettings)
            {
                // The key match is exact and case-sensitive; keys already present keep their
                // values, and extra keys are left alone.
                if (!settings.Keys.Any(x => x.Equals(settingKey.Key)))
                {
                    differentSettings.Add(settingKey);
                }
            }

            if (differentSettings.Count > 0)
            {
                foreach (var setting in differentSettings)
                {
                    settings.Add(setting.Key, string.IsNullOrEmpty(setting.Value.ToString()) ? "" : setting.Value);
                }

                // The file is rewritten only when at least one key was missing.
                File.WriteAllText(_fullName, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }
        #endregion

        /// <summary>
        /// Initialize sync settings
        /// </summary>
        /// <param name="isSynchronizer"></param>
        public static void Initialize(bool isSynchronizer = false)
        {
            // The mode flag must be set before CheckSettingFile so that the right defaults and
            // folder are used.
            _isSync = isSynchronizer;
            CheckSettingFile();
        }
    }
}
