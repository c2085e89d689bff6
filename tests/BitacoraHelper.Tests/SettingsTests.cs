/*
 * Checks how BitacoraSettingsHelper.Initialize completes the settings file. With no file it writes
 * the defaults. With a partial file it adds the missing keys and keeps the values already present.
 * The flag picks the key set: false (web mode) leaves out the sync keys, and true also supplies
 * MinutosParaSincronizar and IntentosMaximosSincronizacion. Each test ends by rewriting the
 * fixture's settings, because every test in the collection reads this one file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BitacoraHelper.Tests
{
    [Collection("Bitacora")]
    public class SettingsTests
    {
        private readonly StandIns _standIns;

        public SettingsTests(StandIns standIns) => _standIns = standIns;

        [Fact]
        public void WithoutFile_TheDefaultsAreWritten()
        {
            try
            {
                File.Delete(StandIns.SettingsFile);
                BitacoraSettingsHelper.Initialize(false);

                var written = JObject.Parse(File.ReadAllText(StandIns.SettingsFile));
                // The sequence comparison checks key order as well as names, and it shows that web
                // mode writes no sync keys.
                Assert.Equal(new[] { "BitacoraUrl", "ClientId", "ClientSecret", "TipoVersion", "ConexionBDIntegraciones", "DirectorioDeBitacora", "Clientes" },
                    written.Properties().Select(p => p.Name));
                Assert.Equal("1", BitacoraSettingsHelper.GetSetting<string>("TipoVersion"));
                // The Clientes template has the shape that the insert and the mapping read.
                Assert.True(JToken.DeepEquals(JArray.Parse("[{ \"id\": \"\", \"claveCliente\": \"\" }]"), written["Clientes"]));
            }
            finally
            {
                StandIns.WriteSettings(_standIns.Settings);
            }
        }

        [Fact]
        public void MissingKeysAreAdded_AndTheValuesKept_InWebAndSyncMode()
        {
            try
            {
                // ClientId gets a non-default value so that a kept value can be told apart from a
                // rewritten default. The removed keys are one web-mode key and the two sync-mode
                // keys.
                var partial = new Dictionary<string, object>(_standIns.Settings) { ["ClientId"] = "mi-cliente" };
                partial.Remove("TipoVersion");
                partial.Remove("MinutosParaSincronizar");
                partial.Remove("IntentosMaximosSincronizacion");
                File.WriteAllText(StandIns.SettingsFile, JsonConvert.SerializeObject(partial));

                BitacoraSettingsHelper.Initialize(false);
                var written = JObject.Parse(File.ReadAllText(StandIns.SettingsFile));
                Assert.Equal("1", (string)written["TipoVersion"]);
                // Web mode restores TipoVersion but does not add the sync key.
                Assert.Null(written["MinutosParaSincronizar"]);
                Assert.Equal("mi-cliente", BitacoraSettingsHelper.GetSetting<string>("ClientId"));

                BitacoraSettingsHelper.Initialize(true);
                // Sync mode supplies 5 and 3 for the keys web mode left out, and ClientId still
                // keeps its edited value.
                Assert.Equal("5", BitacoraSettingsHelper.GetSetting<string>("MinutosParaSincronizar"));
                Assert.Equal("3", BitacoraSettingsHelper.GetSetting<string>("IntentosMaximosSincronizacion"));
                Assert.Equal("mi-cliente", BitacoraSettingsHelper.GetSetting<string>("ClientId"));
            }
            finally
            {
                StandIns.WriteSettings(_standIns.Settings);
            }
        }
    }
}
