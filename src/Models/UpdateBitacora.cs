/*
 * Describes an update to a logged operation. The cloud part maps to BitacoraActualizarRequest,
 * keyed by IdBitacora. The integration part drives the SQL update of the bitacoraIntegraciones row
 * keyed by IdBitacoraIntegraciones. The constructor creates both parts. Referencia sits at the top
 * level and is sent as "" when empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;

namespace BitacoraHelper.Models
{
    public class UpdateBitacora
    {
        public UpdateBitacora()
        {
            BitacoraIntegraciones = new UpdateBitacoraIntegraciones();
            BitacoraCloud = new UpdateBitacoraCloud();
        }

        public UpdateBitacoraIntegraciones BitacoraIntegraciones { get; set; }

        public UpdateBitacoraCloud BitacoraCloud { get; set; }

        
        public string Referencia { get; set; }
    }

    public class UpdateBitacoraCloud
    {
        public UpdateBitacoraCloud()
        {
        }
        [Required(ErrorMessage = "IdBitacora es Requerido")]
        public int IdBitacora { get; set; }

        /// <summary>
        /// An int value of 0 reaches the API as null.
        /// </summary>
        public Situacion Situacion { get; set; }

        public string CodigoError { get; set; }

        public string MensajeError { get; set; }

        public string Response { get; set; }
        /// <summary>
        /// Not nullable here, unlike the insert model, so it is never null; an int value of 0 is
        /// still sent as null.
        /// </summary>
        public FormatoRequest FormatoRequestResponseCliente { get; set; }

        public string RequestCliente { get; set; }
        
        public string ResponseCliente { get; set; }

        public string Resultado { get; set; }
    }

    public class UpdateBitacoraIntegraciones
    {
        public UpdateBitacoraIntegraciones()
        {
            // Defaults to Procesado ("1"); the insert stores NoProcesado.
            StatusOrigen = Convert.ToString((int)EstatusOrigen.Procesado); //En automático le pondrá a la HH que es la fuente de la información que se genere.
        }

        [Required(ErrorMessage = "IdBitacoraIntegraciones es requerido")]
        public int IdBitacoraIntegraciones { get; set; }

        /// <summary>
        /// Written to the statusOrigen column as given, with null stored as "".
        /// </summary>
        public string StatusOrigen { get; set; }
        public int Intentos { get; set; }
        public string DescripcionStatus { get; set; }
        public string CodigoEstatus { get; set; }
    }

}
