/*
 * Situation states numbered 1 to 3: registered, error, success.
 */
namespace BitacoraHelper.Models
{
    public enum Situacion
    {
        Registrado = 1,

        Error = 2,

        Exito = 3
    }
}
