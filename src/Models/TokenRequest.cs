/*
 * Token request body for the OAuth 2.0 client credentials grant. The constructor takes the client
 * id and secret and fixes scope to "bps_api" and grant_type to "client_credentials".
 */
namespace BitacoraHelper.Models
{
    public class TokenRequest
    {
        public string client_id { set; get; }
        public string scope { set; get; }
        public string grant_type { set; get; }
        public string client_secret { set; get; }
        public TokenRequest(string clientidentifier,string clientsecret)
        {
            client_id = clientidentifier;
            client_secret = clientsecret;
            scope = "bps_api";
            grant_type = "client_credentials";
        }
    }
}
