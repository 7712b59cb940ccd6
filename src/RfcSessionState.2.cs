using System.Runtime.CompilerServices;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Encapsulates all information about the specific state of a session.
    /// </summary>
    internal abstract class RfcSessionState 
    {
        /// <summary>
        /// Fixed at construction; every connection this state hands out is taken from this
        /// destination.
        /// </summary>
        private RfcDestination destination;

        /// <summary>
        /// Gets the destination this session was created with.
        /// </summary>
        internal RfcDestination Destination
        {
            get { return destination; } 
        }

        /// <summary>
        /// Stamped onto each handed-out connection so the connection is tied to this session until
        /// released.
        /// </summary>
        private string sessionID;

        /// <summary>
        /// Gets the unique session ID.
        /// </summary>
        internal string SessionID
        {
            get { return sessionID; }
        }

        /// <summary>
        /// Both values are stored as given; no null check happens here.
        /// </summary>
        internal RfcSessionState(RfcDestination dest, string sessionID)
        {
            this.destination = dest;
            this.sessionID = sessionID;
        }

        /// <summary>
        /// Gets a connection for this session state.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal abstract RfcConnection GetConnection();

        /// <summary>
        /// Releases this session state
        /// </summary>
        /// <returns><c>true</c> if this session state is empty and can be collected</returns>
        internal abstract bool Release();

        /// <summary>
        /// Releases all resources
        /// </summary>
        /// <param name="disposing"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal abstract void Dispose(bool disposing);

        /// <summary>
        /// Releases a session state
        /// </summary>
        internal void Dispose()
        {
            // Always passes true; only the finalizers of the derived classes pass false.
            this.Dispose(true);
        }
    }
}
