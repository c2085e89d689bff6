using BitacoraHelper.Models;
using BitacoraHelper.Models.Task;
using BitacoraHelper.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace BitacoraHelper.Tasks
{
    public class SyncTask
    {
        /// <summary>
        /// {0} is replaced by ProductName to form FullName.
        /// </summary>
        public static string ServiceName = "LORVAREN-BitacoraSincronizador-{0}";
        public static string ProductName = "";
        public static string FullName => string.Format(ServiceName, ProductName);
        private static BitacoraCloudService bitacoraCloudService = null;
        private static BitacoraIntegracionesService bitacoraIntegracionesService = null;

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

        private static object GetJsonData(string filepath)
        {
            return JsonConvert.DeserializeObject<object>(File.ReadAllText(filepath));
        }

        /// <summary>
        /// intento is passed through as the attempt number recorded with the update.
        /// </summary>
        private static void InsertUpdateBitacora(ResponseBitacoraHelper response, int intento)
        {
            _bitacoraIntegracionesService.UpdateIdBitacoraCloudAndErrors(response, intento);
        }

        /// <summary>
        /// Collects every problem rather than stopping at the first one, so all reasons are
        /// reported.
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
            else if (!Guid.TryParse(model.clavecliente, out Guid guidIdCliente))
            {
                isValid = false;
                errors.Add("La clave del cliente del campo idCliente de la tabla de bitacoraIntegraciones no tiene el formato correcto. Este dato debe ser un GUID.");
            }

            if (string.IsNullOrEmpty(model.requestfilepath))
            {
                isValid = false;
                errors.Add("No es posible recuperar los datos del documento de petición ya que no se tiene una ruta definida.");
            }

            // Still checked when the path is empty. File.Exists returns false then, so an empty
            // path yields both messages.
            if (!File.Exists(model.requestfilepath))
            {
                isValid = false;
                errors.Add("No es posible recuperar los datos del documento de petición ya que no pudo ser encontrado el archivo en la ruta definida.");
            }
            return isValid;
        }
    }
}
