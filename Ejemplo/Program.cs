using BitacoraHelper.Models;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Ejemplo
{
    /// <summary>
    /// Example of a calling application: logs an operation, or completes it, from a JSON file.
    ///   dotnet run --project Ejemplo -- insertar|actualizar &lt;file.json&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "insertar" && args[0] != "actualizar"))
            {
                Console.Error.WriteLine("Uso: Ejemplo insertar|actualizar <archivo.json>");
                return 2;
            }

            string json = File.ReadAllText(args[1]);
            ResponseBitacoraHelper response;
            if (args[0] == "insertar")
            {
                // Built here, so Version is this application's.
                var model = new InsertBitacora();
                JsonConvert.PopulateObject(json, model);
                response = BitacoraHelper.BitacoraHelper.InsertBitacora(model);
            }
            else
            {
                var model = new UpdateBitacora();
                JsonConvert.PopulateObject(json, model);
                response = BitacoraHelper.BitacoraHelper.UpdateBitacora(model);
            }

            Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
            return response.Success ? 0 : 1;
        }
    }
}
