/*
 * Describes an RFC structure type: its ordered field metadata, its total lengths and alignments in
 * the non-Unicode and Unicode layouts, and facts derived from these, such as the nesting type and
 * whether the structure can be rendered as fixed text. Lengths and alignments are computed from
 * the fields' offsets and alignments unless they were set explicitly through SetTotalLength or
 * JSON deserialization. Once the metadata is locked, computed values are cached in fields; before
 * that, they are recomputed on every read. Lock also decides whether the structure is
 * stringifiable. The class creates structures and tables, validates and normalizes field offsets,
 * flattens nested structures into one level, reads and writes JSON, and builds data-binding
 * property descriptors under a lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Web;


namespace SAP.Middleware.Connector
{
    /// <summary>
    /// <para>Contains information about structure data type</para>
    /// </summary>
    public class RfcStructureMetadata : RfcContainerMetadata<RfcFieldMetadata>, IRfcTypeMetadata
    {

        #region Private fields
        /// <summary>
        /// JSON attribute names that Serialize writes and DeserializeAttribute matches, so both
        /// sides must use the same constants.
        /// </summary>
        private const string JSON_NUC_LENGTH = "nucLength";
        private const string JSON_UC_LENGTH = "ucLength";
        private const string JSON_FIELDS = "fields";
        private const string JSON_NESTING_TYPE = "nestingType";

        /// <summary>
        /// Bit flags combined in cbNestingType; the value 3 means both nested structures and tables
        /// are present.
        /// </summary>
        private const int HAS_SUB_STRUCTURES = 1;
        private const int HAS_TABLES = 2;

        /// <summary>
        /// Created on first access by AnonymousTableMetadata and then reused for every table that
        /// CreateTable makes.
        /// </summary>
        private RfcTableMetadata anonymousTableMetadata = null;

        /// <summary>
        /// Monitor object for the lock statement in FieldDescriptors, which guards the one-time
        /// build of fieldDescriptors.
        /// </summary>
        private readonly Mutex mutex;
        /// <summary>
        /// Stays null until the first FieldDescriptors read, which fills it; after that it is
        /// returned unchanged.
        /// </summary>
        private PropertyDescriptorCollection fieldDescriptors = null;
        /// <summary>
        /// Written only by Lock and read through Stringifiable, which refuses to answer while the
        /// metadata is unlocked.
        /// </summary>
        private bool stringifiable = false;

        /// <summary>
        /// A value other than UNDEFINED comes from the NestingType setter, for example during JSON
        /// deserialization, and overrides the computed nesting type.
        /// </summary>
        private RfcStructureNestingType nestingTypeSetExternally = RfcStructureNestingType.UNDEFINED;
        /// <summary>
        /// Written only while locked, so a result computed on modifiable metadata is never reused.
        /// </summary>
        private RfcStructureNestingType cachedNestingType = RfcStructureNestingType.UNDEFINED;
        /// <summary>
        /// A negative value means not yet computed; otherwise it holds HAS_SUB_STRUCTURES and
        /// HAS_TABLES bits. Unlike the other caches, it is kept whether or not the metadata is
        /// locked.
        /// </summary>
        private int cbNestingType = -1;

        /// <summary>
        /// A negative value means no explicit length; a non-negative value makes NucLength and
        /// UcLength return it without computation.
        /// </summary>
        private int nucLengthSetExternally = -1;
        private int ucLengthSetExternally = -1;
        /// <summary>
        /// Computed lengths, cached only after the metadata is locked.
        /// </summary>
        private int nucLengthComputed = -1;
        private int ucLengthComputed = -1;

        /// <summary>
        /// Largest field alignments per layout, cached only after the metadata is locked.
        /// </summary>
        private int nucAlignment = -1;
        private int ucAlignment = -1;
        #endregion

        #region Constructor

        /// <summary>
        /// <para>Constructor</para>
        /// </summary>
        /// <param name="name">structure name</param>
        public RfcStructureMetadata(String name) : base(name, true)
        {
            mutex = new Mutex(this);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// <para>DataType of the structure itself</para>
        /// </summary>
        RfcDataType IRfcTypeMetadata.DataType
        {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get
            {
                return RfcDataType.STRUCTURE;
            }
        }

        /// <summary>
        /// <para>Always returns <see cref="RfcContainerType.STRUCTURE"/></para>
        /// </summary>
        public override RfcContainerType ContainerType
        {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get
            {
                return RfcContainerType.STRUCTURE;
            }
        }
        /// <summary>
        /// <para>Returns the total length of the structure in the non-Unicode (1-byte) addressing space</para>
        /// </summary>
        public int NucLength
        {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get
            {
                // Precedence: an explicit length wins; otherwise the length is recomputed on each
                // call while fields can still change, and computed once when locked. The
                // computation can also write offsets into fields whose offset is zero or less.
                if (nucLengthSetExternally < 0)
                {
                    if (!Locked)
                        return DetermineTotalNucLength();
                    if (nucLengthComputed < 0)
                        nucLengthComputed = DetermineTotalNucLength();
                    return nucLengthComputed;
                }
                return nucLengthSetExternally;
            }
        }

        /// <summary>
        /// <para>Returns the total length of the structure in the Unicode (2-byte) addressing space</para>
        /// </summary>
        public int UcLength
        {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get
            {
                // Same precedence as NucLength, applied to the Unicode layout.
                if (ucLengthSetExternally < 0)
                {
                    if (!Locked)
                        return DetermineTotalUcLength();
                    if (ucLengthComputed < 0)
                        ucLengthComputed = DetermineTotalUcLength();
                    return ucLengthComputed;
                }
                return ucLengthSetExternally;
            }
        }

        /// <summary>
        /// Structures carry no decimals, so this is always 0.
        /// </summary>
        int IRfcTypeMetadata.Decimals {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get { return 0; }
        }

        /// <summary>
        /// <para>Returns the structure name</para>
        /// </summary>
        string IRfcTypeMetadata.DdicName {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get { return Name; }
        }

        /// <summary>
        /// <para>Returns the total <see cref="RfcFieldMetadata.NucAlignment">NucAlignment</see>
        /// of all fields in the structure</para>
        /// </summary>
        public int NucAlignment {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get {
                // Largest non-Unicode alignment of any field, or 1 for a structure with no fields;
                // cached once locked.
                if (!Locked)
                {
                    return Alignment(false);
                }
                else
                {
                    if (nucAlignment < 0)
                        nucAlignment = Alignment(false);
                    return nucAlignment;
                }
            }
        }

        /// <summary>
        /// <para>Returns the total <see cref="RfcFieldMetadata.UcAlignment">UcAlignment</see>
        /// of all fields in the structure</para>
        /// </summary>
        public int UcAlignment {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get {
                // Same as NucAlignment, using the fields' Unicode alignments.
                if (!Locked)
                {
                    return Alignment(true);
                }
                else
                {
                    if (ucAlignment < 0)
                        ucAlignment = Alignment(true);
                    return ucAlignment;
                }
            }
        }

        internal RfcTableMetadata AnonymousTableMetadata
        {
            get {
                // Created lazily with this structure as row type and locked at once, so tables
                // made from it cannot change the shared table metadata.
                if (anonymousTableMetadata == null)
                {
                    anonymousTableMetadata = new RfcTableMetadata(this);
                    anonymousTableMetadata.Locked = true;
                }
                return anonymousTableMetadata;
            }
        }

        /// <summary>
        /// <para>Deprecated, use <see cref="RfcMetadataBase.ElementCount" /></para>
        /// </summary>
        [RfcExternalProperty()]
        [Obsolete("Use ElementCount instead")]
        public int FieldCount
        {
            [RfcExternalMethod(RfcExternalMethodType.JCO_GET)]
            get { return ElementCount; }
        }

        /// <summary>
        /// <para>Allows to optionally specify the structure's total length explicitly rather than
        /// to have this value calculated automatically</para>
        /// </summary>
        /// <param name="nucLength">structure length (total length in the non-Unicode addressing space)</param>
        /// <param name="ucLength">structure length (total length in the Unicode addressing space)</param>
        /// <exception cref="RfcInvalidParameterException">if either value is negative, or if the Unicode length is less than the non-Unicode length</exception>
        [RfcExternalMethod(RfcExternalMethodType.JCO_SET)]
        public void SetTotalLength(int nucLength, int ucLength)
        {
            // Both lengths must be non-negative, and the Unicode length must be at least the
            // non-Unicode one. For example, 10 and 20 are accepted, while 10 and 8 throw.
            if (nucLength < 0 || ucLength < 0)
                throw new RfcInvalidParameterException("Cannot assign negative Unicode or non-Unicode total length to a structure");
            if (ucLength < nucLength)
                throw new RfcInvalidParameterException("Total Unicode length of a structure cannot be less than its Non-Unicode length");
            nucLengthSetExternally = nucLength;
            ucLengthSetExternally = ucLength;
        }
        #endregion

        #region IRfcDataContainerMetadata Members

        /// <summary>
        /// <para>Creates a structure that conforms to this <c>RfcStructureMetadata</c></para>
        /// </summary>
        /// <returns>the created and initialized structure object</returns>
        [RfcExternalMethod(RfcExternalMethodType.SAPRFCX_GETSTRUCTURE)]
        public IRfcStructure CreateStructure()
        {
            return new RfcStructure(this);
        }

        /// <summary>
        /// <para>Creates a table whose rows conform to this <c>RfcStructureMetadata</c></para>
        /// </summary>
        /// <returns>the created table object</returns>
        [RfcExternalMethod(RfcExternalMethodType.SAPRFCX_GETTABLE)]
        public IRfcTable CreateTable()
        {
            // Every table created here shares the one locked anonymous table metadata of this
            // structure.
            return AnonymousTableMetadata.CreateTable();
        }
        #endregion

        #region Protected and internal methods

        /// <summary>
        /// <para>Appends field metadata to the structure type.</para>
        /// </summary>
        /// <param name="fieldMetadata">field metadata</param>
        /// <exception cref="RfcInvalidStateException">if the
        /// metadata object has been locked (i.e. is no longer modifiable)</exception>
        [RfcExternalMethod(RfcExternalMethodType.JCO_SET)]
        public void AddField(RfcFieldMetadata fieldMetadata)
        {
            // Per the documented contract, this throws RfcInvalidStateException once the metadata
            // is locked.
            AddElement(fieldMetadata);

        }

        /// <summary>
        /// After the base lock, the structure is marked stringifiable only if every field is CHAR,
        /// NUM, DATE, TIME or a nested structure that is itself stringifiable. The first other
        /// field returns early and leaves the flag false. A structure with no fields is
        /// stringifiable. An unlocked nested structure makes Stringifiable throw after the base
        /// lock has already run.
        /// </summary>
        [RfcExternalMethod(RfcExternalMethodType.JCO_LOCK)]
        public override void Lock()
        {
            base.Lock();
            foreach (var field in Elements)
            {
              switch (field.DataType)
              {
                case RfcDataType.CHAR:
                case RfcDataType.NUM:
                case RfcDataType.DATE:
                case RfcDataType.TIME:
                  break;
                case RfcDataType.STRUCTURE:
                    if (((RfcStructureMetadata) field.TypeMetadata).Stringifiable)
                    {
                        break;
                    }
                    return;
                default:
                    return;
              }
            }
            stringifiable = true;
        }

        /// <summary>
        /// <para>Creates a structure that conforms to this <c>RfcStructureMetadata</c></para>
        /// </summary>
        /// <returns>the created structure object</returns>
        IRfcType IRfcTypeMetadata.CreateContainer()
        {
            return new RfcStructure(this);
        }

        /// <summary>
        /// No data is converted: the same instance is returned when its metadata is equivalent, and
        /// anything else throws RfcTypeConversionException naming both repositories.
        /// </summary>
        internal IRfcStructure ConvertStructure(IRfcStructure structure)
        {
            if (IsEquivalentTo(structure.Metadata))
            {
                return structure;
            }
            throw new RfcTypeConversionException("Cannot convert " + structure.Metadata.GetDescription() + " (from " + structure.Metadata.OriginRepositoryName + " repository) into " + GetDescription() + " (from " + OriginRepositoryName + " repository)");
        }

        /// <summary>
        /// Walks the fields in order, checking that each offset does not overlap the previous
        /// field, that each offset is a multiple of its field's alignment, that lengths are
        /// non-negative, and that CHAR/NUM and BYTE/BCD have the expected Unicode-to-non-Unicode
        /// length ratio. Finally, padded end offsets must equal NucLength and UcLength. With
        /// ignoreUnicode set, the Unicode checks are skipped. Example: CHAR nuc 3/uc 6 at offset 0,
        /// then a field aligned to 4 with length 4 at nuc 4/uc 8: the ends are 8 and 12, so the
        /// totals must be 8 and 12.
        /// </summary>
        internal void Validate(bool ignoreUnicode)
        {
            // A structure with no fields passes without checks.
            if (FieldCount < 1)
                return;
            int expectedNucOffset = 0;
            int expectedUcOffset = 0;
            int index = 0;
            RfcFieldMetadata field = Elements[0];
            // The largest alignment seen so far starts with the first field's alignment and grows
            // as later fields are visited.
            int totalNucAlignment = field.TypeMetadata.NucAlignment;
            int totalUcAlignment = field.TypeMetadata.UcAlignment;

            String diagnostic = null;
            for (;;)
            {
                // An offset below the expected value means the field overlaps the previous one;
                // larger offsets, that is gaps, are accepted.
                if (field.NucOffset < expectedNucOffset || (!ignoreUnicode && field.UcOffset < expectedUcOffset))
                {
                    diagnostic = GetDescription() +": offsets " + Convert.ToString(field.NucOffset) + " and " + Convert.ToString(field.UcOffset) + " of field " + field.Name +
                      " differ from expected values " + Convert.ToString(expectedNucOffset) + " and " + Convert.ToString(expectedUcOffset);
                    break;
                }
                // Continues from the actual offset, so the next expectation builds on where this
                // field really starts.
                expectedNucOffset = field.NucOffset;
                expectedUcOffset = field.UcOffset;

                // Alignments are taken to be positive; a zero alignment would raise
                // DivideByZeroException here.
                if (expectedNucOffset % field.TypeMetadata.NucAlignment != 0 || (!ignoreUnicode && expectedUcOffset % field.TypeMetadata.UcAlignment != 0))
                {
                    diagnostic = GetDescription() + ": " + field.GetDescription() + " is not properly aligned";
                    break;
                }
                int nucLength = field.NucLength;
                int ucLength = field.UcLength;
                if (nucLength < 0 || (!ignoreUnicode && ucLength < 0))
                {
                    diagnostic = GetDescription() + ": " + field.GetDescription() + " has negative length";
                    break;
                }

                switch (field.DataType)
                {
                    case RfcDataType.CHAR:
                    case RfcDataType.NUM:
                        // The shift doubles the non-Unicode length: CHAR of nuc 5 must have uc 10.
                        if (!ignoreUnicode && (nucLength << 1) != ucLength)
                            diagnostic = GetDescription() + ": on field " + field.Name + " (" + field.DataType + ") Unicode length " + Convert.ToString(ucLength) +
                              " is not twice the non-Unicode length " + Convert.ToString(nucLength);
                        break;
                    case RfcDataType.BYTE:
                    case RfcDataType.BCD:
                        if (!ignoreUnicode && nucLength != ucLength)
                            diagnostic = GetDescription() + ": on field " + field.Name + " (" + field.DataType + ") Unicode length " + Convert.ToString(ucLength) +
                              " is not equal to the non-Unicode length " + Convert.ToString(nucLength);
                        break;
                }

                if (diagnostic != null)
                    break;

                // Moves past this field, then pads to the next field's alignment before that field
                // is compared.
                expectedNucOffset += nucLength;
                expectedUcOffset += ucLength;
                if (++index >= FieldCount)
                    break;
                field = Elements[index];

                int fieldNucAlignment = field.TypeMetadata.NucAlignment;
                if (fieldNucAlignment > totalNucAlignment)
                    totalNucAlignment = fieldNucAlignment;
                int fieldUcAlignment = field.TypeMetadata.UcAlignment;
                if (fieldUcAlignment > totalUcAlignment)
                    totalUcAlignment = fieldUcAlignment;
                Align(ref expectedNucOffset, fieldNucAlignment);
                Align(ref expectedUcOffset, fieldUcAlignment);
            }

            if (diagnostic == null)
            {
                // Trailing padding to the largest field alignment, matching how
                // DetermineTotalLength computes totals.
                Align(ref expectedNucOffset, totalNucAlignment);
                Align(ref expectedUcOffset, totalUcAlignment);

                // NucLength and UcLength may be explicit values, so this also checks that
                // explicitly set totals agree with the field layout.
                if (expectedNucOffset != NucLength || (!ignoreUnicode && expectedUcOffset != UcLength))
                    diagnostic = GetDescription() + ": total lengths " + Convert.ToString(NucLength) + " and " + Convert.ToString(UcLength) + " differ from expected values " + Convert.ToString(expectedNucOffset) + " and " + Convert.ToString(expectedUcOffset);
            }

            if (diagnostic != null)
                throw new RfcInvalidStateException(diagnostic);
        }

        /// <summary>
        /// Rounds offset up to the next multiple of alignment: offset 5 with alignment 4 becomes 8,
        /// while 8 stays 8.
        /// </summary>
        private void Align(ref int offset, int alignment)
        {
            int mod = offset % alignment;
            if (mod != 0)
                offset = offset + alignment - mod;
        }

        /// <summary>
        /// Maximum field alignment for the chosen layout, starting from 1. The loop stops as soon
        /// as 16 is reached.
        /// </summary>
        private int Alignment(bool unicode)
        {
            int alignment = 1;
            foreach (RfcFieldMetadata f in this.Elements)
            {
                int fieldAlignment = unicode ? f.TypeMetadata.UcAlignment : f.TypeMetadata.NucAlignment;
                if (fieldAlignment > alignment)
                {
                    alignment = fieldAlignment;
                    if (alignment == 16)
                        break;
                }
            }
            return alignment;
        }

        /// <summary>
        /// An explicitly set type wins; otherwise the type is computed, and the computed result is
        /// cached only when locked.
        /// </summary>
        internal RfcStructureNestingType NestingType
        {
            get 
            {
                if (nestingTypeSetExternally != RfcStructureNestingType.UNDEFINED)
                    return nestingTypeSetExternally;
                // otherwise
                return DetermineNestingType();
            }
            set
            {
                this.nestingTypeSetExternally = value;
            }
        }

        /// <summary>
        /// TYPE0 when no field is STRUCTURE, TABLE, CLASS, STRING or XSTRING. Otherwise a recursive
        /// pass gives TYPE2 if any such non-structure field appears at any depth of nested
        /// structures, and TYPE1 if not. Example: CHAR plus a nested structure of CHARs gives
        /// TYPE1; adding a STRING field gives TYPE2.
        /// </summary>
        internal RfcStructureNestingType DetermineNestingType()
        {
            if (cachedNestingType != RfcStructureNestingType.UNDEFINED)
                return cachedNestingType;
            // otherwise
            RfcStructureNestingType result = RfcStructureNestingType.TYPE0;
            
            // first check the shallow nesting level
            foreach (RfcFieldMetadata f in this.Elements)
            {
                RfcDataType dataType = f.DataType;
                if (dataType == RfcDataType.STRUCTURE || dataType == RfcDataType.TABLE || dataType == RfcDataType.CLASS || dataType == RfcDataType.STRING || dataType == RfcDataType.XSTRING)
                {
                    // UNDEFINED serves only as a marker that the recursive pass is needed.
                    result = RfcStructureNestingType.UNDEFINED;
                    break;
                }
            }

            // if there are nested structures, we need a recursive pass
            if (result == RfcStructureNestingType.UNDEFINED)
                result = DetermineNestingType(this);

            // cache the result if we are consistent
            if (Locked)
            {
                cachedNestingType = result;
            }

            return result;
        }
        
        /// <summary>
        /// Applied to this structure itself: a structure yields TYPE1 unless some field, searched
        /// depth-first, yields TYPE2.
        /// </summary>
        private RfcStructureNestingType DetermineNestingType(IRfcTypeMetadata metadata)
        {
            RfcDataType dataType = metadata.DataType;
            if (dataType == RfcDataType.STRUCTURE)
            {
                RfcStructureMetadata structureMeta = (RfcStructureMetadata)metadata;
                for (int i = 0; i < structureMeta.ElementCount; i++)
                {
                    // Returns at the first TYPE2 found, since no deeper result can change it.
                    if (DetermineNestingType(structureMeta[i].TypeMetadata) == RfcStructureNestingType.TYPE2)
                        return RfcStructureNestingType.TYPE2;
                }
                return RfcStructureNestingType.TYPE1;
            }
            // actually, the NestintType doesn't make much sense for a structure
            // but at least for the purpose of this method let's consider it 
            // the same as a simple (non-nested) type
            else if (dataType == RfcDataType.TABLE || dataType == RfcDataType.CLASS || dataType == RfcDataType.STRING || dataType == RfcDataType.XSTRING)
            {
                return RfcStructureNestingType.TYPE2;
            }
            else
            {
                return RfcStructureNestingType.TYPE1;
            }
        }

        internal bool Stringifiable
        {
            get
            {
                // The flag is only meaningful after Lock has computed it, so an unlocked read
                // throws instead of returning a stale false.
                if (!Locked)
                    throw new RfcInvalidStateException("cannot determine whether structure is stringifiable unless its metadata is locked");
                return stringifiable;
            }
        }

        internal String Stringify()
        {
            // UcLength serves only as an initial capacity hint for the builder.
            StringBuilder sb = new StringBuilder(UcLength);
            Stringify(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Appends the initial text of each field: NucLength spaces for CHAR, except that the last
        /// field of this structure contributes nothing; NucLength zeros for NUM; zero date and time
        /// literals; nested structures recursively. Any other type throws. Example: CHAR(2),
        /// NUM(3), CHAR(4) gives two spaces followed by "000".
        /// </summary>
        internal void Stringify(StringBuilder sb)
        {
            for (int i = 0; i < ElementCount; ++i)
            {
                RfcFieldMetadata fmd = this[i];
                switch (fmd.DataType)
                {
                    case RfcDataType.CHAR:
                        // last field empty, all others - spaces (as in JCo)
                        if (i + 1 < ElementCount)
                        {
                            for (int j = fmd.NucLength; j > 0; --j)
                                sb.Append(' ');
                        }
                        break;
                    case RfcDataType.NUM:
                        for (int j = fmd.NucLength; j > 0; --j)
                            sb.Append('0');
                        break;
                    case RfcDataType.DATE:
                        sb.Append("0000-00-00");
                        break;
                    case RfcDataType.TIME:
                        sb.Append("00:00:00");
                        break;
                    case RfcDataType.STRUCTURE:
                        ((RfcStructureMetadata)fmd.TypeMetadata).Stringify(sb);
                        break;
                  default:
                        throw new RfcTypeConversionException("cannot stringify structure " + Name + " because field " + fmd.Name + " has unsupported data type " + fmd.DataType);
                }
            }
        }

        internal bool HasSubStructures()
        {
            // Shares the cached bit set with HasTables, so whichever is called first computes it
            // for both.
            if (cbNestingType < 0)
            {
                cbNestingType = DetermineNestingTypeForCb();
            }
            return (cbNestingType & HAS_SUB_STRUCTURES) != 0;
        }

        internal bool HasTables()
        {
            if (cbNestingType < 0)
            {
                cbNestingType = DetermineNestingTypeForCb();
            }
            return (cbNestingType & HAS_TABLES) != 0;
        }

        /// <summary>
        /// Sets HAS_SUB_STRUCTURES for any nested structure and inherits its HAS_TABLES bit; a
        /// TABLE field sets HAS_TABLES. The scan stops once both bits are set, and an empty
        /// structure yields 0.
        /// </summary>
        private int DetermineNestingTypeForCb()
        {
            int result = 0;
            foreach (RfcFieldMetadata field in Elements)
            {
                if (field.DataType == RfcDataType.STRUCTURE)
                {
                    RfcStructureMetadata structureMetadata = (RfcStructureMetadata)field.TypeMetadata;
                    if (structureMetadata.HasTables())
                        result |= (HAS_TABLES);
                    result |= (HAS_SUB_STRUCTURES);
                }
                else if (field.DataType == RfcDataType.TABLE)
                    result |= (HAS_TABLES);

                if (result == (HAS_SUB_STRUCTURES | HAS_TABLES))
                    break;
            }
            return result;
        }


        /// <summary>
        /// Shifts field offsets so that the first field starts at 0, separately for the non-Unicode
        /// and Unicode layouts; a structure with no fields is left alone.
        /// </summary>
        internal void AdjustOffsets()
        {
            if (FieldCount < 1)
                return;
            AdjustOffsets(false);
            AdjustOffsets(true);
        }

        private void AdjustOffsets(bool unicode)
        {
            // Example: a first offset of 8 with alignment 4 subtracts 8 from every field's offset;
            // a first offset of 6 with alignment 4 throws.
            int offset = unicode? Elements[0].UcOffset : Elements[0].NucOffset;
            // Offsets already at 0, or unset, need no shift.
            if (offset <= 0)
                return;
            
            // check consistency: either there is no offset gap between the structure beginning
            // and the first field, or the offset's modulo division by alignment must be zero
            if (offset % Alignment(unicode) != 0)
              throw new RfcInvalidStateException("alignment inconsistency in structure " + Name + ": first offset is " + Convert.ToString(offset) + ", alignment is " + Convert.ToString(Alignment(unicode)) + " (" + (unicode ? "Unicode" : "non-Unicode") + ")");

            if (unicode)
            {
                foreach (RfcFieldMetadata f in Elements)
                    f.UcOffset -= offset;
            }
            else
            {
                foreach (RfcFieldMetadata f in Elements)
                    f.NucOffset -= offset;
            }
        }

        /// <summary>
        /// Wrapper over DetermineTotalLength for the Unicode layout.
        /// </summary>
        internal int DetermineTotalUcLength()
        {
            return DetermineTotalLength(true);
        }

        /// <summary>
        /// Wrapper over DetermineTotalLength for the non-Unicode layout.
        /// </summary>
        internal int DetermineTotalNucLength()
        {
            return DetermineTotalLength(false);
        }

        /// <summary>
        /// Computes the padded end of the last field and, as a side effect, assigns offsets. A
        /// field whose offset is 0 or less gets the running offset, while a positive offset makes
        /// the running offset jump there. Example: CHAR nuc 3 at 0, then a field aligned to 4 of
        /// length 4 with offset 0: the running 3 pads to 4, the field gets offset 4, the end is 8,
        /// and the total padding to 4 keeps 8.
        /// </summary>
        private int DetermineTotalLength(bool unicode)
        {
            if (FieldCount < 1)
                return 0;
            
            int offset = 0;
            int index = 0;
            RfcFieldMetadata field = Elements[0];
            int totalAlignment = unicode ? field.TypeMetadata.UcAlignment : field.TypeMetadata.NucAlignment;
            for (;;)
            {
                if (unicode)
                {
                    // Offset 0 counts as unset, so every field after the first with offset 0 is
                    // placed at the computed position.
                    if (field.UcOffset <= 0)
                        field.UcOffset = offset;
                    else
                        offset = field.UcOffset;
                    offset += field.UcLength;
                }
                else
                {
                    if (field.NucOffset <= 0)
                        field.NucOffset = offset;
                    else
                        offset = field.NucOffset;
                    offset += field.NucLength;
                }
                if (++index >= FieldCount)
                    break;
                field = Elements[index];

                int fieldAlignment = unicode ? field.TypeMetadata.UcAlignment : field.TypeMetadata.NucAlignment;
                if (fieldAlignment > totalAlignment)
                    totalAlignment = fieldAlignment;
                Align(ref offset, fieldAlignment);
            }
            // Pads the total to the largest alignment seen, so that arrays of this structure keep
            // each element aligned.
            Align(ref offset, totalAlignment);
            return offset;
        }

        /// <summary>
        /// Builds a new, unlocked one-level structure named after this one plus "_FLATTENED".
        /// Nested fields are inlined recursively, and offsets are recomputed from alignments rather
        /// than copied. The accumulated end offsets become its explicit total lengths.
        /// </summary>
        internal RfcStructureMetadata Flatten()
        {
            RfcStructureMetadata result = new RfcStructureMetadata(Name + "_FLATTENED");
            int nucOffset = 0;
            int ucOffset = 0;
            Flatten(result, ref nucOffset, ref ucOffset);
            result.SetTotalLength(nucOffset, ucOffset);
            return result;
        }

        private void Flatten(RfcStructureMetadata flatStructure, ref int nucOffset, ref int ucOffset)
        {
            foreach (RfcFieldMetadata field in Elements)
            {
                // Each field, including a nested structure as a whole, starts at a multiple of its
                // type's alignment.
                this.Align(ref nucOffset, field.TypeMetadata.NucAlignment);
                this.Align(ref ucOffset, field.TypeMetadata.UcAlignment);

                switch(field.DataType)
                {
                    case RfcDataType.STRING:
                    case RfcDataType.XSTRING:
                    case RfcDataType.TABLE:
                    case RfcDataType.CLASS:
                        // Fields of these types have no place in a flat layout, at any depth, so
                        // flattening throws.
                        throw new RfcInvalidStateException("cannot flatten a structure containing a field of type " + field.DataType);
                    case RfcDataType.STRUCTURE:
                        ((RfcStructureMetadata)field.TypeMetadata).Flatten(flatStructure, ref nucOffset, ref ucOffset);
                        break;
                    default:
                        // Names come from the running field count of the target, so they are
                        // unique and sequential across all nesting levels: F0, F1 and so on.
                        flatStructure.AddField(new RfcFieldMetadata("F" + Convert.ToString(flatStructure.FieldCount), field.TypeMetadata, nucOffset, ucOffset));
                        nucOffset += field.TypeMetadata.NucLength;
                        ucOffset += field.TypeMetadata.UcLength;
                        break;
                }
            }
            // Trailing padding to this structure's alignment makes a nested structure occupy its
            // padded size before the next outer field.
            Align(ref nucOffset, this.NucAlignment);
            Align(ref ucOffset, this.UcAlignment);
        }
        #endregion

        #region Overridden methods

        /// <summary>
        /// <para>Returns a human readable text with structure's field metadata</para>
        /// </summary>
        /// <returns>string with fields metadata</returns>
        public override string ToString()
        {
            // Output format: STRUCTURE NAME{field, field}, using each field's own ToString.
            StringBuilder str = new StringBuilder();
            str.Append("STRUCTURE ");
            str.Append(Name);
            str.Append("{");
            bool firstField = true;
            foreach (RfcElementMetadata f in Elements)
            {
                if (!firstField)
                    str.Append(", ");
                str.Append(f.ToString());
                firstField = false;
            }
            str.Append("}");
            return str.ToString();
        }

        internal override void AdditionalInfo(StreamWriter writer)
        {
            // Reading NucLength and UcLength here can compute them, and so assign field offsets,
            // if no explicit value exists.
            writer.Write("***      --- Total Length: NUc=");
            writer.Write(NucLength);
            writer.Write(" Uc=");
            writer.Write(UcLength);
            writer.WriteLine(" ---");
        }

        /// <summary>
        /// Writes a JSON object with name, nesting type as an integer, both total lengths, and the
        /// fields. The values written are the effective ones, explicit or computed.
        /// </summary>
        internal override void Serialize(TextWriter writer)
        {
            writer.Write('{');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NAME, Name);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NESTING_TYPE, (int) this.NestingType);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_NUC_LENGTH, NucLength);
            writer.Write(',');
            RfcUtilities.JsonWriteNVPair(writer, JSON_UC_LENGTH, UcLength);
            this.SerializeElements(JSON_FIELDS, writer);
            writer.Write('}');
        }

        /// <summary>
        /// Stores nesting type and lengths as explicit values. The lengths go directly into the
        /// fields, without the range checks of SetTotalLength. Any unknown attribute throws with
        /// the parser position.
        /// </summary>
        internal override void DeserializeAttribute(string attribute, JsonParser parser, RfcRepository repository)
        {
            switch(attribute)
            {
                case JSON_NESTING_TYPE:
                    NestingType = (RfcStructureNestingType)parser.NextInt();
                    break;
                case JSON_NUC_LENGTH:
                    this.nucLengthSetExternally = parser.NextInt();
                    break;
                case JSON_UC_LENGTH:
                    this.ucLengthSetExternally = parser.NextInt();
                    break;
                case JSON_FIELDS:
                    DeserializeElements(parser, repository);
                    break;
                default:
                    throw new RfcSerializationException(string.Format("unknown STRUCTURE attribute \"{0}\" near position {1}", attribute, parser.Position));
            }
        }

        /// <summary>
        /// A field needs a resolvable type and both offsets, while "doc" is optional. The offsets
        /// are unboxed with (int), so a stored value of another boxed type raises
        /// InvalidCastException.
        /// </summary>
        internal override void DeserializeElement(Dictionary<String, Object> attributes, RfcRepository repository)
        {
            String name = attributes[JSON_NAME] as String;
            IRfcTypeMetadata type = DeserializeType(attributes, repository);
            if (type == null)
                throw new RfcSerializationException(string.Format("type not properly defined for field {0} of structure {1}", name, Name));
            RfcFieldMetadata field = new RfcFieldMetadata(name, type);

            if (!attributes.ContainsKey("nucOffset") || !attributes.ContainsKey("ucOffset"))
                throw new RfcSerializationException(string.Format("missing offsets for field {0} of structure {1}", name, Name));
            field.NucOffset = (int) attributes["nucOffset"];
            field.UcOffset = (int) attributes["ucOffset"];

            Object doc;
            if (attributes.TryGetValue("doc", out doc))
                field.Documentation = doc as String;
            // Goes through AddField, so deserialization must finish before the metadata is locked.
            this.AddField(field);
        }
        #endregion

        [Browsable(false)]
        internal PropertyDescriptorCollection FieldDescriptors
        {
            // Builds the descriptor collection once under the lock, with one FieldDescriptor per
            // field in field order, and returns the cached collection on every later call.
            get
            {
                if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                    RfcTrace.LockRequestEntry(MethodBase.GetCurrentMethod(), mutex);
                lock (mutex)
                {
                    if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                        RfcTrace.BeginLockingEntry(MethodBase.GetCurrentMethod(), mutex);
                    try
                    {
                        if (fieldDescriptors == null)
                        {
                            PropertyDescriptor[] pds = new PropertyDescriptor[ElementCount];
                            for (int i = 0; i < ElementCount; i++)
                            {
                                pds[i] = new FieldDescriptor(this.Elements[i]);
                            }
                            fieldDescriptors = new PropertyDescriptorCollection(pds);
                            PropertyDescriptorCollection standardProperties = TypeDescriptor.GetProperties(typeof(RfcStructureView));
                            // When the first build runs inside an ASP.NET request, the view's
                            // IsEdit property is added too. The result is cached, so later callers
                            // get that same collection whatever their context.
                            if (HttpContext.Current != null)
                            {
                                foreach (PropertyDescriptor pd in standardProperties)
                                {
                                    if (pd.Name == "IsEdit")
                                    {
                                        fieldDescriptors.Add(pd);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (RfcUtilities.IsTraceOn(RfcTracing.LOCKING))
                            RfcTrace.EndLockingEntry();
                    }
                    return fieldDescriptors;
                }
            }
        }

    }
}
