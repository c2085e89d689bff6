/*
 * One entry of the "Clientes" setting, pairing a client id with its key.
 */
using Newtonsoft.Json;

namespace BitacoraHelper.Models
{
    class Clientes
    {
        public string id { set; get; }
        public string claveCliente { set; get; }
    }
}
