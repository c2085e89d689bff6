/*
 * Describes one operation to log, with a cloud part and an integration part. The cloud part feeds
 * ToBitacoraInsertarRequest. The integration part supplies the status code for the
 * bitacoraIntegraciones row. The constructor creates both parts, so they are not null on a fresh
 * object. IdClienteConfiguracion picks the client key from the "Clientes" setting in both the
 * mapping and the insert.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Reflection;

namespace BitacoraHelper.Models
{
    public class InsertBitacora
    {
        public InsertBitacora()
        {
            Version = Assembly.GetCallingAssembly().GetName().Version.ToString();
            // Starts empty, so with default Required settings validation fails until a client id
            // is set.
            IdClienteConfiguracion = string.Empty;
            BitacoraCloud = new InsertBitacoraCloud();
            BitacoraIntegraciones = new InsertBitacoraIntegraciones();
        }

        public InsertBitacoraCloud BitacoraCloud { get; set; }

        public InsertBitacoraIntegraciones BitacoraIntegraciones { get; set; }

        [Required(ErrorMessage = "IdClienteConfiguración es requerido")]
        public string IdClienteConfiguracion { get; set; }
        public string Referencia { get; set; }
        public string ReferenciaUsuario { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Clase que representa los datos que va manejar la bitácora en el cloud.
    /// </summary>
    public class InsertBitacoraCloud
    {
        public InsertBitacoraCloud()
        {
        }

        [Required(ErrorMessage = "TipoProceso es requerido")]
        public TipoProceso TipoProceso { get; set; }

        [Required(ErrorMessage = "ClaveProceso es requerido")]
        public string ClaveProceso { get; set; }

        public string ModeloDetalleProceso { get; set; }

        public string URLRequest { get; set; }

        public string Request { get; set; }

        /// <summary>
        /// Nullable: left unset, it maps to a null formato_request_response.
        /// </summary>
        public FormatoRequest? FormatoRequestResponse { get; set; }

        [Required(ErrorMessage = "Situacion es requerido")]
        public Situacion Situacion { get; set; }

        public string CodigoError { get; set; }

        public string MensajeError { get; set; }
        public string Response { get; set; }

        public FormatoRequest? FormatoRequestResponseCliente { get; set; }

        public string RequestCliente { get; set; }

        public string ResponseCliente { get; set; }

        public string Resultado { get; set; }

        [Required(ErrorMessage = "FechaHora es requerido")]
        public DateTime FechaHora { get; set; }
    }

    /// <summary>
    /// Clase que representa los datos que va manejar la bitácora en sql server.
    /// </summary>
    public class InsertBitacoraIntegraciones
    {
        public string CodigoEstatus { get; set; }
        public string DescripcionStatus { get; set; }
        public string Usuario { get; set; }
        public int Intentos { get; set; }

        public InsertBitacoraIntegraciones()
        {
            // "200" unless the caller changes it; it is what the insert writes to statusCode.
            CodigoEstatus = "200";
            DescripcionStatus = string.Empty;
            Intentos = 0;
        }
    }

}
