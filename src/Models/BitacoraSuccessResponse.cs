/*
 * Success result with a log entry id and the time of the operation.
 */
using System;

namespace BitacoraHelper.Models
{
     public class BitacoraSuccessResponse
    {
        public BitacoraSuccessResponse()
        {
        }

        public int id_bitacora { get; set; }
        public DateTime fecha_hora_operacion { get; set; }
    }
}
