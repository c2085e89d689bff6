/*
 * Runs one SyncTask.Execute pass over rows the cloud never received and checks what the pass
 * leaves in each row. A row it could send gets a cloud id, b_Procesado 1 and one recorded try. A
 * row it could not send gets the error text, with the flag still 0. Synchronize switches the
 * helper to sync mode and removes Clientes from the settings file during the pass.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Models;
using BitacoraHelper.Services;
using BitacoraHelper.Tasks;
using System;
using System.IO;
using Xunit;

namespace BitacoraHelper.Tests
{
    /// <summary>The synchronizer's pass over the pending rows, as BitacoraSincronizador runs it.</summary>
    [Collection("Bitacora")]
    public class SyncTaskTests
    {
        private readonly StandIns _standIns;

        public SyncTaskTests(StandIns standIns) => _standIns = standIns;

        [Fact]
        public void Execute_SendsWhatTheCloudNeverGot_WithItsUpdate()
        {
            ResponseBitacoraHelper withoutResponse, withResponse;
            // With the cloud stopped, both inserts still write local rows with no cloud id. The
            // finally restarts the cloud on the same port even if an insert throws.
            _standIns.StopCloud();
            try
            {
                withoutResponse = BitacoraHelper.InsertBitacora(StandIns.NewInsert());
                withResponse = BitacoraHelper.InsertBitacora(StandIns.NewInsert(claveProceso: "ENVIO_FACTURAS"));
            }
            finally
            {
                _standIns.StartCloud();
            }

            Assert.Equal("Ocurrió un error al registrar en BitacoraCloud: No se obtuvo respuesta del servicio de bitácora en la nube.", Assert.Single(withoutResponse.Errores));
            var update = new UpdateBitacora();
            update.BitacoraIntegraciones.IdBitacoraIntegraciones = withResponse.IdBitacoraIntegraciones;
            update.BitacoraCloud.Situacion = Situacion.Exito;
            update.BitacoraCloud.Resultado = "Factura enviada";
            // This update is applied while the row has no cloud entry. After the pass, the cloud
            // entry carries its Resultado, so sync sends the stored update along with the insert.
            BitacoraHelper.UpdateBitacora(update);

            Synchronize();

            var pending = new BitacoraIntegracionesService(new Settings()).GetPendingRows();
            foreach (var inserted in new[] { withoutResponse, withResponse })
            {
                var row = StandIns.Row(inserted.IdBitacoraIntegraciones);
                Assert.True(Convert.ToInt32(row["idbitacora"]) > 0);
                Assert.Equal(1, Convert.ToInt32(row["b_Procesado"]));
                // One pass gives intentosSincronizacion 1, and AssertRecorded shows the same count
                // for rows the pass failed to send.
                Assert.Equal(1, Convert.ToInt32(row["intentosSincronizacion"]));
                Assert.DoesNotContain(pending, r => r.idtransaction == inserted.IdBitacoraIntegraciones);
            }

            Assert.Null((string)_standIns.CloudEntry(Convert.ToInt32(StandIns.Row(withoutResponse.IdBitacoraIntegraciones)["idbitacora"]))["resultado"]);
            var updated = _standIns.CloudEntry(Convert.ToInt32(StandIns.Row(withResponse.IdBitacoraIntegraciones)["idbitacora"]));
            Assert.Equal("ENVIO_FACTURAS", (string)updated["clave_proceso"]);
            Assert.Equal("Factura enviada", (string)updated["resultado"]);
        }

        [Fact]
        public void Execute_RecordsWhyARowCannotBeSent()
        {
            var badClient = BitacoraHelper.InsertBitacora(StandIns.NewInsert(idCliente: "2"));
            var refused = StandIns.NewInsert(claveProceso: "ENVIO_FACTURAS");
            // The out-of-range TipoProceso makes the cloud refuse the insert, which leaves a
            // pending row. Deleting that row's request document then leaves sync nothing to send.
            refused.BitacoraCloud.TipoProceso = (TipoProceso)9;
            var noFile = BitacoraHelper.InsertBitacora(refused);
            var noFileRow = StandIns.Row(noFile.IdBitacoraIntegraciones);
            File.Delete(Path.Combine((string)noFileRow["RutaDocumentoPeticion"], (string)noFileRow["NombreDocumentoPeticion"]));

            Synchronize();

            AssertRecorded(badClient, "La clave del cliente del campo idCliente de la tabla de bitacoraIntegraciones no tiene el formato correcto. Este dato debe ser un GUID.");
            AssertRecorded(noFile, "No es posible recuperar los datos del documento de petición ya que no pudo ser encontrado el archivo en la ruta definida.");
        }

        /// <summary>One pass as the synchronizer runs it: sync mode, whose settings hold no Clientes.</summary>
        private void Synchronize()
        {
            // Initialize(true) runs first; WithSetting then rewrites and reloads the settings
            // without Clientes for the length of Execute.
            BitacoraSettingsHelper.Initialize(true);
            _standIns.WithSetting("Clientes", null, SyncTask.Execute);
        }

        private static void AssertRecorded(ResponseBitacoraHelper inserted, string error)
        {
            var row = StandIns.Row(inserted.IdBitacoraIntegraciones);
            Assert.Equal(error, row["errores"]);
            // b_Procesado stays 0 while the try count still rises. A row that fails this way keeps
            // counting until it reaches the limit that GetPendingRows applies.
            Assert.Equal(0, Convert.ToInt32(row["b_Procesado"]));
            Assert.Equal(1, Convert.ToInt32(row["intentosSincronizacion"]));
        }
    }
}
