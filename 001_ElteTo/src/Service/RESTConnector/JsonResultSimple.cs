/*
 * A minimal response shape with only a success flag and a string code, for replies that carry no
 * further payload.
 */
namespace ElteTo.Service.RESTConnector
{
    public class JsonResultSimple
    {
        private bool _success;
        private string _code;

        public bool success
        {
            get { return _success; }
            set { _success = value; }
        }

        public string code
        {
            get { return _code; }
            set { _code = value; }
        }
    }
}
