/*
 * Holds one page of a facility query result: the deserialized Facility rows plus a next value kept
 * as an untyped object.
 */
namespace ElteTo.Service.RESTConnector
{
    public class JsonFacilityResult : JsonResultBase
    {
        private Model.Facility[] _rows;

        public Model.Facility[] rows
        {
            get { return _rows; }
            set { _rows = value; }
        }

        private object _next;
        public object next
        {
            get { return _next; }
            set { _next = value; }
        }
    }
}
