/*
 * Two-valued status, with inactive as 0 and active as 1.
 */
namespace BitacoraHelper.Models
{
    public enum StatusBitacoraIntegraciones
    {
        Inactivo = 0,

        Activo = 1
    }
}
