/*
 * Deployment stages whose numbers TipoVersionValid accepts for the TipoVersion setting.
 */
namespace BitacoraHelper.Models
{
    public enum TipoVersion
    {
        Desarrollo = 1,

        Piloto = 2,

        Produccion = 3,
    }
}
