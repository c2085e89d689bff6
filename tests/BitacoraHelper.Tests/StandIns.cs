/*
 * Starts two stub processes, SqlServer and BitacoraCloud, and writes the settings file that points
 * the library at them. xUnit creates this fixture once for the Bitacora collection and disposes of
 * it afterwards. Each stub runs from its build output under the solution root and counts as ready
 * once its port accepts a TCP connection. Tests read results through SQL queries on the library's
 * own DBConnection and through the JSON lines the cloud stub prints to stdout.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Data;
using BitacoraHelper.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BitacoraHelper.Tests
{
    /// <summary>
    /// BitacoraSettingsHelper, BitacoraHelper and SyncTask are static and cache their settings and
    /// services, so every test shares this collection and one settings file.
    /// </summary>
    [CollectionDefinition("Bitacora")]
    public class BitacoraCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Starts both stand-ins on free loopback ports, on a new database, and writes the settings
    /// file that points at them where BitacoraSettingsHelper looks in web mode.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string ClaveCliente = "5b0f3c1e-8a41-4c5e-9d0a-1f2e3d4c5b6a";
        // Shaped like a generated secret: +, = and & must reach the token server encoded.
        private const string ClientSecret = "secreto+pruebas/1=&2";
        public static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, @"App_Data\") + "BitacoraSettings.json";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bitacora-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, object> Settings;
        /// <summary>
        /// Lines are added from the processes' output callbacks and read by test code, so every
        /// access locks on the list itself.
        /// </summary>
        private readonly List<string> _cloudLines = new List<string>();
        private readonly string _root, _configuration;
        /// <summary>
        /// The cloud port is fixed for the fixture's lifetime, so StopCloud and StartCloud bring
        /// the cloud back on the address the settings file names.
        /// </summary>
        private readonly int _cloudPort = FreePort();
        private Process _sqlServer, _cloud;

        public StandIns()
        {
            _root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the folder that holds the solution file, so
            // stub and script paths can be built from it.
            while (!File.Exists(Path.Combine(_root, "BitacoraHelper.slnx")))
            {
                _root = Path.GetDirectoryName(_root.TrimEnd(Path.DirectorySeparatorChar));
            }

            // For an output folder such as .../bin/Debug/net10.0/, this yields Debug, which is
            // then used to find the stub builds of the same configuration.
            _configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            Directory.CreateDirectory(Folder);
            int sqlPort = FreePort();
            // The SqlServer stub gets its port, a database file in the temporary folder and two
            // SQL scripts from the solution.
            _sqlServer = Start("SqlServer", sqlPort, $"{sqlPort} {Folder}/bitacora.db {_root}/src/Data/BitacoraIntegraciones.sql {_root}/stubs/SqlServer/metodos.sql");
            StartCloud();
            // Client 2's key is not a GUID, and SyncTaskTests relies on that to make a row sync
            // cannot send. The two sync keys are included so that sync mode finds values here.
            Settings = new Dictionary<string, object>
            {
                ["BitacoraUrl"] = $"http://127.0.0.1:{_cloudPort}",
                ["ClientId"] = "cliente-pruebas",
                ["ClientSecret"] = ClientSecret,
                ["TipoVersion"] = "1",
                ["ConexionBDIntegraciones"] = $"Server=127.0.0.1,{sqlPort};Database=Bitacora;User Id=pruebas;Password=pruebas;",
                ["DirectorioDeBitacora"] = Path.Combine(Folder, "bitacora"),
                ["Clientes"] = new[] { new { id = "1", claveCliente = ClaveCliente }, new { id = "2", claveCliente = "no-es-guid" } },
                ["MinutosParaSincronizar"] = "5",
                ["IntentosMaximosSincronizacion"] = "3"
            };
            WriteSettings(Settings);
        }

        public static void WriteSettings(IDictionary<string, object> settings)
        {
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
            // GetAllSettings(true) runs after every write so the static helper's cached settings
            // are refreshed from the new file.
            BitacoraSettingsHelper.GetAllSettings(true);
        }

        /// <summary>Runs the action with one setting changed (or, for null, left out), then puts the file back.</summary>
        public void WithSetting(string key, object value, Action action)
        {
            try
            {
                var changed = new Dictionary<string, object>(Settings) { [key] = value };
                if (value == null)
                {
                    changed.Remove(key);
                }

                WriteSettings(changed);
                action();
            }
            finally
            {
                // The fixture's own settings come back even if the action throws, so later tests
                // in the shared collection see the normal file.
                WriteSettings(Settings);
            }
        }

        public void StopCloud()
        {
            // Kill(true) also ends child processes, and waiting for exit ensures the cloud is down
            // before the caller goes on.
            _cloud.Kill(true);
            _cloud.WaitForExit();
        }

        public void StartCloud() =>
            _cloud = Start("BitacoraCloud", _cloudPort, $"--urls http://127.0.0.1:{_cloudPort} --ClientId cliente-pruebas --ClientSecret {ClientSecret}");

        /// <summary>The last JSON line that the cloud stand-in printed for that entry.</summary>
        public Newtonsoft.Json.Linq.JObject CloudEntry(int idBitacora)
        {
            lock (_cloudLines)
            {
                // Parses each captured line and keeps the last one with a matching id_bitacora, so
                // a line printed later for the same entry, such as after an update, wins. Last
                // throws if nothing matches.
                return _cloudLines.Select(Newtonsoft.Json.Linq.JObject.Parse).Last(x => (int)x["id_bitacora"] == idBitacora);
            }
        }

        public static DataRow Row(int idTransaccion) =>
            Query("SELECT * FROM bitacoraIntegraciones WHERE idTransaccion = @id", new SqlParameter("@id", idTransaccion)).Rows[0];

        public static int CountRows() =>
            Convert.ToInt32(Query("SELECT COUNT(*) FROM bitacoraIntegraciones").Rows[0][0]);

        /// <summary>
        /// Each query uses a new Settings, so it hits whatever database the settings file currently
        /// names.
        /// </summary>
        public static DataTable Query(string query, params SqlParameter[] parameters) =>
            new DBConnection(new Configuration.Settings()).ReadConsulta(query, parameters);

        public static InsertBitacora NewInsert(string idCliente = "1", string claveProceso = "CONSULTA_PEDIDOS")
        {
            var model = new InsertBitacora { IdClienteConfiguracion = idCliente, Referencia = "PED-" + Guid.NewGuid().ToString("N"), ReferenciaUsuario = "usuario1" };
            model.BitacoraCloud.TipoProceso = TipoProceso.Webservice;
            model.BitacoraCloud.ClaveProceso = claveProceso;
            model.BitacoraCloud.Situacion = Situacion.Registrado;
            model.BitacoraCloud.Request = "{\"pedido\": 1001}";
            model.BitacoraCloud.FechaHora = DateTime.Now;
            return model;
        }

        public void Dispose()
        {
            foreach (var process in new[] { _sqlServer, _cloud })
            {
                // An InvalidOperationException from Kill is ignored, so the other process is still
                // killed and the folder still deleted.
                try { process.Kill(true); } catch (InvalidOperationException) { }
            }

            Directory.Delete(Folder, true);
        }

        private Process Start(string stub, int port, string arguments)
        {
            // DOTNET_HOST_PATH names the dotnet host when it is set; otherwise dotnet is looked up
            // on the path. Output is redirected so the JSON lines can be captured.
            var process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                $"{_root}/stubs/{stub}/bin/{_configuration}/net10.0/{stub}.dll {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
            process.OutputDataReceived += (sender, e) =>
            {
                // Only lines that start with { are kept, because CloudEntry parses each kept line
                // as JSON.
                if (e.Data != null && e.Data.StartsWith("{"))
                {
                    lock (_cloudLines) _cloudLines.Add(e.Data);
                }
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 100 ms until a TCP connect succeeds. The filter swallows a failed
            // connect only before the 60-second deadline and while the process is still alive;
            // otherwise the SocketException escapes and fixture construction fails.
            for (var deadline = DateTime.Now.AddSeconds(60); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return process;
                }
                catch (SocketException) when (DateTime.Now < deadline && !process.HasExited)
                {
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port. The listener is stopped at once so a
            // stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
