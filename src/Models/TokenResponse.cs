/*
 * Token endpoint reply; expires_in is kept as text, not a number.
 */
namespace BitacoraHelper.Models
{
    public class TokenResponse
    {
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string token_type { get; set; }
    }
}
