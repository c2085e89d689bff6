/*
 * Drives the static BitacoraHelper entry points from end to end. An insert writes a local SQL row
 * and a cloud entry and links the two. An update fills in status on both sides and leaves request
 * and response documents on disk. Results are read back through StandIns.Row, which is a direct
 * SQL query, and through StandIns.CloudEntry, which returns the JSON lines the cloud stub printed.
 * Validation failures and a cloud refusal are checked for what they leave behind: no row at all,
 * or a row still pending sync that holds the message.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Models;
using BitacoraHelper.Services;
using System;
using System.IO;
using Xunit;

namespace BitacoraHelper.Tests
{
    /// <summary>Logging and completing an operation as the web applications call it, against both stand-ins.</summary>
    [Collection("Bitacora")]
    public class BitacoraHelperTests
    {
        private readonly StandIns _standIns;

        public BitacoraHelperTests(StandIns standIns) => _standIns = standIns;

        [Fact]
        public void InsertBitacora_WritesTheRowAndTheCloudEntry()
        {
            var model = StandIns.NewInsert();

            var response = BitacoraHelper.InsertBitacora(model);

            Assert.True(response.Success);
            Assert.Empty(response.Errores);
            Assert.True(response.IdBitacoraIntegraciones > 0 && response.IdBitacoraCloud > 0);
            var row = StandIns.Row(response.IdBitacoraIntegraciones);
            // The row's idbitacora column holds the cloud id, which is the link between the two
            // logs. A b_Procesado of 1 marks the row as already delivered.
            Assert.Equal(response.IdBitacoraCloud, Convert.ToInt32(row["idbitacora"]));
            Assert.Equal(1, Convert.ToInt32(row["b_Procesado"]));
            Assert.Equal(model.Referencia, (string)_standIns.CloudEntry(response.IdBitacoraCloud)["referencia"]);
        }

        [Fact]
        public void UpdateBitacora_CompletesTheRowAndTheCloudEntry()
        {
            var inserted = BitacoraHelper.InsertBitacora(StandIns.NewInsert());
            var update = new UpdateBitacora();
            update.BitacoraIntegraciones.IdBitacoraIntegraciones = inserted.IdBitacoraIntegraciones;
            update.BitacoraIntegraciones.CodigoEstatus = "201";
            update.BitacoraIntegraciones.DescripcionStatus = "Creado";
            update.BitacoraCloud.IdBitacora = inserted.IdBitacoraCloud;
            update.BitacoraCloud.Situacion = Situacion.Exito;
            update.BitacoraCloud.Resultado = "Pedido surtido";

            var response = BitacoraHelper.UpdateBitacora(update);

            Assert.True(response.Success);
            Assert.Empty(response.Errores);
            Assert.Equal(inserted.IdBitacoraCloud, response.IdBitacoraCloud);
            var row = StandIns.Row(inserted.IdBitacoraIntegraciones);
            Assert.Equal("201", row["statusCode"]);
            Assert.Equal("Creado", row["descripcionStatus"]);
            // Each document path is split across two columns, the folder and the file name, so
            // both are combined before checking the disk.
            Assert.True(File.Exists(Path.Combine((string)row["RutaDocumentoRespuesta"], (string)row["NombreDocumentoRespuesta"])));
            // The request document is JSON that includes the IdClienteConfiguracion property name.
            Assert.Contains("\"IdClienteConfiguracion\"", File.ReadAllText(Path.Combine((string)row["RutaDocumentoPeticion"], (string)row["NombreDocumentoPeticion"])));
            var entry = _standIns.CloudEntry(inserted.IdBitacoraCloud);
            Assert.Equal((int)Situacion.Exito, (int)entry["situacion"]);
            Assert.Equal("Pedido surtido", (string)entry["resultado"]);
        }

        [Fact]
        public void ModelErrors_ComeBackInErrores_WithNothingWritten()
        {
            int before = StandIns.CountRows();
            var withoutClient = StandIns.NewInsert();
            withoutClient.IdClienteConfiguracion = null;

            var noClient = BitacoraHelper.InsertBitacora(withoutClient);
            var noProcess = BitacoraHelper.InsertBitacora(StandIns.NewInsert(claveProceso: null));

            // Each missing required field comes back as its own message with Success false. The
            // count taken before and after shows that no row was written for either call.
            Assert.False(noClient.Success);
            Assert.Equal(new[] { "IdClienteConfiguración es requerido" }, noClient.Errores);
            Assert.False(noProcess.Success);
            Assert.Equal(new[] { "ClaveProceso es requerido" }, noProcess.Errores);
            Assert.Equal(before, StandIns.CountRows());
        }

        [Fact]
        public void CloudRefusal_LeavesTheRowPendingWithTheMessage()
        {
            var model = StandIns.NewInsert();
            // 9 is outside the values the cloud accepts (1, 2, 3, per the expected message), so
            // the cloud refuses the entry while the local insert still goes through.
            model.BitacoraCloud.TipoProceso = (TipoProceso)9;

            var response = BitacoraHelper.InsertBitacora(model);

            const string message = "Ocurrió un error al registrar en BitacoraCloud: tipo_proceso no es un valor válido (1, 2, 3).";
            // Success stays true because the local row exists. The cloud failure shows only as
            // IdBitacoraCloud 0 plus the message, and the message is also stored in the row's
            // errores column. The row stays in GetPendingRows for a later sync pass.
            Assert.True(response.Success);
            Assert.Equal(0, response.IdBitacoraCloud);
            Assert.Equal(new[] { message }, response.Errores);
            var row = StandIns.Row(response.IdBitacoraIntegraciones);
            Assert.Equal(message, row["errores"]);
            Assert.Contains(new BitacoraIntegracionesService(new Settings()).GetPendingRows(), r => r.idtransaction == response.IdBitacoraIntegraciones);
        }
    }
}
