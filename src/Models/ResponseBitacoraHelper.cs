/*
 * Outcome of a log call with both entry ids and the errors. Errores starts empty, so
 * UpdateIdBitacoraCloudAndErrors can call Any on it.
 */
using System.Collections.Generic;

namespace BitacoraHelper.Models
{
    public class ResponseBitacoraHelper
    {
        public ResponseBitacoraHelper()
        {
            Errores = new List<string>();
        }

        public bool Success { get; set; }
        public int IdBitacoraIntegraciones { get; set; }
        public int IdBitacoraCloud { get; set; }
        public List<string> Errores { get; set; }
    }
}
