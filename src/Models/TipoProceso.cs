/*
 * Process kinds numbered 1 to 3: simple, web service, web.
 */
namespace BitacoraHelper.Models
{
    public enum TipoProceso
    {
        Simple = 1,

        Webservice = 2,
        
        Web = 3,
    }
}
