/*
 * Synchronizes locally stored log rows to the cloud service in the background. Execute takes the
 * pending rows from the integrations service and checks each for a GUID client key and an existing
 * request file. It replays the stored request as an insert and, when a response file is present,
 * as an update, then writes the cloud id, the errors and tries + 1 back for that row. Stored files
 * are read as JSON and mapped to the insert or update models. The services are created lazily and
 * shared across runs.
 */
using BitacoraHelper.Helpers;
using BitacoraHelper.Models;
using BitacoraHelper.Models.Task;
using BitacoraHelper.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace BitacoraHelper.Tasks
{
    public class SyncTask
    {
        public static string ServiceName = "LORVAREN-BitacoraSincronizador-{0}";
        public static string ProductName = "";
        /// <summary>
        /// Fills the {0} placeholder in ServiceName with ProductName; with the default empty
        /// ProductName the name ends in a bare hyphen.
        /// </summary>
        public static string FullName => string.Format(ServiceName, ProductName);
        private static BitacoraCloudService bitacoraCloudService = null;
        private static BitacoraIntegracionesService bitacoraIntegracionesService = null;

        /// <summary>
        /// Kept for the life of the process; the cloud service reads its URL and credentials once
        /// at construction, so later settings changes are not seen here.
        /// </summary>
        private static BitacoraCloudService _bitacoraCloudService
        {
            get
            {
                if (bitacoraCloudService == null)
                {
                    bitacoraCloudService = new BitacoraCloudService(new Configuration.Settings());
                }

                return bitacoraCloudService;
            }
        }

        private static BitacoraIntegracionesService _bitacoraIntegracionesService
        {
            get
            {
                if (bitacoraIntegracionesService == null)
                {
                    bitacoraIntegracionesService = new BitacoraIntegracionesService(new Configuration.Settings());
                }

                return bitacoraIntegracionesService;
            }
        }

        /// <summary>
        /// Sends each pending row to the cloud: its request file as an insert and, once the cloud
        /// gave an id, its response file as an update. Every row gets its outcome and one more
        /// try recorded; one row's failure doesn't stop the others.
        /// </summary>
        public static void Execute()
        {
            foreach (var row in _bitacoraIntegracionesService.GetPendingRows())
            {
                // The row's local id keys the write-back at the end of the loop body.
                var response = new ResponseBitacoraHelper { IdBitacoraIntegraciones = row.idtransaction };
                try
                {
                    // An invalid row makes no cloud call but is still written back with its errors
                    // and a higher try count.
                    if (!ValidatePendingRow(row, out List<string> errors))
                    {
                        response.Errores.AddRange(errors);
                    }
                    else
                    {
                        // The row's idCliente is the client key; the sync settings hold no Clientes.
                        (int idBitacoraCloud, string insertError) = _bitacoraCloudService.InsertBitacoraCloud(GetModel<InsertBitacora>(row.requestfilepath), row.clavecliente);
                        response.IdBitacoraCloud = idBitacoraCloud;
                        if (insertError != null)
                        {
                            response.Errores.Add(insertError);
                        }

                        // The update needs the cloud id from this insert, so it runs only when the
                        // insert returned a positive id; a row without a response file stops after
                        // the insert.
                        if (idBitacoraCloud > 0 && !string.IsNullOrEmpty(row.responsefilepath))
                        {
                            UpdateBitacora update = GetModel<UpdateBitacora>(row.responsefilepath);
                            // The stored response file carries no cloud id yet, so the one just
                            // returned is set here; a file without a BitacoraCloud part throws
                            // here and is caught below.
                            update.BitacoraCloud.IdBitacora = idBitacoraCloud;
                            (int _, string updateError) = _bitacoraCloudService.UpdateBitacoraCloud(update);
                            if (updateError != null)
                            {
                                response.Errores.Add(updateError);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any failure, for example a malformed file, is recorded against this row only
                    // and the loop goes on.
                    response.Errores.Add(exc.Message);
                }

                // Runs for every row whatever happened, so tries grows by one per pass; for
                // example, a row at 2 tries is stored with 3.
                InsertUpdateBitacora(response, row.tries + 1);
            }
        }

        private static object GetJsonData(string filepath)
        {
            return JsonConvert.DeserializeObject<object>(File.ReadAllText(filepath));
        }

        /// <summary>
        /// A file holds the model itself or, when the call carried an error code and message, an
        /// ErrorLogModel whose Datos is the model (LogFileHelper.GuardarArchivo).
        /// </summary>
        private static T GetModel<T>(string filepath)
        {
            // The cast requires a JSON object at the root; an array or a scalar throws
            // InvalidCastException, which Execute catches.
            var data = (JObject)GetJsonData(filepath);
            return (data[nameof(ErrorLogModel.Datos)] ?? data).ToObject<T>();
        }

        private static void InsertUpdateBitacora(ResponseBitacoraHelper response, int intento)
        {
            _bitacoraIntegracionesService.UpdateIdBitacoraCloudAndErrors(response, intento);
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so a single write-back can
        /// report them all.
        /// </summary>
        private static bool ValidatePendingRow(BitacoraIntegracionesModel model, out List<string> errors)
        {
            errors = new List<string>();
            bool isValid = true;

            if (string.IsNullOrEmpty(model.clavecliente))
            {
                isValid = false;
                errors.Add("No es posible recuperar la clave del cliente del campo idCliente de la tabla de bitacoraIntegraciones");
            }
            else if (!Guid.TryParse(model.clavecliente, out _))
            {
                isValid = false;
                errors.Add("La clave del cliente del campo idCliente de la tabla de bitacoraIntegraciones no tiene el formato correcto. Este dato debe ser un GUID.");
            }

            if (string.IsNullOrEmpty(model.requestfilepath))
            {
                isValid = false;
                errors.Add("No es posible recuperar los datos del documento de petición ya que no se tiene una ruta definida.");
            }

            // File.Exists returns false for a null or empty path, so a row without a path gets
            // both this message and the previous one.
            if (!File.Exists(model.requestfilepath))
            {
                isValid = false;
                errors.Add("No es posible recuperar los datos del documento de petición ya que no pudo ser encontrado el archivo en la ruta definida.");
            }
            return isValid;
        }
    }
}
