/*
 * Carries the message text of an unauthorized response in Message.
 */
namespace BitacoraHelper.Models
{
    public class BitacoraUnauthorizedResponse
    {
        public BitacoraUnauthorizedResponse()
        {
        }

        public string Message { get; set; }
    }
}
