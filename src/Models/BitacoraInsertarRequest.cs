/*
 * Request body for creating a log entry, filled field by field by ToBitacoraInsertarRequest. Enum
 * values travel as ints, and the two format fields stay null when the source format is unset.
 * clave_cliente can be null when no configured client matches.
 */
using System;

namespace BitacoraHelper.Models
{
    /// <summary>
    /// Este documento se completara previo a enviar a la api
    /// </summary>
    public class BitacoraInsertarRequest
    {
        public string clave_cliente { get; set; }
        public int tipo_version { get; set; }
        public string version { get; set; }
        public int tipo_proceso { get; set; }
        public string clave_proceso { get; set; }
        public string referencia { get; set; }
        public string modelo_detalle_proceso { get; set; }
        public string url_request { get; set; }
        public int? formato_request_response { get; set; }
        public string request { get; set; }
        public string response { get; set; }
        public int? formato_request_response_cliente { get; set; }
        public string request_cliente { get; set; }
        public string response_cliente { get; set; }
        public string resultado { get; set; }
        /// <summary>
        /// Copied from the caller's FechaHora, not set at mapping time.
        /// </summary>
        public DateTime fecha_hora { get; set; }
        /// <summary>
        /// Declared nullable, but the shown mapping always assigns the int value of Situacion.
        /// </summary>
        public int? situacion { get; set; }
        public string codigo_error { get; set; }
        public string mensaje_error { get; set; }
        public string referencia_usuario { get; set; }

        public BitacoraInsertarRequest()
        {
        }
        
    }
}
