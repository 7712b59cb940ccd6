/*
 * Holds a connection and a TCP driver together in one object, both set by the constructor.
 */
namespace SAP.Middleware.Connector
{
  internal class AsyncReListenCallbackState
  {
    internal RfcConnectionBase connection;
    internal TcpDriver tcpDriver;

    internal AsyncReListenCallbackState(RfcConnectionBase connection, TcpDriver tcpDriver)
    {
      this.connection = connection;
      this.tcpDriver = tcpDriver;
    }
  }
}
