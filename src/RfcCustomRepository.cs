namespace SAP.Middleware.Connector
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Text;

  /// <summary>
  /// Use this class to create <i>custom containers</i> of all types: Custom functions, structures, tables or ABAP objects.
  /// Metadata of containers created by this repository can then be locked via <see cref="RfcContainerMetadata{T}.Lock()"/>, if this is not
  /// done automatically via <see cref="RfcDestination.Repository"/> of an apropriate <see cref="RfcDestination"/>
  /// </summary>
  /// <seealso cref="RfcFunctionMetadata" />
  /// <seealso cref="RfcStructureMetadata" />
  /// <seealso cref="RfcTableMetadata" />
  /// <seealso cref="RfcAbapObjectMetadata" />
  public class RfcCustomRepository : RfcRepository
  {
    private const string DEFAULT_NAME = "CustomRepository";

    /// <summary>
    /// Shared by all instances of this class and never used in the code shown.
    /// </summary>
    private static int instancesCounter; // used to get unique names

    /// <summary>
    /// Constructs an instance of <i>RfcCustomRepository</i> with the given name. The repository supports Unicode
    /// communication partners, which is the default for all modern systems.
    /// </summary>
    /// <param name="name">A repository name or <i>null</i> if you do not care.</param>
    public RfcCustomRepository(string name)
      : base(name, true)
    {
    }

    /// <summary>
    /// Constructor with name: Prefer this to build a test environment if a partner not supporting Unicode is to be investigated.
    /// </summary>
    /// <param name="name">Name of the repository to be created. If null is given, a unique name will be found.</param>
    /// <param name="unicodeEnabled">Flag whether the destination has the Unicode flag.</param>
    public RfcCustomRepository(string name, bool unicodeEnabled)
      : base(name, unicodeEnabled)
    {
    }
    
    /// <summary>
    /// Sets a destination whose SAP partner release will be used to read the right SAP metadata.
    /// </summary>
    /// <param name="destination">Destination whose system attributes and Unicode flag are taken over, or null to unbind.</param>
    public void SetDestination(RfcDestination destination)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
      lock (mutex)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
          RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
        if (RfcUtilities.IsTraceOn(RfcTracing.PublicApi))
          RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { destination });

        try
        {
          // Passing the same destination instance again changes nothing and keeps the cached
          // system ID and release.
          if (!ReferenceEquals(this.destination, destination))
          {
            // Remove bound destinations.
            destinations.Clear();

            if (destination == null)
            {
              this.destination = null;
              // The value -1 marks an unbound repository, with no partner release known.
              partnerReleaseNumber = -1;
              sysId = null;
            }
            else
            {
              destinations.Add(this.destination = destination);
              this.unicodeEnabled = this.destination.UnicodeEnabled;
              // Release data is read only when the system ID changes, so a new destination to the
              // same system keeps the earlier partnerReleaseNumber.
              if (sysId == null || sysId != this.destination.SystemAttributes.sysID)
              {
                RfcSystemAttributes sattr = this.destination.SystemAttributes;
                sysId = sattr.sysID;
                partnerReleaseNumber = sattr.partnerReleaseNumber;
              }
            }
          }
          if (RfcUtilities.IsTraceOn(RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }
        catch (Exception e)
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
          throw;
        }
        finally
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
            RfcTrace.EndLockingEntry();
        }
      }
    }


    /// <summary>
    /// Adds a user created structure metadata to the cache. Any reference to <i>smd</i> can be resolved after this call
    /// using <see cref="RfcRepository.GetStructureMetadata"/>. Also all structures this structure depends on will be
    /// added (edit-check may be disabled via registry). The content of <i>smd</i> will be locked.
    /// Unlike <see cref="RfcRepository.GetStructureMetadata"/> this method will not check consistency of structure member metadata.
    /// </summary>
    /// <param name="smd">Customized structure metadata</param>
    public void AddStructureMetadata(RfcStructureMetadata smd)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
      lock (mutex)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
          RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
        // BeginApi and EndApi are traced for Destination at call time, so the trace level used
        // depends on the destination that is bound.
        if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
          RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { smd == null ? null : smd.GetDescription() });

        try
        {
          if (smd == null)
            throw new RfcInvalidParameterException("Parameter smd must not be null");

          this.lastAccess = DateTime.Now;
          // Caches smd, then locks it and every structure and table it reaches. Because this is
          // not atomic, a failure part way through leaves the containers added so far cached and
          // locked.
          AddContainerMetadataRecursively<RfcStructureMetadata, RfcFieldMetadata>(structureMetadataCache, smd);
          if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }
        catch (Exception e)
        {
          RfcTrace.LogError(e);
          // On error EndApi is written whenever the trace level is not zero, even if the
          // public-API trace flag checked at entry is off.
          if ((Destination == null ? RfcTrace.DefaultTraceLevel : Destination.TraceLevel) != 0)
            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
          throw;
        }
        finally
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
            RfcTrace.EndLockingEntry();
        }
      }
    }

    /// <summary>
    /// Adds a user created table metadata to the cache. Any reference to <i>tmd</i> can be resolved after this call
    /// using <see cref="RfcRepository.GetTableMetadata"/>. Also all structures this table depends on will be
    /// added (edit-check may be disabled via registry). The content of <i>tmd</i> will be locked.
    /// Unlike <see cref="RfcRepository.GetTableMetadata"/> this method will not check consistency of structure member metadata.
    /// </summary>
    /// <param name="tmd">Customized table metadata</param>
    public void AddTableMetadata(RfcTableMetadata tmd)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
      lock (mutex)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
          RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
        if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
          RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { tmd == null ? null : tmd.GetDescription() });
        
        try
        {
          if (tmd == null)
            throw new RfcInvalidParameterException("Parameter tmd must not be null");

          this.lastAccess = DateTime.Now;
          // Also caches and locks the table's line type through the structure cache.
          AddContainerMetadataRecursively<RfcTableMetadata, RfcFieldMetadata>(tableMetadataCache, tmd);
          if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }
        catch (Exception e)
        {
          RfcTrace.LogError(e);
          if ((Destination == null ? RfcTrace.DefaultTraceLevel : Destination.TraceLevel) != 0)
            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
          throw;
        }
        finally
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
            RfcTrace.EndLockingEntry();
        }
      }
    }

    /// <summary>
    /// Adds a user created ABAP object metadata to the cache. Any reference to <i>omd</i> can be resolved after this call
    /// using <see cref="RfcRepository.GetAbapObjectMetadata"/>. Also all structures this table depends on will be
    /// added (edit-check may be disabled via registry). The content of <i>omd</i> will be locked.
    /// Unlike <see cref="RfcRepository.GetAbapObjectMetadata"/> this method will not check consistency of structure member metadata.
    /// </summary>
    /// <param name="omd">Customized ABAP object metadata.</param>
    [Obsolete("ABAP object metadata is not needed due to the discontinuation of class-based exceptions in the context of RFC. This method will be removed in a future release.")]
    public void AddAbapObjectMetadata(RfcAbapObjectMetadata omd)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
      lock (mutex)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
          RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
        if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
          RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { omd == null ? null : omd.GetDescription() });

        try
        {
          if (omd == null)
            throw new RfcInvalidParameterException("Parameter omd must not be null");

          this.lastAccess = DateTime.Now;
          // Attributes that are structures or tables are added to their caches; nested ABAP object
          // types are not followed.
          AddContainerMetadataRecursively<RfcAbapObjectMetadata, RfcAttributeMetadata>(abapObjectMetadataCache, omd);
          if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }
        catch (Exception e)
        {
          RfcTrace.LogError(e);
          if ((Destination == null ? RfcTrace.DefaultTraceLevel : Destination.TraceLevel) != 0)
            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
          throw;
        }
        finally
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
            RfcTrace.EndLockingEntry();
        }
      }
    }

    /// <summary>
    /// Adds a user created function metadata to the cache. Any reference to <i>fmd</i> can be resolved after this call
    /// using <see cref="RfcRepository.GetFunctionMetadata"/>. Also all structures this function depends on will be
    /// added <i>before</i> edit-check (edit-check may be disabled via registry). The content of <i>fmd</i> will
    /// be locked.
    /// </summary>
    /// <param name="fmd">Customized function metadata.</param>
    /// <see cref="RfcFunction" />
    public void AddFunctionMetadata(RfcFunctionMetadata fmd)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
      lock (mutex)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
          RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
        if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
          RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { fmd == null ? null : fmd.GetDescription() });

        try
        {
          if (fmd == null)
            throw new RfcInvalidParameterException("Parameter fmd must not be null");

          this.lastAccess = DateTime.Now;
          // The parameters' structure and table types are added and locked together with the
          // function.
          AddContainerMetadataRecursively<RfcFunctionMetadata, RfcParameterMetadata>(functionMetadataCache, fmd);
          if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }
        catch (Exception e)
        {
          RfcTrace.LogError(e);
          if ((Destination == null ? RfcTrace.DefaultTraceLevel : Destination.TraceLevel) != 0)
            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
          throw;
        }
        finally
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
            RfcTrace.EndLockingEntry();
        }
      }
    }

    /// <summary>
    /// Checks whether the user defined structures within cache are valid, i.e. no cyclic structures (A includes B which includes A) are defined.
    /// To understand why such structures cannot be legally defined see SAP-Documentation "Working with NCo 3.0", section
    /// <i>odd effect of structure dependencies</i>.
    /// </summary>
    /// <param name="ignoreUnicode">Flag whether validation should include unicode or not.</param>
    public void Validate(bool ignoreUnicode)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
        RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
      lock (mutex)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
          RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);

        try
        {
          if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
            RfcTrace.BeginApi(this, MethodBase.GetCurrentMethod(), new object[] { ignoreUnicode });

          // Cycles are checked first, so structures that include each other are rejected before
          // any per-structure Validate call would recurse through them.
          List<String> names = CyclicStructures();
          if (names != null && names.Count > 0)
          {
            StringBuilder msg = new StringBuilder();
            msg.Append("One or more cycles in structure definitions detected involving the following structures:");
            foreach (string name in names)
            {
              msg.Append(' ');
              msg.Append(name);
            }
            throw new RfcInvalidStateException(msg.ToString());
          }

          foreach (RfcStructureMetadata smd in this.CachedStructureMetadata)
            smd.Validate(ignoreUnicode);

          if (RfcUtilities.IsTraceOn(Destination, RfcTracing.PublicApi))
            RfcTrace.EndApi(MethodBase.GetCurrentMethod());
        }
        catch (Exception e)
        {
          RfcTrace.LogError(e);
          if ((Destination == null ? RfcTrace.DefaultTraceLevel : Destination.TraceLevel) != 0)
            RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
          throw;
        }
        finally
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Mutex))
            RfcTrace.EndLockingEntry();
        }
      }
    }

    private List<String> CyclicStructures()
    {
      // An empty cache returns null, not an empty list; Validate accepts either.
      if (this.structureMetadataCache.Count == 0)
        return null;
      // This is a topological elimination. A structure whose fields reference no structure still
      // in the list is removed, and the pass starts over. Example: A contains B, B contains C, and
      // C contains no structure; C goes first, then B, then A, and the result is null. If A
      // contains B and B contains A, neither is ever removed, and both are returned.
      List<String> names = new List<String>(this.structureMetadataCache.Count);
      foreach (string name in this.structureMetadataCache.Keys)
        names.Add(name);

      while (names.Count > 0)
      {
        bool removed = false;
        for (Int32 i = 0; i < names.Count; i++)
        {
          // Only names taken from the cache are looked up. The cast assumes GetStructureMetadata
          // returns an RfcStructureMetadata for each of them.
          RfcStructureMetadata smd = GetStructureMetadata(names[i]) as RfcStructureMetadata;

          // If that smd cannot reference a structure in names, it has no cycles anyway.
          bool remove = true;
          for (Int32 j = 0; j < smd.FieldCount; j++)
          {
            // Only direct structure fields are followed; a structure reached only through a table
            // field does not count toward a cycle here.
            if (smd[j].TypeMetadata.DataType == RfcDataType.STRUCTURE)
            {
              string name = (smd[j].TypeMetadata as RfcStructureMetadata).Name;
              if (names.Contains(name))
              {
                remove = false;
                break;
              }
            }
          }
          if (remove)
          {
            // Removing shifts the indices, so the inner loop stops, and the outer loop scans again
            // from the start, which is quadratic in the number of structures.
            names.RemoveAt(i);
            removed = true;
            break;
          }
        }
        // No structure could be removed: the remaining ones are involved in cycles.
        if (!removed)
          return names;
      }
      return null;
    }

    /// <summary>
    /// Returns true when this exact instance is already cached, so shared or recursive types are
    /// added only once. A different instance under the same name is an error. An unnamed container
    /// is never found, so it is never skipped.
    /// </summary>
    private bool SkipMetadata<T, E>(Dictionary<string, T> cache, T metadata)
      where T : RfcContainerMetadata<E>
      where E : RfcElementMetadata
    {
      T found;
      if (!string.IsNullOrEmpty(metadata.Name) && cache.TryGetValue(metadata.Name, out found))
      {
        if (ReferenceEquals(found, metadata))
          return true;
        throw new RfcInvalidParameterException(string.Format("{0} {1} cannot be added since a different instance of {2} {3} is already in the cache"
          , metadata.ContainerType
          , metadata.Name
          , found.ContainerType
          , found.Name));
      }
      else
        return false;
    }

    private void AddContainerMetadataRecursively<T, E>(Dictionary<string, T> cache, T containerMetadata)
      where T : RfcContainerMetadata<E>
      where E : RfcElementMetadata
    {
      if (SkipMetadata<T, E>(cache, containerMetadata))
        return;
      // Unnamed containers are still locked and their types walked, but they are not stored in the
      // cache.
      if (!string.IsNullOrEmpty(containerMetadata.Name))
        cache[containerMetadata.Name] = containerMetadata;

      // The container is cached before it is locked and before its element types are walked. A
      // type reached again through a cycle is then found by SkipMetadata, which ends the
      // recursion.
      containerMetadata.Lock();

      // A table has no element types to walk other than its line type, which is added as a
      // structure.
      if (containerMetadata is RfcTableMetadata)
        this.AddContainerMetadataRecursively<RfcStructureMetadata, RfcFieldMetadata>(this.structureMetadataCache, (containerMetadata as RfcTableMetadata).LineType);
      else
      {
        foreach (E elementMetadata in containerMetadata.Elements)
        {
          IRfcTypeMetadata tmd = elementMetadata.TypeMetadata;
          // Only structure and table element types are followed; scalar and ABAP object types are
          // not cached here.
          if (tmd is RfcStructureMetadata)
            this.AddContainerMetadataRecursively<RfcStructureMetadata, RfcFieldMetadata>(this.structureMetadataCache, tmd as RfcStructureMetadata);
          else if (tmd is RfcTableMetadata)
            this.AddContainerMetadataRecursively<RfcTableMetadata, RfcFieldMetadata>(this.tableMetadataCache, tmd as RfcTableMetadata);
        }
      }
    }
  }
}
