using Newtonsoft.Json;
using System;
using System.IO;
using RestSharp;
using Newtonsoft.Json.Linq;

namespace BitacoraHelper.Helpers
{
    #region LogFileHelper
    public static class LogFileHelper
    {
        /// <summary>
        /// Obtiene la ruta configurada en el archivo de configuracion
        /// </summary>
        /// <returns>String de la ruta configurada</returns>
        public static string ObtenerPath()
        {
            // Read on every call, so a changed setting takes effect on the next file written.
            return BitacoraSettingsHelper.GetSetting<string>("DirectorioDeBitacora");
        }

        /// <summary>
        /// Obtiene la ruta configurada y guarda el archivo en formato txt con la fecha
        /// </summary>
        /// <param name="NombreProceso">Nombre proceso a guardar</param>
        /// <param name="IdDealer">Id Dealer al que pertenece</param>
        /// <param name="CodigoError">Codigo del error en caso de existir</param>
        /// <param name="DescripcionError">Descripcion del error en caso de existir</param>
        /// <param name="Datos">Datos a guardar</param>
        /// <returns>Nombre del archivo guardado</returns>
        public static string GuardarArchivo(string NombreProceso, string IdDealer, string CodigoError, string DescripcionError, object Datos)
        {
            string DirectorioArchivo = ObtenerPath();
            // The name is process name with spaces removed, dealer id and local time to the
            // millisecond, e.g. "Carga Autos", "12" at 14:05:09.250 on 3 Mar 2024 gives
            // "CargaAutos_12_20240303140509250.txt", so the response file of an operation completed
            // within the same second does not overwrite its request file.
            string NombreArchivo = String.Format("{0}_{1}_{2}.txt", NombreProceso.Replace(" ", ""), IdDealer, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            string JSON;
            // Only when both error code and description are non-empty is the data wrapped in an
            // error model; otherwise only the data is written.
            if (!string.IsNullOrEmpty(CodigoError) && !string.IsNullOrEmpty(DescripcionError))
            {
                JSON = JsonConvert.SerializeObject(new ErrorLogModel() { CodigoError = CodigoError, DescripcionError = DescripcionError, Datos = Datos }, Formatting.Indented);
            }
            else
            {
                JSON = JsonConvert.SerializeObject(Datos, Formatting.Indented);
            }

            // Creating the folder first keeps the write from failing on a missing directory.
            if (!Directory.Exists(DirectorioArchivo))
            {
                Directory.CreateDirectory(DirectorioArchivo);
            }

            File.WriteAllText(Path.Combine(DirectorioArchivo, NombreArchivo), JSON);
            return NombreArchivo;
        }

    }
    #endregion
}
