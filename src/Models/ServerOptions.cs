/*
 * Groups two endpoint URLs with a client id and secret for authentication.
 */
namespace BitacoraHelper.Models
{
    public class ServerOptions
    {
        public string ExternalUrl { get; set; }
        public string BitacoraApiUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
