using System.Collections.Generic;


namespace SAP.Middleware.Connector
{
    /// <summary>
    /// FIFO store of idle connections. Queue&lt;T&gt; is not thread-safe, so concurrent callers
    /// must hold their own lock around every member.
    /// </summary>
    internal class Pool
    {
        //------------------------------------------------------------------
        // the queue which contains the connections ready for being used
        //
        System.Collections.Generic.Queue<RfcConnection> connections;

        
        /// <summary>
        /// the maximum size of this pool
        /// </summary>
        int maxSize;

        internal Pool(int size)
        {
            // The size is only the initial capacity; the queue still grows if MaxSize is raised
            // later.
            connections = new System.Collections.Generic.Queue<RfcConnection>(size);

            maxSize = size;
        } // Pool

        internal int MaxSize
        {
            get
            {
                return maxSize;
            }
            
            set
            {
                // Lowering MaxSize drops nothing at once. Each later Push hands back at most one
                // surplus connection.
                maxSize = value;
            }
        }

        /// <summary>
        /// enqueue a connection for later reuse. If the queue exceeds MaxSize,
        /// the oldest connection is taken out and returned
        /// </summary>
        /// <param name="conn">the free connection</param>
        /// <returns>RfcConnection when the MaxSize was altered and so one connection need to be returned to user</returns>
        internal RfcConnection Push(RfcConnection conn)
        {
            connections.Enqueue(conn);

            // Enqueue comes before the size check, so the connection returned is always the oldest
            // one. Example: MaxSize 2 holding A and B, Push(C) returns A. With MaxSize 0, Push
            // returns the connection just pushed.
            if (connections.Count > this.maxSize)
            {
                return connections.Dequeue();
            }

            return null;
        }

        /// <summary>
        /// get a connection from the pool
        /// </summary>
        /// <returns>the connection or NULL if the pool is empty</returns>
        internal RfcConnection Get()
        {
            if (connections.Count == 0)
            {
                // the pool is empty, you'll have to create your own conn.
                return null;
            }

            return connections.Dequeue();
        }

        internal bool IsEmpty()
        {
          return connections.Count == 0;
        }

        internal int Count
        {
           get { return connections.Count; }
        }
    }
}
