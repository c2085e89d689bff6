/*
 * Exposes the validated ApplicationSettings to consumers such as DBConnection.
 */
namespace BitacoraHelper.Configuration
{
    public interface ISettings
    {
        ApplicationSettings ApplicationSettings { get; }
    }
}
