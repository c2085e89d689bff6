using BitacoraHelper;
using BitacoraHelper.Tasks;
using System;
using System.Threading;

namespace BitacoraSincronizador
{
    /// <summary>
    /// The synchronizer service: re-sends to the cloud log what the web applications logged
    /// locally but the cloud never got, every MinutosParaSincronizar minutes until stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            BitacoraSettingsHelper.Initialize(true);
            SyncTask.ProductName = args.Length > 0 ? args[0] : "";
            Console.WriteLine(SyncTask.FullName);
            while (true)
            {
                try
                {
                    SyncTask.Execute();
                }
                catch (Exception exc)
                {
                    Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {exc.Message}");
                }

                // Read again before each wait, so a pass after a settings change takes it up.
                Thread.Sleep(TimeSpan.FromMinutes(Convert.ToDouble(BitacoraSettingsHelper.GetSetting<string>("MinutosParaSincronizar", "5", true))));
            }
        }
    }
}
