/*
 * Holds the JSON result fields shared by the approval API: a success flag plus a code and a
 * message.
 */
namespace ElteTo.Service.RESTConnector
{
    /// <summary>
    /// 承認APIの返却値のjsonスキーマになります。
    /// </summary>
    public class JsonResultBase
    {
        /// <summary>
        /// 処理成否
        /// </summary>
        public bool success { get; set; }
        public string code { get; set; }
        public string message { get; set; }
    }
}
