using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace SAP.Middleware.Connector
{
    /// <summary>
    ///   <para>
    ///   <see cref="RfcRepositoryMonitor"/> is a helper class for monitoring the
    ///   content of an <see cref="RfcRepository"/> instance.
    ///   </para>
    /// </summary>
    public class RfcRepositoryMonitor
    {
        private readonly RfcRepository repository;

        #region CONSTRUCTORS

        /// <summary>
        /// The monitor wraps its repository reference and reads the cache counts live on each
        /// access.
        /// </summary>
        internal RfcRepositoryMonitor(RfcRepository repository)
        {
            this.repository = repository;
        }

        #endregion CONSTRUCTORS


        #region STATIC METHODS

        /// <summary>
        ///   <para>
        ///   Static member function that retrieves references to the <see cref="RfcRepositoryMonitor"/> 
        ///   instances of all repositories existing in the system.
        ///   </para>
        /// </summary>
        /// <value>List&lt;RfcRepositoryMonitor&gt;: List containing all references.</value>
        public static List<RfcRepositoryMonitor> RepositoryMonitors
        {
            // Builds a new list on each access, so later changes to the set of repositories are
            // not reflected in a list already returned.
            get
            {
                List<RfcRepository> repositories = RfcRepository.Repositories;
                List<RfcRepositoryMonitor> monitors = new List<RfcRepositoryMonitor>(repositories.Count);
                foreach (RfcRepository repo in repositories)
                {
                    monitors.Add(repo.Monitor);
                }
                return monitors;
            }
        }

        /// <summary>
        ///   <para>
        ///   Static member function that retrieves references to the <see cref="RfcRepository"/> 
        ///   instances of all repositories existing in the system.
        ///   </para>
        /// </summary>
        /// <value>List&lt;RfcRepository&gt;: List containing all references.</value>
        public static List<RfcRepository> Repositories
        {                    
            get { return RfcRepository.Repositories; }
        }

        /// <summary>
        ///   <para>
        ///   Static member function that returns the <see cref="RfcRepositoryMonitor"/> with the
        ///   specified name.
        ///   </para>
        /// </summary>
        /// <returns>RfcRepositoryMonitor or null.</returns>
        public static RfcRepositoryMonitor GetMonitorByName(String name)
        {
            // Returns null for an unknown name rather than throwing.
            RfcRepository repository = RfcRepository.GetRepositoryByName(name);
            if (repository != null)
                return repository.Monitor;
            return null;
        }

        /// <summary>
        ///   <para>
        ///   Static member function that returns the <see cref="RfcRepository"/> with the
        ///   specified name.
        ///   </para>
        /// </summary>
        /// <returns>RfcRepository or null.</returns>
        public static RfcRepository GetRepositoryByName(String name)
        {
            return RfcRepository.GetRepositoryByName(name);
        }

        #endregion STATIC METHODS


        #region PROPERTIES

        public String RepositoryName
        {
            get{ return repository.Name; }
        }

        public RfcRepository Repository
        {
            get{ return repository; }
        }

        /// <summary>
        /// Reports the current cache size at the time of the call, with no locking done here.
        /// </summary>
        public int StructureMetadataCount
        {
            get { return repository.structureMetadataCache.Count; }
        }
        
        public int TableMetadataCount
        {
            get { return repository.tableMetadataCache.Count; }
        }

        public int AbapObjectMetadataCount
        {
            get { return repository.abapObjectMetadataCache.Count; }
        }

        public int FunctionMetadataCount
        {
            get { return repository.functionMetadataCache.Count; }
        }

        public List<String> DestinationIDs
        {
            get { return repository.DestinationIDs; }
        }

        public System.DateTime LastAccessTimeStamp
        {
            get { return repository.LastAccess; }
        }

        public System.DateTime LastLookupTimeStamp
        {
            get { return repository.LastLookup; }
        }

        #endregion PROPERTIES
    }
}
