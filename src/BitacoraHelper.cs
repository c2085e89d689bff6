/*
 * Records a log entry in two stores, a local integrations store and a cloud log service, and later
 * updates it in both. Insert validates the model and its two parts, writes the local record first
 * and then the cloud one, and finally hands the combined ids and errors back to the local service.
 * Update touches only the parts that carry a positive id. Both service instances are created
 * lazily from Configuration.Settings and shared by all calls. The synchronous wrappers run the
 * async methods on the thread pool and block for the result.
 */
using BitacoraHelper.Infrastructure.Validation;
using BitacoraHelper.Models;
using BitacoraHelper.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BitacoraHelper
{
    public static class BitacoraHelper
    {
        private static BitacoraCloudService bitacoraCloudService;
        private static BitacoraIntegracionesService bitacoraIntegracionesService;

        /// <summary>
        /// Built on first use and then reused, so this class reads settings for the service only
        /// once per process.
        /// </summary>
        private static BitacoraCloudService _bitacoraCloudService
        {
            get
            {
                if (bitacoraCloudService == null)
                {
                    bitacoraCloudService = new BitacoraCloudService(new Configuration.Settings());
                }

                return bitacoraCloudService;
            }
        }

        private static BitacoraIntegracionesService _bitacoraIntegracionesService
        {
            get
            {
                if (bitacoraIntegracionesService == null)
                {
                    bitacoraIntegracionesService = new BitacoraIntegracionesService(new Configuration.Settings());
                }

                return bitacoraIntegracionesService;
            }
        }

        public static async Task<ResponseBitacoraHelper> InsertBitacoraAsync(InsertBitacora model)
        {
            var response = new ResponseBitacoraHelper();
            try
            {
                // ValidateModel checks only the attributes declared on model itself, not inside
                // its nested parts, which is why the two parts are validated separately below.
                if (!model.ValidateModel(out var modelErrors))
                {
                    response.Errores.AddRange(modelErrors);
                    return response;
                }

                // The non-short-circuit | makes both validations run, so the errors of both parts
                // are reported together and both out arrays are assigned; Union drops duplicate
                // messages.
                if (!model.BitacoraCloud.ValidateModel(out var bitacoraCloudErrors) |
                    !model.BitacoraIntegraciones.ValidateModel(out var bitacoraIntegracionesErrors))
                {
                    response.Errores.AddRange(bitacoraCloudErrors.Union(bitacoraIntegracionesErrors).ToArray());
                    return response;
                }

                // The local record is written before the cloud one; if this throws, the cloud call
                // is skipped and the message lands in Errores.
                response.IdBitacoraIntegraciones =
                    _bitacoraIntegracionesService.InsertBitacoraIntegraciones(model);

                (int bitacoraCloudId, string errorBitacoraCloud) = await _bitacoraCloudService.InsertBitacoraCloudAsync(model);
                response.IdBitacoraCloud = bitacoraCloudId;
                // A cloud failure does not clear Success: the id stays 0 and the message is added,
                // so callers must check Errores as well as Success.
                if (errorBitacoraCloud != null)
                {
                    response.Errores.Add(errorBitacoraCloud);
                }

                response.Success = true;
            }
            catch (Exception exc)
            {
                response.Errores.Add(exc.Message);
            }

            // Reached only after the first try completed or threw, not after a validation return.
            // The ids and errors are stored locally with 0 as the attempt count, and any failure
            // there is ignored so the response is still returned.
            try
            {
                _bitacoraIntegracionesService.UpdateIdBitacoraCloudAndErrors(response, 0);
            }
            catch { }

            return response;
        }

        public static async Task<ResponseBitacoraHelper> UpdateBitacoraAsync(UpdateBitacora model)
        {
            var response = new ResponseBitacoraHelper();
            try
            {
                if (!model.ValidateModel(out var modelErrors))
                {
                    response.Errores.AddRange(modelErrors);
                    return response;
                }

                // Each store is updated only when its part exists with a positive id; with
                // neither, the call still ends with Success true and nothing changed.
                if (model.BitacoraIntegraciones != null && model.BitacoraIntegraciones.IdBitacoraIntegraciones > 0)
                {
                    _bitacoraIntegracionesService.UpdateBitacoraIntegraciones(model);
                    response.IdBitacoraIntegraciones = model.BitacoraIntegraciones.IdBitacoraIntegraciones;
                }

                if (model.BitacoraCloud != null && model.BitacoraCloud.IdBitacora > 0)
                {
                    (int bitacoraCloudId, string errorBitacoraCloud) = await _bitacoraCloudService.UpdateBitacoraCloudAsync(model);
                    response.IdBitacoraCloud = bitacoraCloudId;
                    if (errorBitacoraCloud != null)
                    {
                        response.Errores.Add(errorBitacoraCloud);
                    }
                }

                response.Success = true;
            }
            catch (Exception exc)
            {
                response.Errores.Add(exc.Message);
            }

            // Unlike insert, the outcome is not written back to the local store.
            return response;
        }

        #region InsertAndUpdateSincronous

        public static ResponseBitacoraHelper InsertBitacora(InsertBitacora model)
        {
            // Task.Run runs the async method without the caller's synchronization context, so
            // blocking on Wait cannot deadlock on it; exceptions are already caught inside, so
            // Result holds the response.
            Task<ResponseBitacoraHelper> task = Task.Run(async () => await InsertBitacoraAsync(model));
            task.Wait();
            return task.Result;
        }

        public static ResponseBitacoraHelper UpdateBitacora(UpdateBitacora model)
        {
            Task<ResponseBitacoraHelper> task = Task.Run(async () => await UpdateBitacoraAsync(model));
            task.Wait();
            return task.Result;
        }
        #endregion
    }
}
