/*
 * One row from GetPendingRows: its id, client key, full file paths and sync attempts;
 * responsefilepath is null without a response file.
 */
namespace BitacoraHelper.Models.Task
{
    public class BitacoraIntegracionesModel
    {
        public int idtransaction { set; get; }
        public string clavecliente { set; get; }
        public string requestfilepath { set; get; }
        public string responsefilepath { set; get; }
        public int tries { set; get; }
    }
}
