/*
 * Checks that BitacoraCloudService reports cloud-side failures by returning id 0 and a Spanish
 * error message instead of throwing. The two cases are a token request with the wrong client
 * secret and an update of an entry the cloud does not hold. Each call builds the service from a
 * new Settings, so it reads the shared settings file that StandIns writes.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Models;
using BitacoraHelper.Services;
using Xunit;

namespace BitacoraHelper.Tests
{
    /// <summary>
    /// The cloud client's error paths, against the cloud stand-in. A refused insert and an
    /// unreachable cloud are in BitacoraHelperTests and SyncTaskTests.
    /// </summary>
    [Collection("Bitacora")]
    public class BitacoraCloudServiceTests
    {
        private readonly StandIns _standIns;

        public BitacoraCloudServiceTests(StandIns standIns) => _standIns = standIns;

        [Fact]
        public void WrongClientSecret_GivesTheUnauthorizedMessage()
        {
            (int id, string error) = (-1, null);

            // WithSetting swaps in the wrong secret only while the lambda runs. The call therefore
            // has to happen inside it, and the tuple is assigned there before the original file is
            // restored.
            _standIns.WithSetting("ClientSecret", "otro-secreto", () =>
                (id, error) = new BitacoraCloudService(new Settings()).InsertBitacoraCloud(StandIns.NewInsert()));

            Assert.Equal(0, id);
            Assert.Equal("Ocurrió un error al registrar en BitacoraCloud: Authorization has been denied for this request.", error);
        }

        [Fact]
        public void UpdateOfAnEntryTheCloudDoesNotHold_GivesTheBadRequestMessage()
        {
            var update = new UpdateBitacora();
            update.BitacoraCloud.IdBitacora = 999999;

            (int id, string error) = new BitacoraCloudService(new Settings()).UpdateBitacoraCloud(update);

            Assert.Equal(0, id);
            Assert.Equal("Ocurrió un error al actualizar en BitacoraCloud: No existe la bitácora con id_bitacora 999999.", error);
        }
    }
}
