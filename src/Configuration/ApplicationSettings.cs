/*
 * Holds the configuration values the library needs and declares their validation rules. The
 * TipoVersionValid attribute also requires TipoVersion to be the number of a TipoVersion member.
 */
using BitacoraHelper.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace BitacoraHelper.Configuration
{
    public class ApplicationSettings
    {
        [Required(ErrorMessage = "BitacoraUrl no configurado")]
        [MaxLength(500, ErrorMessage = "Máximo 500 caracteres para BitacoraUrl")]
        public string BitacoraUrl { get; set; }

        [Required(ErrorMessage = "ClientId no configurado")]
        public string ClientId { get; set; }
        [Required(ErrorMessage = "ClientSecret no configurado")]
        public string ClientSecret { get; set; }
        [Required(ErrorMessage = "TipoVersion no configurado")]
        [TipoVersionValid()]
        public string TipoVersion { get; set; }

        /// <summary>
        /// Read from the setting named ConexionBDIntegraciones, which is the name the error message
        /// uses.
        /// </summary>
        [Required(ErrorMessage = "ConexionBDIntegraciones no configurado")]
        public string ConnectionDBContext { get; set; }

        [Required(ErrorMessage = "DirectorioDeBitacora no configurado")]
       
        public string DirectorioDeBitacora { get; set; }
    }
    /// <summary>
    /// Accepts a value whose text parses as an int that is defined in TipoVersion. For example, "2"
    /// passes, while "4" or "abc" fails with a message listing the options "1, 2, 3", which are
    /// read from the enum at run time.
    /// </summary>
    public class TipoVersionValid : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            int IdTipoversion;
            if (!int.TryParse(value.ToString(), out IdTipoversion))
                return new ValidationResult("TipoVersion no valido (Opciones validas: " + String.Join(", ", Enum.GetValues(typeof(TipoVersion)).Cast<int>().ToArray())+")");
            if (!Enum.IsDefined(typeof(TipoVersion), IdTipoversion))
                return new ValidationResult("TipoVersion no valido (Opciones validas: " + String.Join(", ", Enum.GetValues(typeof(TipoVersion)).Cast<int>().ToArray()) + ")");
            return ValidationResult.Success;
        }
    }
}
