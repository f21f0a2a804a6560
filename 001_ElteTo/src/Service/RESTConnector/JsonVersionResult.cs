/*
 * Gives Json.NET the shape of a reply whose row object carries the server version string; an
 * absent row leaves row null.
 */
namespace ElteTo.Service.RESTConnector
{
    public class JsonVersionResult : JsonResultBase
    {
        public JsonVersion row { get; set; }
    }

    public class JsonVersion
    {
        public string version { get; set; }
    }
}
