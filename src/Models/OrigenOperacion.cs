/*
 * Direction of an operation: received (1) or sent (2).
 */
namespace BitacoraHelper.Models
{
    public enum OrigenOperacion
    {
        Recepcion = 1,

        Envio = 2
    }
}
