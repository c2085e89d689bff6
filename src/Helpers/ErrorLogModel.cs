/*
 * Holds an error code, its description and attached data of any type.
 */
using BitacoraHelper.Models;

namespace BitacoraHelper.Helpers
{
    public class ErrorLogModel
    {
        public string CodigoError { get; set;}
        public string DescripcionError { get; set; }
        public object Datos { get; set; }
    }
}
