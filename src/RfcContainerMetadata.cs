namespace SAP.Middleware.Connector
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.Serialization;

  /// <summary>
  /// Abstract base class of container metadata (function, structure, table and ABAP object metadata). Those metadata
  /// types are DDIC types (i.e. named types). They can be defined in any ABAP system and are therefore of particular interest for RFC enabled
  /// application servers, since <i>service functions</i> provided by those server are
  /// generic: Their signatures are defined within the ABAP systems they are invoked from.
  /// 
  /// Therefore it is important to apply appropriate locking rules regarding the data given in containers. For details
  /// see <see cref="Locked" />.
  /// 
  /// Container metadata is normally fetched from ABAP systems. As an alternative it is also possible to create them in
  /// memory (via application code). Those metadata types are locked when they are returned by
  /// <see cref="RfcRepository" />s. User created metadata types can alternatively also be locked by the application via explicit call
  /// to <see cref="Lock" />. The locked state is false until the lock is obtained.
  /// </summary>
  /// <see cref="RfcFunctionMetadata" />
  /// <see cref="RfcStructureMetadata" />
  /// <see cref="RfcTableMetadata" />
  /// <see cref="RfcAbapObjectMetadata" />
  /// <see cref="RfcElementMetadata" />
  /// <seealso cref="IRfcTypeMetadata" />
  public abstract class RfcContainerMetadata<T> : IRfcTracable, ISerializable where T : RfcElementMetadata
  {
    internal const string JSON_NAME = "name";

    /// <summary>
    /// The name of this metadata object. SAP recommends to use upper case names for RFC element declarations.
    /// For User-defined metadata the names are normalized to upper case.<br/>
    /// Names from ABAP repositories are never changed. Remember this in error situations.
    /// </summary>
    /// <seealso cref="RfcUtilities.IsAllUpperOrDigit(string)" />
    /// <seealso cref="RfcCustomRepository" />
    public readonly String Name;

    /// <summary>
    /// Once set to true this flag is never cleared: the Locked setter throws on an attempt to
    /// unlock, and AddElement refuses new elements while it is set.
    /// </summary>
    private Boolean locked;
    private List<T> elements;
    private Dictionary<string, int> nameToIndexMap;
    private RfcDestination origin;
    /// <summary>
    /// Set only when a locked container has been traced, so a locked container writes its
    /// description once; an unlocked one is written again each time because it may still change.
    /// </summary>
    private Boolean traceWritten;

    /// <summary>
    /// The container type of a container metadata object is always
    /// well-known, in contrast to element metadata, where this
    /// type cannot be given a priori for generic type
    /// handling. 
    /// </summary>
    /// <seealso cref="RfcContainerType" />
    public abstract RfcContainerType ContainerType { get; }

    internal abstract void Serialize(TextWriter writer);

    internal abstract void DeserializeAttribute(string attribute, JsonParser parser, RfcRepository repository);

    internal abstract void DeserializeElement(Dictionary<string, Object> attributes, RfcRepository repository);

    /// <summary>
    /// Only for internal usage.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="toUpper"></param>
    internal RfcContainerMetadata(string name, bool toUpper) : this(name, toUpper, true)
    {}

    /// <summary>
    /// Only for internal usage.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="toUpper"></param>
    /// <param name="initElements"></param>
    internal RfcContainerMetadata(string name, bool toUpper, bool initElements)
    {
      // If initElements is false, the element list and the name index map
      // are set later via the Elements and NameToIndexMap properties.
      this.Name = RfcUtilities.AdjustedMetadataName(name, toUpper);
      // Passing false leaves both fields null so that deserialization can assign them once through
      // Elements and NameToIndexMap; both setters throw if a value is already present.
      if (initElements)
      {
        elements = new List<T>();
        // Lookups by element name ignore case, so "Field" and "FIELD" map to the same index, and
        // AddElement treats them as duplicates.
        nameToIndexMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// <para>
    /// Returns the <i>locked</i> state. In general, metadata of containers is a
    /// description of the signature of a
    /// function. It must not be changed once in use if it has been fetched from
    /// an ABAP or application server. For that purpose each metadata class has an
    /// internal <i>out of lifetime</i> attribute that indicates whether modifications are
    /// allowable.
    /// </para>
    /// <para>
    /// However, when an application created the metadata via API, it is often desirable to
    /// modify that data until it is actually used. Then, by call to <see cref="Lock()"/>, it
    /// must be taken out of life time.
    /// </para>
    /// User created metadata may be locked by user via <see cref="Lock()" />.
    /// </summary>
    /// <returns>Locked state</returns>
    /// <seealso cref="Lock()" />
    public bool Locked
    {
      get
      {
        return locked;
      }
      internal set
      {
        // Setting the current value again is a no-op, so locking twice does not throw; only a
        // change from true to false is rejected.
        if (this.locked == value)
          return;
        if (!value)
          throw new RfcInvalidStateException("Illegal attempt to unlock locked container " + GetDescription());
        else
          this.locked = value;
      }
    }
    
    /// <summary>
    /// Returns the <see cref="RfcDestination"/> of the <see cref="RfcRepository"/> of the <see cref="RfcDestination"/> 
    /// this metadata was obtained from, or null if this metadata was created directly by application code.
    /// <remark>
    /// This member is never used for (de)serialization. There is no tracing, since the destination has its own trace code.
    /// </remark>
    /// </summary>
    internal RfcDestination Origin { get { return origin; } set { origin = value;} }

    /// <summary>
    /// Trace text: "custom" when there is no origin, "deleted" when the origin destination is in
    /// the DELETED state, otherwise the name of the origin's repository.
    /// </summary>
    internal string OriginRepositoryName { get { return origin != null ? origin.State == RfcDestination.ConfigurationState.DELETED ? "deleted" : origin.Repository.Name : "custom"; } }

    internal int ElementCount { get { return elements == null ? 0 : elements.Count; } }

    internal List<T> Elements { get { return elements; } set { if (elements != null) throw new RfcInvalidStateException("Illegal attempt to overwrite elements of container " + GetDescription()); elements = value; } }

    /// <summary>
    /// Compares by reference, so an equivalent but distinct type instance is not reported as in
    /// use.
    /// </summary>
    internal virtual bool IsTypeInUse(IRfcTypeMetadata tmd)
    {
      if (elements != null)
        foreach (T md in elements)
          if (md.TypeMetadata == tmd)
            return true;
      return false;
    }

    /// <summary>
    /// Replaces by reference, so only elements that point at the exact tmdOld instance are switched
    /// to tmdNew.
    /// </summary>
    internal virtual void ExchangeType(IRfcTypeMetadata tmdOld, IRfcTypeMetadata tmdNew)
    {
      if (elements != null)
        foreach (T md in elements)
          if (md.TypeMetadata == tmdOld)
            md.TypeMetadata = tmdNew;
    }

    internal Dictionary<string, int> NameToIndexMap
    {
      get
      {
        return nameToIndexMap;
      }
      set
      {
        if (nameToIndexMap != null) throw new RfcInvalidStateException("Illegal attempt to overwrite nameToIndexMap of container " + GetDescription());
        nameToIndexMap = value;
      }
    }

    /// <summary>
    /// Returns the element at the passed index.
    /// </summary>
    /// <param name="index">Index of the element.</param>
    /// <returns>Element at index.</returns>
    public T this[int index]
    {
      get
      {
        try
        {
          if (elements == null)
            throw new RfcInvalidStateException(string.Format("{0} has no elements", GetDescription()));
          else
            return elements[index];
        }
        catch (System.ArgumentOutOfRangeException ai)
        {
          // The range is computed from elements.Count, so for an empty list the message reads
          // "0..-1".
          RfcInvalidParameterException e = new RfcInvalidParameterException(string.Format("{0}: index {1} out of range 0..{2}", GetDescription(), index, elements.Count - 1), ai);
          RfcTrace.LogError(e);
          throw e;
        }
        catch (System.Exception e)
        {
          RfcTrace.LogError(e);
          throw;
        }
      }
    }

    /// <summary>
    /// Returns the element with the given name. Do not mix RFC and JSON metadata.
    /// </summary>
    /// <param name="name">Name of the element.</param>
    /// <returns>Element with name <paramref name="name"/>.</returns>
    public T this[string name]
    {
      get
      {
        // Throws from NameToIndex for a null or unknown name or a container without elements; the
        // name lookup ignores case.
        return elements[this.NameToIndex(name)];
      }
    }
    
    /// <summary>
    /// <para>
    /// Sets the <see cref="RfcContainerMetadata{RfcElementMetadata}.Locked"/> state, if it was not already locked.
    /// In general, metadata of containers is a
    /// description of the signature of a
    /// function. It must not be changed once in use if it has been fetched from
    /// an ABAP or application server. For that purpose each metadata class has an
    /// internal <i>out of lifetime</i> attribute that indicates whether modifications are
    /// allowable.
    /// </para>
    /// <para>
    /// However, when creating the metadata via API, it is often desirable to
    /// modify that data until it is actually used. Then, by call to <see cref="Lock()"/>, it
    /// must be taken out of life time.
    /// </para>
    /// User created metadata may be locked by user via <see cref="Lock()" />. This is the state returned by
    /// <see cref="RfcContainerMetadata{RfcElementMetadata}.Locked"/>.
    /// </summary>
    public virtual void Lock()
    {
      // The flag is set before the elements are visited, so a cycle that leads back to this
      // container stops here instead of recursing without end.
      if (!this.locked)
      {
        this.locked = true;
        // This assumes elements is not null; for a container built with initElements false,
        // Elements must be assigned before Lock is called.
        foreach(T md in elements)
        {
          // Lock the type metadata of structure, table and class elements as well.
          switch(md.DataType)
          {
            case RfcDataType.STRUCTURE:
              (md.TypeMetadata as RfcStructureMetadata).Lock();
              break;
            case RfcDataType.TABLE:
              (md.TypeMetadata as RfcTableMetadata).Lock();
              break;
            case RfcDataType.CLASS:
              (md.TypeMetadata as RfcAbapObjectMetadata).Lock();
              break;
          }
        }
      }
    }

    internal virtual void AddElement(T element)
    {
      if (element == null)
        throw new RfcInvalidParameterException("An element must not be null");

      if (locked)
        throw new RfcInvalidStateException("Cannot add an element to locked " + GetDescription());

      // The name check runs before anything is changed, so a rejected duplicate leaves both the
      // list and the map as they were.
      if (nameToIndexMap.ContainsKey(element.Name))
        throw new RfcInvalidParameterException("Cannot add " + element.Name +
          " to " + GetDescription() + ": an element with that name already exists");

      // Keep it simple: The index is implicitly the size of the element list.
      nameToIndexMap[element.Name] = elements.Count;
      elements.Add(element);
    }

    internal bool IsEquivalentTo(RfcContainerMetadata<T> other)
    {
      return IsEquivalentTo(other, null);
    }

    internal bool IsEquivalentTo(RfcContainerMetadata<T> other, MetadataPairList mdpList)
    {
      if (ReferenceEquals(this, other))
        return true;
      // A non-null other whose element list is null would throw here; only the element count is
      // compared at this point, and names are not.
      if (other == null || this.elements.Count != other.elements.Count)
        return false;

      IRfcTypeMetadata left = this as IRfcTypeMetadata;
      IRfcTypeMetadata right = other as IRfcTypeMetadata;
      if (left == null || right == null || ContainerType != other.ContainerType)
        return false;

      // The list holds the pairs whose comparison has already started. Meeting a pair again means
      // a recursive type, so it is treated as equivalent to stop endless recursion.
      if (mdpList == null)
        mdpList = new MetadataPairList();
      else if (mdpList.IsInList(left, right))
        return true;
      mdpList.Add(new MetadataPair(left, right));

      for (Int32 i = 0; i < this.elements.Count; i++)
      {
        // Elements are compared by position, so the same elements in a different order are not
        // equivalent.
        if (!this[i].IsEquivalentTo(other[i], mdpList))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Returns the index of the element with the given name, which must be unique. For performance reasons this function should not be applied to elements contained
    /// in tables, which can have an unlimited number of elements. For such circumstances there are dedicated row adapter classes,
    /// which access the row data directly. Those classes obtain the line type of a particular table in their constructors, which is
    /// the only place where it should be necessary to know this index. If for any reason the element index within
    /// a table line is required, call <see cref="TryNameToIndex"/> once which returns an unambiguous value for the element name given.
    /// </summary>
    /// <param name="elementName">Name of the element.</param>
    /// <returns>Index of the element within the container metadata.</returns>
    /// <seealso cref="RfcFunction" />
    /// <seealso cref="RfcStructure" />
    /// <seealso cref="RfcRowAdapter" />
    /// <seealso cref="TryNameToIndex"/>
    public int NameToIndex(string elementName)
    {
      if (elementName == null)
        throw new RfcInvalidParameterException("Element name must not be null");

      // A null map means a container whose map was never assigned, which is how structures with no
      // elements appear here.
      if (nameToIndexMap == null) // Special case for zero element structures
        throw new RfcInvalidStateException(string.Format("{0} has no elements", this.GetDescription()));

      int index;
      if (!nameToIndexMap.TryGetValue(elementName, out index))
        throw new RfcInvalidParameterException(string.Format("Element {0} of {1} unknown", elementName, this.GetDescription()));

      return index;
    }

    /// <summary>
    /// Only for performance improvements do not rely on the result, it is not guaranteed to be available. For details see <see cref="NameToIndex"/>.
    /// </summary>
    /// <param name="elementName"></param>
    /// <returns></returns>
    /// <seealso cref="NameToIndex"/>
    public int TryNameToIndex(string elementName)
    {
      // Returns -1 for a null name, a missing map or an unknown name, and never throws.
      if (elementName == null || nameToIndexMap == null)
        return -1;
      int index;
      if (!nameToIndexMap.TryGetValue(elementName, out index))
        return -1;
      return index;
    }

    void IRfcTracable.WriteTo(RfcTrace trace)
    {
      if (this.traceWritten)
        return;

      // Only a locked container is marked as written, because an unlocked one may still change
      // before the next trace.
      traceWritten = this.locked;
      StreamWriter writer = trace.Writer;

      writer.Write("+++  ");
      writer.Write(GetDescription());
      writer.Write(" (");
      writer.Write(this.locked ? "LOCKED" : "UNLOCKED");
      writer.Write(" Metadata ");
      if (this.origin == null)
        writer.Write("created by application");
      else
      {
        writer.Write("from ");
        writer.Write(this.origin.Name);
      }
      writer.Write(')');
      if (!RfcTrace.TracePerThread)
        RfcTrace.ThreadToStream(writer);
      writer.WriteLine();
      if (this.elements != null)
      {
        List<IRfcTracable> traceables = new List<IRfcTracable>();
        foreach (T element in this.elements)
        {
          RfcElementMetadata emd = element as RfcElementMetadata;
          writer.Write("***      ");
          (emd as IRfcTracable).WriteTo(trace);
          // Nested type metadata is collected and written only after all element lines and
          // AdditionalInfo, so nested descriptions never break up this container's element list.
          if (emd.TypeMetadata is IRfcTracable)
            traceables.Add(emd.TypeMetadata as IRfcTracable);
        }
        AdditionalInfo(writer);
        foreach (IRfcTracable iface in traceables)
          iface.WriteTo(trace);
      }
    }

    void ISerializable.Serialize(TextWriter writer)
    {
      this.Serialize(writer);
    }

    internal void SerializeElements(string key, TextWriter writer)
    {
      // With no elements the key is left out entirely, and no empty array is written;
      // DeserializeElements in turn accepts an empty [].
      if (this.elements != null && this.elements.Count > 0)
      {
        // The leading comma assumes the caller has already written at least one property, such as
        // the name, to the enclosing JSON object.
        writer.Write(',');
        writer.Write('"');
        writer.Write(key);
        writer.Write('"');
        writer.Write(':');
        writer.Write('[');
        bool first = true;
        foreach (T element in this.elements)
        {
          RfcElementMetadata emd = element as RfcElementMetadata;
          if (first)
            first = false;
          else
            writer.Write(',');
          emd.Serialize(writer);
        }
        writer.Write(']');
      }
    }

    internal virtual void Deserialize(JsonParser parser, RfcRepository repository)
    {
      // Deserialize container attributes, each preceded by a comma.
      while (parser.NextNonBlankChar() == ',')
      {
        string attribute = parser.NextString();
        parser.AssertChar(':');
        this.DeserializeAttribute(attribute, parser, repository);
      }
      // Hands back the character that ended the loop, usually the closing brace, so the caller can
      // read it.
      parser.Undo(); // in case there was no container attribute at all
    }

    internal void DeserializeElements(JsonParser parser, RfcRepository repository)
    {
      parser.AssertChar('[');
      // Peeks at the first character. Anything other than '{' is given back by the Undo in the
      // else branch, so that ']' of an empty array is read below.
      if (parser.NextNonBlankChar() == '{') // For empty structures the array is empty: [].
      {
        Dictionary<string, Object> attributes = new Dictionary<string, object>();
        for (; ;)
        {
          // Deserialize metadata attributes of this element.
          string name;
          Object value;
          DeserializeAttributeAndValue(parser, out name, out value);
          // A repeated attribute within one element replaces the earlier value instead of failing.
          attributes[name] = value;

          if (parser.NextNonBlankChar() == '}')
          {
            // The name is the only attribute checked here; all others are left to
            // DeserializeElement.
            if (!attributes.ContainsKey(RfcContainerMetadata<T>.JSON_NAME))
              throw new RfcSerializationException(string.Format("element definition without a name ending near position {0}", parser.Position));
            DeserializeElement(attributes, repository);
            if (parser.NextNonBlankChar() != ',')
              break;
            // After a comma between elements the next one must open with '{'; the attribute map is
            // then reused, cleared, for that element.
            parser.AssertChar('{');
            attributes.Clear();
          }
          else
          {
            parser.Undo();
            parser.AssertChar(',');
          }
        }
        // Gives back the character after the last element, which must be ']'.
        parser.Undo();
      }
      else
        parser.Undo();
      parser.AssertChar(']');
    }

    internal IRfcTypeMetadata DeserializeType(Dictionary<string, Object> attributes, RfcRepository repository)
    {
      Object atypeObject;
      attributes.TryGetValue("abapType", out atypeObject);
      string atype = atypeObject as string;
      // Only a single-character ABAP type code is accepted; a missing, non-string or longer value
      // gives null and no exception.
      if (atype != null && atype.Length == 1)
      {
        RfcDataType dataType = RfcUtilities.AbapTypeToRfcDataType(atype[0]);
        try
        {
          string ddicType;
          switch (dataType)
          {

              // scalars
            case RfcDataType.CHAR:
            case RfcDataType.BYTE:
            case RfcDataType.NUM:
              return RfcScalarMetadata.GetScalarMetadata(
                dataType,
                (int)attributes["nucLength"],
                (int)attributes["ucLength"]);
            case RfcDataType.BCD:
              return RfcScalarMetadata.GetScalarMetadata(
                dataType,
                (int)attributes["nucLength"],
                (int)attributes["ucLength"],
                (int)attributes["decimals"]);
            case RfcDataType.DATE:
            case RfcDataType.TIME:
            case RfcDataType.UTCLONG:
            case RfcDataType.UTCSECOND:
            case RfcDataType.UTCMINUTE:
            case RfcDataType.DTDAY:
            case RfcDataType.DTWEEK:
            case RfcDataType.DTMONTH:
            case RfcDataType.TSECOND:
            case RfcDataType.TMINUTE:
            case RfcDataType.CDAY:
            case RfcDataType.FLOAT:
            case RfcDataType.INT1:
            case RfcDataType.INT2:
            case RfcDataType.INT4:
            case RfcDataType.INT8:
            case RfcDataType.DECF16:
            case RfcDataType.DECF34:
            case RfcDataType.STRING:
            case RfcDataType.XSTRING:
              // Standard scalar type.
              return RfcScalarMetadata.GetScalarMetadata(dataType);

            // structure/table/class: if it contains a ddic type name, look for it in cache:
              // If not found, create a new cache entry.
              // If the ddic type name is null or empty, return null.
            case RfcDataType.STRUCTURE:
              ddicType = attributes["ddicName"] as string;
              if (String.IsNullOrEmpty(ddicType))
                return null;
              RfcStructureMetadata s;
              // The structure is looked up by DDIC name in the repository cache. When it is
              // missing, an empty placeholder is cached, so later references to the same name
              // share one instance that is filled in afterwards.
              if (!repository.structureMetadataCache.TryGetValue(ddicType, out s))
                repository.structureMetadataCache[ddicType] = s = new RfcStructureMetadata(ddicType);
              return s;
            case RfcDataType.TABLE:
              ddicType = attributes["ddicName"] as string;
              if (String.IsNullOrEmpty(ddicType)) // wrong table user declaration: a type definition is mandatory
                return null;
              RfcTableMetadata t;
              if (!repository.tableMetadataCache.TryGetValue(ddicType, out t))
                repository.tableMetadataCache[ddicType] = t = new RfcTableMetadata(ddicType);
              return t;
            case RfcDataType.CLASS:
              ddicType = attributes["ddicName"] as string;
              if (String.IsNullOrEmpty(ddicType)) // a class must be known in the ABAP system
                return null;
              RfcAbapObjectMetadata o;
              if (!repository.abapObjectMetadataCache.TryGetValue(ddicType, out o))
                repository.abapObjectMetadataCache[ddicType] = o = new RfcAbapObjectMetadata(ddicType);
              return o;

            // user errors
            default:
              return null;
          }
        }
        catch (Exception)
        {
          // Any failure, such as a missing "ddicName" key or a bad cast, gives null, the same as
          // an unknown type, so the caller cannot tell the two apart.
          return null;
        }
      }
      else
        return null;
    }

    internal virtual void AdditionalInfo(StreamWriter writer)
    {
    }

    /// <summary>
    /// The attribute name decides how the value is parsed: strings, ints or bools. An unknown
    /// attribute stops deserialization with an exception.
    /// </summary>
    internal void DeserializeAttributeAndValue(JsonParser parser, out string attribute, out Object value)
    {
      // Get next attribute name and assert attribute value separator (":").
      attribute = parser.NextString();
      parser.AssertChar(':');

      // Get attribute value, the type is assumed to be given by attribute name.
      switch (attribute)
      {
        case RfcContainerMetadata<T>.JSON_NAME:
        case "abapType":
        case "ddicName":
        case "doc":
        case "default":
        case "direction":
        case "recordFieldName":
        case "kind":
        case "declClass":
          value = parser.NextString();
          break;
        case "nucLength":
        case "ucLength":
        case "decimals":
        case "nucOffset":
        case "ucOffset":
          value = parser.NextInt();
          break;
        case "optional":
        case "readonly":
          value = parser.NextBool();
          break;
        default:
          throw new RfcSerializationException(string.Format("unknown attribute \"{0}\" near position {1}", attribute, parser.Position));
      }
    }

    /// <summary>
    /// Has form of yaml content description, omitting the characters "+++  " at the beginning and ")" at the end.
    /// </summary>
    /// <returns>Description as shown above.</returns>
    public virtual string GetDescription()
    {
      // A container without a name is described only by its container type, as with anonymous line
      // types.
      if (string.IsNullOrEmpty(this.Name))
        return this.ContainerType.ToString();
      else
        return this.ContainerType + " " + this.Name;
    }

    internal string GetDescription(int index)
    {
      try
      {
        // If the index is out of range, the indexer logs and throws; this method then falls back
        // to a "???(index)" placeholder instead of letting the error escape.
        return this[index].GetDescription() + " of " + this.GetDescription();
      }
      catch (Exception)
      {
        return "???(" + index.ToString() + ") " + this.GetDescription();
      }
    }
  }

  /// <summary>
  /// Holds two type metadata instances whose equivalence check is under way; IsEquivalentTo uses it
  /// to stop recursion on self-referencing types.
  /// </summary>
  internal class MetadataPair
  {
    internal readonly IRfcTypeMetadata Md1;
    internal readonly IRfcTypeMetadata Md2;

    internal MetadataPair(IRfcTypeMetadata md1, IRfcTypeMetadata md2)
    {
      Md1 = md1;
      Md2 = md2;
    }
  }

  internal class MetadataPairList : List<MetadataPair>
  {
    internal MetadataPairList()
    {
    }

    /// <summary>
    /// Matches by reference in either order, so (A,B) also matches (B,A). The search is linear in
    /// the number of pairs already visited.
    /// </summary>
    internal bool IsInList(IRfcTypeMetadata md1, IRfcTypeMetadata md2)
    {
      foreach (MetadataPair mdp in this)
      {
        if (ReferenceEquals(mdp.Md1, md1) && ReferenceEquals(mdp.Md2, md2) ||
            ReferenceEquals(mdp.Md1, md2) && ReferenceEquals(mdp.Md2, md1))
          return true;
      }
      return false;
    }
  }
}
