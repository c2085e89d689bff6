/*
 * Numbered formats, 1 to 5, that a request body can take.
 */
namespace BitacoraHelper.Models
{
    public enum FormatoRequest
    {
        Json = 1,

        XML = 2,

        HTML = 3,

        Javascript = 4,

        Text = 5
    }
}
