using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// This class is responsible for handling remote call repositories.
    /// A repository object holds all meta data for remote function and behavior
    /// calls.
    /// </summary>
    /// <remarks>Tread safety:
    /// This class is thread-safe
    /// </remarks>
    internal class RfcRepositoryManager 
    {

        /// <summary>
        /// the existing repositories by SystemID respectively repository name
        /// </summary>
        static Dictionary<string, CounterReference<RfcRepository>> repositories =
            new Dictionary<string, CounterReference<RfcRepository>>(29);


        /// <summary>
        /// Returns a repository that will be used for a given destination.
        /// Creates a new repository if none could be found.
        /// Each record of destination parameters is associated with a destination object.
        /// In addition, a destination object is associated with a connection pool which 
        /// provides client connections that are obtained from the associated destination object.
        /// Finally, a repository object can be associated with multiple connection pools.
        /// </summary>
        /// <param name="destination">the destination object that will use the
        /// repository</param>
        /// <returns>the repository</returns>
        internal static RfcRepository GetRepository(RfcDestination destination)
        {
            // Repositories are keyed by system ID, so all destinations to the same system share
            // one repository.
            string sysID = destination.SystemAttributes.sysID;
            CounterReference<RfcRepository> reference = null;
            
            RfcRepository repository = null;

            // The lookup is repeated under the lock, so only one thread creates the repository for
            // a given sysID.
            lock (repositories)
            {
            if (repositories.TryGetValue(sysID, out reference) == false)
            {
                lock (repositories)
                {
                    if (repositories.TryGetValue(sysID, out reference) == false)
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.REPOSITORY))
                        {
                            RfcTrace.WriteText("Adding a repository for " + sysID);
                        }

                        // The creating destination goes to the constructor instead of
                        // AddDestination. The counter is incremented for the creator as well, like
                        // later GetRepository calls for this sysID.
                        repository = new RfcRepository(sysID, destination);
                        reference = new CounterReference<RfcRepository>(repository);
                        reference.Get();
                        
                        repositories.Add(sysID, reference);
                    }
                    else
                    {
                        // somebody else added the repository
                        repository = reference.Get();
                        repository.AddDestination(destination);
                    }
                } // end sync block
            }
            else
            {
                repository = reference.Get();
                repository.AddDestination(destination);
            }
            }

            return repository;
        }


        /// <summary>
        /// Undoes one GetRepository: decrements the use count and detaches the destination. The
        /// entry leaves the shared map when the count reaches zero.
        /// </summary>
        internal static void ReleaseRepository(RfcDestination destination)
        {
            // Destinations that never obtained a repository are skipped.
            if (null != destination.repository)
            {
                string sysID = destination.repository.Name;
                CounterReference<RfcRepository> rep;
                lock (repositories)
                {                    
                    rep = null;
                    if(repositories.TryGetValue(sysID, out rep))
                    {
                        rep.Release();

                        destination.repository.destinations.Remove(destination);

                        // Once the entry is removed, the next GetRepository for this system ID
                        // creates a new repository.
                        if (rep.Count == 0)
                        {
                            repositories.Remove(sysID);                       
                        } 
                    }
                }
            }
        }

        /// <summary>
        /// Returns the repository identified by the system ID (SAP host &amp; SAP system number)
        /// </summary>
        /// <param name="repositoryID">The repository ID of the target repository</param>
        /// <returns>The repository or <i>null</i></returns>
        internal static RfcRepository GetRepository(string repositoryID)
        {
            // Lookup only; never creates a repository. Returns null for an unknown ID.
            CounterReference<RfcRepository> reference = null;
            RfcRepository rep = null;

            lock (repositories)
            {
                repositories.TryGetValue(repositoryID, out reference);
            }
            // The Get and Release pair leaves the use count unchanged, so this lookup does not
            // keep the repository registered.
            if (reference != null)
            {
                rep = reference.Get();
                reference.Release(); // Removes the reference, not the object!
            }

            return rep;
        }

    }
}
