/*
 * Client for the cloud log API. Each call gets a token from the identity endpoint, posts the
 * mapped request to the add or update endpoint, and turns the HTTP outcome into an (id, error)
 * pair. On success the error is null and the id is the one the service returned. Every failure,
 * including a thrown exception, yields id 0 with a Spanish message, so these methods do not pass
 * exceptions to callers. The sync wrappers block on the async versions.
 */
using BitacoraHelper.Configuration;
using BitacoraHelper.Helpers;
using BitacoraHelper.Mapping;
using BitacoraHelper.Models;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;
using System.Threading.Tasks;

namespace BitacoraHelper.Services
{
    public class BitacoraCloudService
    {
        private readonly ServerOptions _serverOptions;
        private readonly ISettings _settings;

        public BitacoraCloudService(ISettings settings)
        {
            _settings = settings;
            // The same configured URL fills both ExternalUrl and BitacoraApiUrl; the options are
            // read once, at construction.
            _serverOptions = new ServerOptions
            {
                ExternalUrl = _settings.ApplicationSettings.BitacoraUrl,
                BitacoraApiUrl = _settings.ApplicationSettings.BitacoraUrl,
                ClientId = _settings.ApplicationSettings.ClientId,
                ClientSecret = _settings.ApplicationSettings.ClientSecret,
            };
        }

        public async Task<(int, string)> InsertBitacoraCloudAsync(InsertBitacora model, string clavecliente = null)
        {
            try
            {
                // A new token is requested on every call. TrimEnd('/') keeps a base URL that ends
                // in a slash from producing a double slash before identity/connect/token.
                string token = RequestHelper.GetToken(new TokenRequest(_serverOptions.ClientId, _serverOptions.ClientSecret), $"{_serverOptions.BitacoraApiUrl.TrimEnd('/')}/identity/connect/token", true);

                // TipoVersion from settings must be numeric: Convert.ToInt32 throws otherwise and
                // the catch turns that into an error result. clavecliente goes to the mapper and
                // may be null.
                IRestResponse response = await RequestHelper.NewRequestAsync($"{_serverOptions.BitacoraApiUrl.TrimEnd('/')}/api/v1.0/bitacora/agregar", token, model.ToBitacoraInsertarRequest(Convert.ToInt32(_settings.ApplicationSettings.TipoVersion), clavecliente));
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        BitacoraSuccessResponse successResponse = JsonConvert.DeserializeObject<BitacoraSuccessResponse>(response.Content);
                        return (successResponse.id_bitacora, null);
                    case HttpStatusCode.BadRequest:
                        BitacoraErrorResponse errorResponse = JsonConvert.DeserializeObject<BitacoraErrorResponse>(response.Content);
                        return (0, "Ocurrió un error al registrar en BitacoraCloud: " + string.Join(" ", errorResponse.errores));
                    case HttpStatusCode.Unauthorized:
                        BitacoraUnauthorizedResponse unauthorizedResponse = JsonConvert.DeserializeObject<BitacoraUnauthorizedResponse>(response.Content);
                        return (0, "Ocurrió un error al registrar en BitacoraCloud: " + unauthorizedResponse.Message);
                    // RestSharp reports status 0 when no HTTP response was received, for example
                    // on a connection failure or a timeout.
                    case 0:
                        return (0, "Ocurrió un error al registrar en BitacoraCloud: No se obtuvo respuesta del servicio de bitácora en la nube.");
                    // Any other status, for example 404 or 500, gives a generic message without
                    // the response body.
                    default:
                        return (0, "Ocurrió un error al registrar en BitacoraCloud.");
                }
            }
            catch (Exception exc)
            {
                // Covers token failures, unreadable JSON bodies and mapping errors alike.
                return (0, "Ocurrió un error al registrar en BitacoraCloud: " + exc.Message);
            }
        }

        public (int, string) InsertBitacoraCloud(InsertBitacora model, string clavecliente = null)
        {
            // Task.Run keeps the await off any caller synchronization context, so the blocking
            // Wait cannot deadlock on it; SyncTask calls this form.
            Task<(int, string)> task = Task.Run(async () => await InsertBitacoraCloudAsync(model, clavecliente));
            task.Wait();
            return task.Result;
        }

        public async Task<(int, string)> UpdateBitacoraCloudAsync(UpdateBitacora model)
        {
            try
            {
                string token = RequestHelper.GetToken(new TokenRequest(_serverOptions.ClientId, _serverOptions.ClientSecret), $"{_serverOptions.BitacoraApiUrl.TrimEnd('/')}/identity/connect/token", true);

                // Unlike insert, the update request carries no version or client key.
                IRestResponse response = await RequestHelper.NewRequestAsync($"{_serverOptions.BitacoraApiUrl.TrimEnd('/')}/api/v1.0/bitacora/actualizar", token, model.ToBitacoraActualizarRequest());

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        BitacoraSuccessResponse successResponse = JsonConvert.DeserializeObject<BitacoraSuccessResponse>(response.Content);
                        // BitacoraHelper reports this returned id, not the one that was sent.
                        return (successResponse.id_bitacora, null);
                    case HttpStatusCode.BadRequest:
                        BitacoraErrorResponse errorResponse = JsonConvert.DeserializeObject<BitacoraErrorResponse>(response.Content);
                        return (0, "Ocurrió un error al actualizar en BitacoraCloud: " + string.Join(" ", errorResponse.errores));
                    case HttpStatusCode.Unauthorized:
                        BitacoraUnauthorizedResponse unauthorizedResponse = JsonConvert.DeserializeObject<BitacoraUnauthorizedResponse>(response.Content);
                        return (0, "Ocurrió un error al actualizar en BitacoraCloud: " + unauthorizedResponse.Message);
                    case 0:
                        return (0, "Ocurrió un error al registrar en BitacoraCloud: No se obtuvo respuesta del servicio de bitácora en la nube.");
                    default:
                        return (0, "Ocurrió un error al actualizar en BitacoraCloud.");
                }
            }
            catch (Exception exc)
            {
                return (0, "Ocurrió un error al actualizar en BitacoraCloud: " + exc.Message);
            }
        }

        public (int, string) UpdateBitacoraCloud(UpdateBitacora model)
        {
            Task<(int, string)> task = Task.Run(async () => await UpdateBitacoraCloudAsync(model));
            task.Wait();
            return task.Result;
        }
    }
}
