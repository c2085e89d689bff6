/*
 * Keeps the SQL Server table bitacoraIntegraciones in step with log operations and finds rows
 * still waiting for the cloud sync. An insert looks up the method name, has LogFileHelper produce
 * the request file, then inserts a row pointing at that file and returns its id. An update does
 * the same for the response file. UpdateIdBitacoraCloudAndErrors records the cloud id or the
 * errors after the cloud call. GetPendingRows returns rows with no cloud id and fewer attempts
 * than the configured maximum. The insert and both updates rethrow failures as a new Exception
 * carrying only the inner message.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Models;
using BitacoraHelper.Models.Task;
using BitacoraHelper.Data;
using BitacoraHelper.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace BitacoraHelper.Services
{
    public class BitacoraIntegracionesService
    {
        /// <summary>
        /// Built in the constructor from the same settings; every query in this class goes through
        /// it.
        /// </summary>
        private readonly DBConnection _dbConnection;
        private readonly ISettings _settings;

        public BitacoraIntegracionesService(ISettings settings)
        {
            _settings = settings;
            _dbConnection = new DBConnection(settings);
        }

        #region BitacoraIntegraciones

        /// <summary>
        /// Inserta un registro en BitacoraIntegraciones, realizar la consulta SQL en este caso es el INSERT
        /// </summary>
        /// <param name="model">Parametros a enviar</param>
        /// <returns></returns>
        public int InsertBitacoraIntegraciones(InsertBitacora model)
        {
            // Steps run in order: method lookup, request file, client key lookup, then the insert.
            // A failure at any step, including an unknown ClaveProceso, surfaces as one wrapped
            // Exception.
            try
            {

                List<System.Data.SqlClient.SqlParameter> sqlparameters =
                    new List<System.Data.SqlClient.SqlParameter>();
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@ClaveProceso",model.BitacoraCloud.ClaveProceso));
                // Rows[0] throws when no metodos row has this claveMetodo, so an unknown key stops
                // the insert before GuardarArchivo runs. The insert query repeats this lookup to
                // fill idProducto, idMetodo and nombreMetodo.
                string nombreMetodo = _dbConnection.ReadConsulta("SELECT TOP 1 nombreMetodo FROM metodos WHERE claveMetodo = @ClaveProceso", sqlparameters.ToArray()).Rows[0][0].ToString();

                // The returned name goes to NombreDocumentoPeticion and the ObtenerPath folder to
                // RutaDocumentoPeticion. GetPendingRows joins the two into the request path.
                string nombreArchivo = LogFileHelper.GuardarArchivo(nombreMetodo, model.IdClienteConfiguracion, model.BitacoraCloud.CodigoError, model.BitacoraCloud.MensajeError, model);
                string pathArchivo = LogFileHelper.ObtenerPath();

                // A client id not listed in "Clientes" gives a null key, stored as "" below.
                var idCliente = BitacoraSettingsHelper.GetSetting<JArray>("Clientes").ToObject<Clientes[]>().FirstOrDefault(x => x.id.Equals(model.IdClienteConfiguracion))?.claveCliente;

                sqlparameters = new List<System.Data.SqlClient.SqlParameter>();
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@IdDealer", model.IdClienteConfiguracion));
                // A parameter whose value is null is not sent and the query fails, so null becomes
                // "" here and for Usuario.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@Referencia", model.Referencia ?? ""));
                // Origin is always Recepcion ("1") and the SQL converts it to varchar(5).
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@OrigenOperacion", Convert.ToString((int)OrigenOperacion.Recepcion)));
                // Passed again because the insert query runs its own metodos lookup.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@ClaveProceso", model.BitacoraCloud.ClaveProceso));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@Usuario", string.IsNullOrEmpty(model.ReferenciaUsuario) ? "" : model.ReferenciaUsuario));
                // New rows start as NoProcesado; UpdateBitacoraIntegraciones later writes the
                // update model's value, which defaults to Procesado.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@StatusOrigen", Convert.ToString((int)EstatusOrigen.NoProcesado)));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@StatusCode", model.BitacoraIntegraciones.CodigoEstatus));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@Estatus", (int)StatusBitacoraIntegraciones.Activo));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@VersionProducto", model.Version));
                // Request files are recorded with the fixed extension TXT.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@ExtensionDocumentoPeticion", "TXT"));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@nombreDocumentoPeticion", nombreArchivo));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@rutaDocumentoPeticion", pathArchivo));
                // GetPendingRows hands this column back as clavecliente; a null key is stored as
                // "".
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@IdCliente", idCliente ?? ""));

                // The query ends with SELECT SCOPE_IDENTITY(), a numeric(38,0) value in SQL
                // Server, which Convert.ToInt32 turns into the id; e.g. 42M becomes 42.
                return Convert.ToInt32(_dbConnection.Insert(QueryInsertBitacoraIntegraciones(), sqlparameters.ToArray()));
            }
            catch (Exception ex)
            {
                throw new Exception("Ocurrió un error al registrar en BitacoraIntegraciones: " + ex.Message);
            }
        }

        /// <summary>
        /// Actualiza el campo IdBitacoraCloud del insert
        /// </summary>
        /// <param name="response"></param>
        /// <param name="intentos"></param>
        public int UpdateIdBitacoraCloudAndErrors(ResponseBitacoraHelper response, int intentos = 0)
        {
            // A positive IdBitacoraCloud sets the processed stamps and b_Procesado to 1. A cloud
            // id of 0 leaves the stamps NULL and b_Procesado at 0, so GetPendingRows returns the
            // row again while its attempts stay below the maximum. intentos is written as given,
            // so the caller passes the new attempt count, and the default 0 resets it.
            try
            {
                List<System.Data.SqlClient.SqlParameter> sqlparameters =
                    new List<System.Data.SqlClient.SqlParameter>();

                sqlparameters
                    .Add(new System.Data.SqlClient.SqlParameter("@IdBitacoraIntegraciones", response.IdBitacoraIntegraciones));
                sqlparameters
                   .Add(new System.Data.SqlClient.SqlParameter("@IdBitacoraCloud", response.IdBitacoraCloud));
                // Messages are joined one per line; e.g. ["a", "b"] becomes "a\r\nb", and an empty
                // list stores "".
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@Errores", response.Errores.Any() ? string.Join("\r\n", response.Errores) : "")
                {
                    SqlDbType = SqlDbType.VarChar,
                    IsNullable = true
                });
                // DBNull.Value stores NULL when no cloud id came back. The explicit SqlDbType
                // keeps the type set even for a NULL value.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@FechaHoraProcesado", response.IdBitacoraCloud > 0 ? DateTime.Now : (object)DBNull.Value)
                {
                    SqlDbType = SqlDbType.DateTime,
                    IsNullable = true
                });
                sqlparameters
               .Add(new System.Data.SqlClient.SqlParameter("@FechaProcesado", response.IdBitacoraCloud > 0 ? DateTime.Now : (object)DBNull.Value)
               {
                   SqlDbType = SqlDbType.Date,
                   IsNullable = true
               });
                // The time goes as an "HH:mm:ss" string, e.g. "14:05:09", so fractions of a second
                // are dropped.
                sqlparameters
               .Add(new System.Data.SqlClient.SqlParameter("@HoraProcesado", response.IdBitacoraCloud > 0 ? DateTime.Now.ToString("HH:mm:ss") : (object)DBNull.Value)
               {
                   SqlDbType = SqlDbType.Time,
                   IsNullable = true
               });
                // 1 exactly when a cloud id is present; this column and idbitacora are what the
                // pending query filters on.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@b_Procesado", (response.IdBitacoraCloud > 0 ? 1 : 0)));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@intentosSincronizacion", intentos));
                return Convert.ToInt32(_dbConnection.Insert(QueryUpdateIdBitacoraCloudAndErrors(), sqlparameters.ToArray()));
            }
            catch (Exception ex)
            {
                throw new Exception("Ocurrió un error al registrar en BitacoraIntegraciones: " + ex.Message);
            }
        }

        /// <summary>
        /// Actualiza un registro en BitacoraIntegraciones, realizar la consulta SQL en este caso es el Update
        /// </summary>
        /// <param name="model">Parametros a enviar</param>
        /// <returns></returns>
        public bool UpdateBitacoraIntegraciones(UpdateBitacora model)
        {
            // Looks up the row's NombreMetodo and dealerId to name the response file, then sets
            // the response stamps, status fields, file location, Intentos and StatusOrigen. An id
            // with no row throws at Rows[0] and is rethrown wrapped. Otherwise the result is true
            // when Update reports a positive count.
            try
            {
                List<System.Data.SqlClient.SqlParameter> sqlparameters =
                    new List<System.Data.SqlClient.SqlParameter>();
                sqlparameters
                    .Add(new System.Data.SqlClient.SqlParameter("@IdTransaccion", model.BitacoraIntegraciones.IdBitacoraIntegraciones));
                var dealerquery = _dbConnection.ReadConsulta("SELECT TOP 1 NombreMetodo, dealerId FROM bitacoraIntegraciones WHERE idTransaccion = @IdTransaccion", sqlparameters.ToArray());
                // The stored NombreMetodo and dealerId come from the insert's metodos lookup and
                // IdClienteConfiguracion, so the response file is named from the same values as
                // the request file.
                string nombreArchivo = LogFileHelper.GuardarArchivo(dealerquery.Rows[0][0].ToString(), dealerquery.Rows[0][1].ToString(), model.BitacoraCloud.CodigoError, model.BitacoraCloud.MensajeError, model);
                string pathArchivo = LogFileHelper.ObtenerPath();

                sqlparameters = new List<System.Data.SqlClient.SqlParameter>();
                sqlparameters
                    .Add(new System.Data.SqlClient.SqlParameter("@IdBitacoraIntegraciones", model.BitacoraIntegraciones.IdBitacoraIntegraciones));
                // Unlike the insert model, the update model has no "200" default, so an unset
                // CodigoEstatus is stored as "".
                sqlparameters
                   .Add(new System.Data.SqlClient.SqlParameter("@StatusCode", model.BitacoraIntegraciones.CodigoEstatus ?? ""));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@DescripcionStatus", model.BitacoraIntegraciones.DescripcionStatus ?? ""));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@ExtensionDocumentoRespuesta", "TXT"));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@NombreDocumentoRespuesta", nombreArchivo));
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@RutaDocumentoRespuesta", pathArchivo));
                // Written as given; the insert starts this column at 0.
                sqlparameters
                .Add(new System.Data.SqlClient.SqlParameter("@Intentos", model.BitacoraIntegraciones.Intentos));
                sqlparameters
               .Add(new System.Data.SqlClient.SqlParameter("@StatusOrigen", model.BitacoraIntegraciones.StatusOrigen ?? ""));
                return _dbConnection.Update(QueryUpdateBitacoraIntegraciones(), sqlparameters.ToArray()) > 0;
            }
            catch (Exception ex)
            {
                throw new Exception("Ocurrió un error al actualizar en BitacoraIntegraciones: " + ex.Message);
            }
        }

        /// <summary>
        /// Metodo para obtener los registros que no han sido sincronizados
        /// </summary>
        /// <returns></returns>
        public List<BitacoraIntegracionesModel> GetPendingRows()
        {
            // Rows come back in whatever order SQL Server yields, since the query has no ORDER BY.
            var pendingRows = new List<BitacoraIntegracionesModel>();
            // "0" is passed as the fallback, and with the strict "<" filter a maximum of 0 returns
            // no rows; e.g. a maximum of 3 returns rows with 0, 1 or 2 attempts. A non-integer
            // setting throws FormatException, which this method does not wrap.
            int maxTries = Convert.ToInt32(BitacoraSettingsHelper.GetSetting<string>("IntentosMaximosSincronizacion", "0"));
            var parameters = new System.Data.SqlClient.SqlParameter[] { 
                new System.Data.SqlClient.SqlParameter("@IntentosMaximos", maxTries)
            };
            
            var pendingTable = _dbConnection.ReadConsulta(QueryGetPendingRows(), parameters);
            if (pendingTable.Rows.Count > 0)
            {
                foreach (DataRow item in pendingTable.Rows)
                {
                    // DataRow column lookup by name ignores case, so rutaDocumentoRespuesta finds
                    // RutaDocumentoRespuesta. A NULL column reads as "" through DBNull's ToString.
                    string requestFilePath = item["RutaDocumentoPeticion"].ToString();
                    string requestFileName = item["NombreDocumentoPeticion"].ToString();
                    string responseFilePath = item["rutaDocumentoRespuesta"].ToString();
                    string responseFileName = item["nombreDocumentoRespuesta"].ToString();
                    string clavecliente = item["idCliente"].ToString();
                    int idTransaccion = Convert.ToInt32(item["idTransaccion"]);
                    // Never DBNull, since the query wraps this column in ISNULL(..., 0).
                    int intentosSincronizacion = Convert.ToInt32(item["intentosSincronizacion"]);

                    pendingRows.Add(new BitacoraIntegracionesModel
                    {
                        idtransaction = idTransaccion,
                        requestfilepath = System.IO.Path.Combine(requestFilePath, requestFileName),
                        responsefilepath = (!string.IsNullOrEmpty(responseFilePath) && !string.IsNullOrEmpty(responseFileName))
                                            ? System.IO.Path.Combine(responseFilePath, responseFileName)
                                            : null,
                        clavecliente = clavecliente,
                        tries = intentosSincronizacion
                    });
                }
            }

            return pendingRows;
        }

        #endregion

        #region BitacoraIntegraciones Queries

        /// <summary>
        ///  Query de Bitacora integraciones insert
        /// </summary>
        /// <returns></returns>
        private static string QueryInsertBitacoraIntegraciones()
        {
            // One batch: read the metodos row for @ClaveProceso into variables, insert the row,
            // then return the new identity. Without a matching method the variables stay NULL, but
            // the caller has already thrown on that case.
            StringBuilder query = new StringBuilder();

            query.AppendLine("  DECLARE @idMetodo INT  ");
            query.AppendLine("  DECLARE @idProducto VARCHAR(40)  ");
            query.AppendLine("  DECLARE @nombreMetodo VARCHAR(100)  ");
            query.AppendLine("  ");
            query.AppendLine("  SELECT   ");
            query.AppendLine("       @idProducto = m.idProducto  ");
            query.AppendLine("      , @idMetodo = m.idMetodo  ");
            query.AppendLine(" \t    , @nombreMetodo = m.nombreMetodo ");
            // NOLOCK reads the metodos row without taking shared locks.
            query.AppendLine("  FROM metodos m  WITH (NOLOCK)  ");
            query.AppendLine("  WHERE m.claveMetodo = @ClaveProceso ");
            query.AppendLine("  ");
            query.AppendLine(" INSERT INTO bitacoraIntegraciones (  ");
            query.AppendLine(" \t  idProducto ");
            query.AppendLine(" \t, dealerId ");
            query.AppendLine(" \t, idMetodo ");
            query.AppendLine(" \t, NombreMetodo");
            query.AppendLine(" \t, fechaHoraEnvio ");
            query.AppendLine(" \t, fechaEnvio ");
            query.AppendLine(" \t, horaEnvio ");
            query.AppendLine(" \t, origenOperacion ");
            query.AppendLine(" \t, statusCode ");
            query.AppendLine(" \t, usuario ");
            query.AppendLine(" \t, fechaRegistro ");
            query.AppendLine(" \t, horaRegistro ");
            query.AppendLine(" \t, intentos ");
            query.AppendLine(" \t, statusOrigen ");
            query.AppendLine(" \t, FechaHoraAlta ");
            query.AppendLine(" \t, FechaAlta ");
            query.AppendLine(" \t, HoraAlta ");
            query.AppendLine(" \t, Status ");
            query.AppendLine(" \t, VersionProducto ");
            query.AppendLine(" \t, referencia ");
            query.AppendLine(" \t, ExtensionDocumentoPeticion ");
            query.AppendLine(" \t, NombreDocumentoPeticion ");
            query.AppendLine(" \t, RutaDocumentoPeticion ");
            query.AppendLine(" \t, idCliente ");
            query.AppendLine(" \t, intentosSincronizacion ");
            query.AppendLine("  )  ");
            query.AppendLine("  VALUES (  ");
            query.AppendLine(" \t  @idProducto ");
            query.AppendLine(" \t, @IdDealer ");
            query.AppendLine(" \t, @idMetodo ");
            query.AppendLine(" \t, @nombreMetodo ");
            query.AppendLine(" \t, GETDATE()");
            // GETDATE() is evaluated once per statement, so these columns share one instant. The
            // smalldatetime columns round it to the minute; e.g. 14:05:40 is stored as 14:06.
            query.AppendLine(" \t, CONVERT(SMALLDATETIME, GETDATE())  ");
            query.AppendLine(" \t, CONVERT(TIME, GETDATE())  ");
            query.AppendLine(" \t, convert(varchar(5), @OrigenOperacion)");
            query.AppendLine(" \t, @StatusCode ");
            query.AppendLine(" \t, @Usuario ");
            query.AppendLine(" \t, CONVERT(SMALLDATETIME, GETDATE())  ");
            query.AppendLine(" \t, CONVERT(TIME, GETDATE())  ");
            // intentos here and intentosSincronizacion at the end both start at 0.
            query.AppendLine(" \t, 0 ");
            query.AppendLine(" \t, convert(varchar(5), @StatusOrigen)");
            query.AppendLine(" \t, GETDATE() ");
            query.AppendLine(" \t, CONVERT(SMALLDATETIME, GETDATE())  ");
            query.AppendLine(" \t, CONVERT(TIME, GETDATE())  ");
            query.AppendLine(" \t, @Estatus ");
            query.AppendLine(" \t, @VersionProducto");
            query.AppendLine(" \t, @Referencia");
            query.AppendLine(" \t, @ExtensionDocumentoPeticion");
            query.AppendLine(" \t, @NombreDocumentoPeticion");
            query.AppendLine(" \t, @RutaDocumentoPeticion");
            query.AppendLine(" \t, @IdCliente");
            query.AppendLine(" \t, 0");
            query.AppendLine("  )  ");
            query.AppendLine("  ");
            // SCOPE_IDENTITY returns the identity created in this scope, not one created by a
            // trigger.
            query.AppendLine(" SELECT SCOPE_IDENTITY() AS[SCOPE_IDENTITY];  ");

            return query.ToString();
        }

        /// <summary>
        /// Query de Bitacora integraciones update
        /// </summary>
        /// <returns></returns>
        private static string QueryUpdateBitacoraIntegraciones()
        {
            // Every stamp shares one GETDATE(). FechaRegistro and HoraRegistro are overwritten as
            // well, so afterwards they hold the update time rather than the insert time.
            StringBuilder query = new StringBuilder();

            query.AppendLine("UPDATE bitacoraIntegraciones SET");
            query.AppendLine("fechaHoraRespuesta = CONVERT(DATETIME, GETDATE()),");
            query.AppendLine("FechaRespuesta = CONVERT(SMALLDATETIME, GETDATE()),");
            query.AppendLine("HoraRespuesta = CONVERT(TIME, GETDATE()),");
            query.AppendLine("statusCode = @StatusCode,");
            query.AppendLine("descripcionStatus = @DescripcionStatus,");
            query.AppendLine("ExtensionDocumentoRespuesta = @ExtensionDocumentoRespuesta,");
            query.AppendLine("NombreDocumentoRespuesta = @NombreDocumentoRespuesta,");
            query.AppendLine("RutaDocumentoRespuesta = @RutaDocumentoRespuesta,");
            query.AppendLine("FechaRegistro = CONVERT(DATE, GETDATE()),");
            query.AppendLine("HoraRegistro = CONVERT(TIME, GETDATE()),");
            query.AppendLine("Intentos = @Intentos,");
            query.AppendLine("StatusOrigen = @statusOrigen");
            query.AppendLine("WHERE idTransaccion = @IdBitacoraIntegraciones;");

            return query.ToString();
        }

        /// <summary>
        /// Query de Bitacora integraciones update
        /// </summary>
        /// <returns></returns>
        private static string QueryUpdateIdBitacoraCloudAndErrors()
        {
            // Writes the cloud id and errors with the processed stamps; idbitacora and b_Procesado
            // set here decide whether QueryGetPendingRows returns the row.
            return @"UPDATE bitacoraIntegraciones SET
                            idbitacora = @IdBitacoraCloud,
                            errores = @Errores,
                            FechaHoraProcesado = @FechaHoraProcesado,
                            FechaProcesado = @FechaProcesado,
                            HoraProcesado = @HoraProcesado,
                            b_Procesado = @b_Procesado,
                            intentosSincronizacion = @intentosSincronizacion
                            WHERE idTransaccion = @IdBitacoraIntegraciones";
        }

        /// <summary>
        /// Query para obtener las filas pendientes de sincronización
        /// </summary>
        /// <returns></returns>
        private static string QueryGetPendingRows()
        {
            // A row is pending when b_Procesado equals 0, its cloud id is NULL or 0, and its
            // attempts, with NULL counted as 0, are below the maximum. b_Procesado is compared
            // directly, so a NULL there does not count as 0.
            return @"SELECT idTransaccion, 
                            RutaDocumentoPeticion, 
                            NombreDocumentoPeticion, 
                            rutaDocumentoRespuesta, 
                            nombreDocumentoRespuesta, 
                            idCliente, 
                            ISNULL(intentosSincronizacion, 0) intentosSincronizacion
                     FROM bitacoraIntegraciones 
                     WHERE b_Procesado = 0 AND ISNULL(idbitacora, 0) = 0
                     AND ISNULL(intentosSincronizacion, 0) < @IntentosMaximos";
        }

        #endregion
    }
}
