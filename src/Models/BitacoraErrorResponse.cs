/*
 * Holds a list of error message strings under errores.
 */
using System.Collections.Generic;

namespace BitacoraHelper.Models
{
    public class BitacoraErrorResponse
    {
        public BitacoraErrorResponse()
        {
        }

        public List<string> errores { get; set; }
    }
}
