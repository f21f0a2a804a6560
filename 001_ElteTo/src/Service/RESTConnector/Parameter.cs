/*
 * A List<T> filled from a params array, so Json.NET writes it as a JSON array; calling it with no
 * arguments gives an empty list.
 */
using System.Collections.Generic;

namespace ElteTo.Service.RESTConnector
{
    /// <summary>
    /// RESTリクエストに渡す値の並び（JSONの配列として送信される）
    /// </summary>
    public class Parameter<T> : List<T>
    {
        public Parameter(params T[] values) : base(values)
        {
        }
    }
}
