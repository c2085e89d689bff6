/*
 * Request body for updating a log entry, filled by ToBitacoraActualizarRequest. The nullable ints
 * are null when the mapped enum value is 0 or below. The text fields hold "" rather than null,
 * except codigo_error and mensaje_error.
 */
using System;

namespace BitacoraHelper.Models
{
    /// <summary>
    ///     Este documento se completara previo a enviar a la api
    /// </summary>
    public class BitacoraActualizarRequest
    {
        public BitacoraActualizarRequest()
        {
        }

        /// <summary>
        /// The only value that selects which entry is updated.
        /// </summary>
        public int id_bitacora { get; set; }
        public int? situacion { get; set; }
        public string codigo_error { get; set; }
        public string mensaje_error { get; set; }
        public string response { get; set; }
        public int? formato_request_response_cliente { get; set; }
        public string request_cliente { get; set; }
        public string response_cliente { get; set; }
        public string referencia { get; set; }
        public string resultado { get; set; }
        public DateTime fecha_hora_actualizacion { get; set; }
    }
}
