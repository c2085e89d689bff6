/*
 * Processing states of an origin record: not processed, processed, error.
 */
namespace BitacoraHelper.Models
{
    public enum EstatusOrigen
    {
        NoProcesado = 0,
        Procesado = 1,
        Error = 2
    }
}
