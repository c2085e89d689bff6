/*
 * Exercises BitacoraIntegracionesService directly, without going through the cloud. An unknown
 * process key makes the insert throw an exception with a fixed Spanish prefix and leaves the row
 * count unchanged. GetPendingRows is checked to return only rows that have no cloud id and whose
 * try count is below the limit.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Models;
using BitacoraHelper.Services;
using System;
using System.IO;
using Xunit;

namespace BitacoraHelper.Tests
{
    /// <summary>The local log's rules, against the SQL Server stand-in.</summary>
    [Collection("Bitacora")]
    public class BitacoraIntegracionesServiceTests
    {
        [Fact]
        public void UnknownClaveProceso_FailsAndAddsNoRow()
        {
            int before = StandIns.CountRows();

            var exc = Assert.Throws<Exception>(() =>
                new BitacoraIntegracionesService(new Settings()).InsertBitacoraIntegraciones(StandIns.NewInsert(claveProceso: "NO_EXISTE")));

            Assert.StartsWith("Ocurrió un error al registrar en BitacoraIntegraciones: ", exc.Message);
            Assert.Equal(before, StandIns.CountRows());
        }

        [Fact]
        public void GetPendingRows_TakesUnsentRowsBelowTheTryLimit()
        {
            var service = new BitacoraIntegracionesService(new Settings());
            int pending = service.InsertBitacoraIntegraciones(StandIns.NewInsert());
            int processed = service.InsertBitacoraIntegraciones(StandIns.NewInsert());
            int atLimit = service.InsertBitacoraIntegraciones(StandIns.NewInsert());
            // The row named processed gets cloud id 7, which removes it from the pending set. The
            // row named atLimit gets 3 as the second argument, the same as
            // IntentosMaximosSincronizacion in the settings file. Because it is excluded, the
            // limit is strict: below 3, not 3 or less.
            service.UpdateIdBitacoraCloudAndErrors(new ResponseBitacoraHelper { IdBitacoraIntegraciones = processed, IdBitacoraCloud = 7 });
            service.UpdateIdBitacoraCloudAndErrors(new ResponseBitacoraHelper { IdBitacoraIntegraciones = atLimit }, 3);

            var rows = service.GetPendingRows();

            var row = Assert.Single(rows, r => r.idtransaction == pending);
            Assert.Equal(StandIns.ClaveCliente, row.clavecliente);
            Assert.True(File.Exists(row.requestfilepath));
            // A row that was only inserted has its request document on disk, no response path yet
            // and zero tries.
            Assert.Null(row.responsefilepath);
            Assert.Equal(0, row.tries);
            Assert.DoesNotContain(rows, r => r.idtransaction == processed || r.idtransaction == atLimit);
        }
    }
}
