/*
 * Delegate signatures for connection trace, connection error and boolean command events.
 */
namespace ElteTo.Util
{
    public delegate void ConnectionTraceEventHandler(object sender, ConnectionTraceEventArgs args);

    public delegate void ConnectionErrorEventHandler(object sender, ConnectionErrorEventArgs e);

    public delegate void BooleanCommandEventHandler(object sender, BooleanCommandEventArgs e);
}
