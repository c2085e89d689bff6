/*
 * Maps the insert and update log models into the flat request objects for the log API. The insert
 * mapping copies the shared fields and the cloud part, casting the enum fields to int. It takes
 * the client key from the argument or, failing that, from the "Clientes" setting matched on
 * IdClienteConfiguracion. The update mapping keeps only what an update carries. It turns enum
 * values of 0 or below into null and turns null or empty strings into "", and it stamps the local
 * time.
 */
using BitacoraHelper.Helpers;
using BitacoraHelper.Models;
using System;
using System.Linq;

namespace BitacoraHelper.Mapping
{
    public static class MappingExtensions
    {
        /// <summary>
        /// Convierte y hace un mapping del objeto que se envía en el BitacoraHelper hasta la api
        /// </summary>
        /// <param name="model">Objeto que se enviará del BitacoraHelper</param>
        /// <param name="tipoVersion"> Puede tomar 1 para pruebas y 2 para producción</param>
        /// <returns></returns>
        public static BitacoraInsertarRequest ToBitacoraInsertarRequest(this InsertBitacora model, int tipoVersion, string clavecliente = null)
        {
            // A non-empty key from the caller wins. Null or empty falls back to reading the whole
            // "Clientes" setting on each call and matching id against IdClienteConfiguracion with
            // string Equals, so the match is exact and case-sensitive.
            if (string.IsNullOrEmpty(clavecliente))
            {
                // Null when IdClienteConfiguracion has no match in "Clientes".
                clavecliente = BitacoraSettingsHelper.GetSetting<Newtonsoft.Json.Linq.JArray>("Clientes").ToObject<Clientes[]>().FirstOrDefault(x => x.id.Equals(model.IdClienteConfiguracion))?.claveCliente;
            }
            
            // tipo_version is copied from the argument unchecked. TipoProceso and Situacion become
            // their int values, while the two nullable formats stay null when unset. fecha_hora
            // keeps the caller's FechaHora rather than the current time.
            return new BitacoraInsertarRequest
            {
                clave_cliente = clavecliente,
                tipo_version = tipoVersion,
                version = model.Version,
                tipo_proceso = (int)model.BitacoraCloud.TipoProceso,
                clave_proceso = model.BitacoraCloud.ClaveProceso,
                referencia = model.Referencia,
                modelo_detalle_proceso = model.BitacoraCloud.ModeloDetalleProceso,
                url_request = model.BitacoraCloud.URLRequest,
                formato_request_response = (int?)model.BitacoraCloud.FormatoRequestResponse,
                request = model.BitacoraCloud.Request,
                response = model.BitacoraCloud.Response,
                formato_request_response_cliente = (int?)model.BitacoraCloud.FormatoRequestResponseCliente,
                request_cliente = model.BitacoraCloud.RequestCliente,
                response_cliente = model.BitacoraCloud.ResponseCliente,
                resultado = model.BitacoraCloud.Resultado,
                fecha_hora = model.BitacoraCloud.FechaHora,
                situacion = (int)model.BitacoraCloud.Situacion,
                codigo_error = model.BitacoraCloud.CodigoError,
                mensaje_error = model.BitacoraCloud.MensajeError,
                referencia_usuario = model.ReferenciaUsuario
            };
        }
        
        /// <summary>
        /// Convierte y hace un mapping del objeto que se envía en el BitacoraHelper hasta la api
        /// </summary>
        /// <param name="model">Objeto que se enviará del BitacoraHelper</param>
        /// <returns></returns>
        public static BitacoraActualizarRequest ToBitacoraActualizarRequest(this UpdateBitacora model)
        {
            // The entry to change is picked only by id_bitacora, and no client key or version is
            // resolved here.
            return new BitacoraActualizarRequest
            {
                id_bitacora = model.BitacoraCloud.IdBitacora,
                situacion = (int)model.BitacoraCloud.Situacion > 0 ? (int)model.BitacoraCloud.Situacion : (int?)null,
                codigo_error = model.BitacoraCloud.CodigoError,
                mensaje_error = model.BitacoraCloud.MensajeError,
                response = string.IsNullOrEmpty(model.BitacoraCloud.Response) ? "" : model.BitacoraCloud.Response,
                formato_request_response_cliente = (int)model.BitacoraCloud.FormatoRequestResponseCliente > 0 ? (int)model.BitacoraCloud.FormatoRequestResponseCliente : (int?)null,
                request_cliente = string.IsNullOrEmpty(model.BitacoraCloud.RequestCliente) ? "" : model.BitacoraCloud.RequestCliente,
                response_cliente = string.IsNullOrEmpty(model.BitacoraCloud.ResponseCliente) ? "" : model.BitacoraCloud.ResponseCliente,
                referencia = string.IsNullOrEmpty(model.Referencia) ? "" : model.Referencia,
                resultado = string.IsNullOrEmpty(model.BitacoraCloud.Resultado) ? "" : model.BitacoraCloud.Resultado,
                fecha_hora_actualizacion = DateTime.Now
            };
        }
    }
}
