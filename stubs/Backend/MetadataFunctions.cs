// Stand-in for the ABAP backend (a host these machines lack): the functions the library calls to read
// metadata, answered from the stand-in's own repository and the request.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SAP.Middleware.Connector;

namespace Backend
{
    /// <summary>RFC_METADATA_GET; the stand-in started without it does not register this type.</summary>
    internal static class MetadataGetFunction
    {
        /// <summary>
        /// Functions in PARAMETERS (one row per parameter and exception), their structure and table
        /// types and the requested ones in DATATYPESCONT (one row per field, one row per table type,
        /// nested types included), unknown names in FUNC_ERRORS and DD_ERRORS.
        /// </summary>
        [RfcServerFunction(Name = "RFC_METADATA_GET")]
        private static void MetadataGet(RfcServerContext ctx, IRfcFunction function)
        {
            BackendStandIn standIn = BackendStandIn.Of(ctx);
            var types = new List<object>();
            foreach (IRfcStructure row in function.GetTable("FUNCTIONNAMES"))
            {
                string name = row.GetString("FUNCTIONNAME");
                RfcFunctionMetadata fmd = standIn.Function(name);
                if (fmd == null)
                {
                    Abap.Append(function.GetTable("FUNC_ERRORS"), "FUNCNAME", name, "EXCEPTION", "FU_NOT_FOUND",
                        "EXCEPTION_TEXT", "Function module " + name + " does not exist");
                    continue;
                }
                row.SetValue("BASXML_SUPPORTED", fmd.BasXmlEnabled ? "X" : "");
                Abap.AppendParameters(function.GetTable("PARAMETERS"), fmd, true, false, types);
            }
            foreach (IRfcStructure row in function.GetTable("DATATYPES"))
            {
                string name = row.GetString("TABNAME");
                object type = standIn.Type(name);
                if (type == null)
                {
                    Abap.Append(function.GetTable("DD_ERRORS"), "TABNAME", name, "EXCEPTION", "NOT_FOUND",
                        "EXCEPTION_TEXT", "Type " + name + " does not exist");
                    continue;
                }
                types.Add(type);
            }
            var described = new HashSet<string>();
            foreach (object type in types)
            {
                Describe(type, function.GetTable("DATATYPESCONT"), described);
            }
        }

        /// <summary>
        /// The rows of one type stay together: a table type is one row for its line type, a structure
        /// one row per field with offsets and lengths in both layouts. Nested types follow.
        /// </summary>
        private static void Describe(object type, IRfcTable rows, HashSet<string> described)
        {
            var table = type as RfcTableMetadata;
            if (table != null)
            {
                RfcStructureMetadata line = table.LineType;
                if (described.Add(table.Name))
                {
                    Abap.Append(rows, "TYPENAME", table.Name, "COMPTYPE", "S", "FIELDTYPE", line.Name,
                        "TABLENGTH", line.NucLength, "TABLENGTH_UC", line.UcLength, "INTTYPE", "u",
                        "INTLEN", line.NucLength, "INTLEN_UC", line.UcLength);
                    Describe(line, rows, described);
                }
                return;
            }
            var structure = (RfcStructureMetadata)type;
            if (!described.Add(structure.Name))
            {
                return;
            }
            for (int i = 0; i < structure.FieldCount; i++)
            {
                RfcFieldMetadata f = structure[i];
                Abap.Append(rows, "TYPENAME", structure.Name, "FIELDNAME", f.Name, "COMPTYPE", Abap.ComponentType(f.DataType),
                    "FIELDTYPE", Abap.NameOf(Abap.TypeOf(f)),
                    "TABLENGTH", structure.NucLength, "TABLENGTH_UC", structure.UcLength, "DESCRIPTION", f.Documentation,
                    "DECIMALS", f.Decimals, "INTTYPE", Abap.TypeLetter(f.DataType), "OFFSET", f.NucOffset, "OFFSET_UC", f.UcOffset,
                    "INTLEN", f.NucLength, "INTLEN_UC", f.UcLength);
            }
            for (int i = 0; i < structure.FieldCount; i++)
            {
                object fieldType = Abap.TypeOf(structure[i]);
                if (fieldType != null)
                {
                    Describe(fieldType, rows, described);
                }
            }
        }
    }

    /// <summary>
    /// RFC_FUNCTION_SEARCH and the older metadata path (RFC_GET_FUNCTION_INTERFACE,
    /// DDIF_FIELDINFO_GET), and SEO_GET_CLIF_REMOTE for ABAP classes.
    /// </summary>
    internal static class MetadataFunctions
    {
        /// <summary>FUNCNAME is a pattern with '*'; no match raises NO_FUNCTION_FOUND.</summary>
        [RfcServerFunction(Name = "RFC_FUNCTION_SEARCH")]
        private static void FunctionSearch(RfcServerContext ctx, IRfcFunction function)
        {
            string pattern = function.GetString("FUNCNAME");
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            IRfcTable functions = function.GetTable("FUNCTIONS");
            foreach (RfcFunctionMetadata fmd in BackendStandIn.Of(ctx).Repository.CachedFunctionMetadata)
            {
                if (Regex.IsMatch(fmd.Name, regex))
                {
                    Abap.Append(functions, "FUNCNAME", fmd.Name);
                }
            }
            if (functions.RowCount == 0)
            {
                throw new RfcAbapException("NO_FUNCTION_FOUND", "No function module matches " + pattern, "E");
            }
        }

        /// <summary>PARAMS lengths are in characters when NONE_UNICODE_LENGTH is X, else in Unicode bytes.</summary>
        [RfcServerFunction(Name = "RFC_GET_FUNCTION_INTERFACE")]
        private static void GetFunctionInterface(RfcServerContext ctx, IRfcFunction function)
        {
            string name = function.GetString("FUNCNAME");
            RfcFunctionMetadata fmd = BackendStandIn.Of(ctx).Function(name)
                ?? throw new RfcAbapException("FU_NOT_FOUND", "Function module " + name + " does not exist", "E");
            Abap.AppendParameters(function.GetTable("PARAMS"), fmd, false, function.GetChar("NONE_UNICODE_LENGTH") == 'X', null);
            function.SetValue("REMOTE_BASXML_SUPPORTED", fmd.BasXmlEnabled ? "X" : "");
        }

        /// <summary>
        /// DFIES_TAB holds the fields of a structure, or of a table type's line, with the components
        /// of nested structures after the row that opens them (long field names A-B) at absolute
        /// offsets; UCLEN 2 gives Unicode lengths and offsets. X030L_WA marks a table type (TABTYPE L,
        /// REFNAME its line type); LINES_DESCR describes the line types and the table types used by
        /// components. DDOBJTYPE tells TTYP from INTTAB, DFIES_WA holds the row of LFIELDNAME.
        /// </summary>
        [RfcServerFunction(Name = "DDIF_FIELDINFO_GET")]
        private static void FieldInfoGet(RfcServerContext ctx, IRfcFunction function)
        {
            string name = function.GetString("TABNAME");
            object type = BackendStandIn.Of(ctx).Type(name)
                ?? throw new RfcAbapException("NOT_FOUND", "Type " + name + " does not exist", "E");
            var table = type as RfcTableMetadata;
            RfcStructureMetadata structure = table != null ? table.LineType : (RfcStructureMetadata)type;
            bool unicode = function.GetByte("UCLEN") == 2;
            IRfcTable fields = function.GetTable("DFIES_TAB");
            IRfcTable lines = function.GetTable("LINES_DESCR");

            function.SetValue("DDOBJTYPE", table != null ? "TTYP" : "INTTAB");
            IRfcStructure header = function.GetStructure("X030L_WA");
            header.SetValue("TABNAME", name);
            header.SetValue("TABTYPE", table != null ? "L" : "J");
            header.SetValue("REFNAME", table != null ? structure.Name : "");
            Fields(structure, "", 0, unicode, fields, lines);
            if (table != null)
            {
                LineType(structure, unicode, lines);
            }

            string fieldName = function.GetString("LFIELDNAME");
            if (fieldName.Length > 0)
            {
                function.SetValue("DFIES_WA", fields.FirstOrDefault(f => f.GetString("LFIELDNAME") == fieldName)
                    ?? throw new RfcAbapException("NOT_FOUND", "Field " + name + "-" + fieldName + " does not exist", "E"));
            }
        }

        private static void Fields(RfcStructureMetadata structure, string prefix, int offset, bool unicode, IRfcTable rows, IRfcTable lines)
        {
            for (int i = 0; i < structure.FieldCount; i++)
            {
                RfcFieldMetadata f = structure[i];
                int fieldOffset = offset + (unicode ? f.UcOffset : f.NucOffset);
                object type = Abap.TypeOf(f);
                Abap.Append(rows, "TABNAME", structure.Name, "FIELDNAME", f.Name, "POSITION", i + 1, "OFFSET", fieldOffset,
                    "ROLLNAME", Abap.NameOf(type), "INTLEN", unicode ? f.UcLength : f.NucLength,
                    "DECIMALS", f.Decimals, "INTTYPE", Abap.TypeLetter(f.DataType),
                    "FIELDTEXT", f.Documentation, "COMPTYPE", Abap.ComponentType(f.DataType), "LFIELDNAME", prefix + f.Name);
                if (type is RfcStructureMetadata)
                {
                    Fields((RfcStructureMetadata)type, prefix + f.Name + "-", fieldOffset, unicode, rows, lines);
                }
                else if (type is RfcTableMetadata)
                {
                    TableType((RfcTableMetadata)type, unicode, lines);
                }
            }
        }

        /// <summary>A TTYP entry whose single field row names the line type, followed by the line type's entry.</summary>
        private static void TableType(RfcTableMetadata table, bool unicode, IRfcTable lines)
        {
            if (lines.Any(l => l.GetString("TYPENAME") == table.Name))
            {
                return;
            }
            RfcStructureMetadata line = table.LineType;
            Abap.Append(lines, "TYPENAME", table.Name, "TYPEKIND", "TTYP");
            Abap.Append(lines.GetTable("FIELDS"), "TABNAME", table.Name, "POSITION", 1, "ROLLNAME", line.Name,
                "INTLEN", unicode ? line.UcLength : line.NucLength, "INTTYPE", "u", "COMPTYPE", "S");
            LineType(line, unicode, lines);
        }

        private static void LineType(RfcStructureMetadata structure, bool unicode, IRfcTable lines)
        {
            if (lines.Any(l => l.GetString("TYPENAME") == structure.Name))
            {
                return;
            }
            Abap.Append(lines, "TYPENAME", structure.Name, "TYPEKIND", "STRU");
            Fields(structure, "", 0, unicode, lines.GetTable("FIELDS"), lines);
        }

        /// <summary>
        /// Parents, interfaces and public attributes (visibility 2); the inherited ones only with
        /// INCLUDE_INHERITED_ELEMENTS X. An unknown class raises CLASS_NOT_FOUND.
        /// </summary>
        [RfcServerFunction(Name = "SEO_GET_CLIF_REMOTE")]
        private static void GetClass(RfcServerContext ctx, IRfcFunction function)
        {
            string name = function.GetString("CLASS_KEY");
            RfcAbapObjectMetadata cls = BackendStandIn.Of(ctx).Class(name)
                ?? throw new RfcAbapException("CLASS_NOT_FOUND", "Class " + name + " does not exist", "E");
            bool inherited = function.GetChar("INCLUDE_INHERITED_ELEMENTS") == 'X';
            for (int i = 0; i < cls.ParentClassCount; i++)
            {
                Abap.Append(function.GetTable("PARENT_CLASSES"), "CLSNAME", cls.GetParentClass(i));
            }
            for (int i = 0; i < cls.ImplementedInterfaceCount; i++)
            {
                Abap.Append(function.GetTable("IMPLEMENTED_INTERFACES"), "CLSNAME", cls.GetImplementedInterface(i));
            }
            for (int i = 0; i < cls.AttributeCount; i++)
            {
                RfcAttributeMetadata a = cls[i];
                if (inherited || a.DeclaringClass == cls.Name)
                {
                    Abap.Append(function.GetTable("ATTRIBUTES"), "CLIF_NAME", a.DeclaringClass, "ATTRIBUTE_NAME", a.Name,
                        "VISIBILITY", "2", "ATTRIBUTE_KIND", ((int)a.AttributeKind).ToString(), "READ_ONLY", a.ReadOnly ? "X" : "",
                        "DATA_TYPE", Abap.TypeLetter(a.DataType), "TYPE_NAME", Abap.NameOf(Abap.TypeOf(a)), "LENGTH", a.NucLength,
                        "DECIMALS", a.Decimals, "DEFAULT_VALUE", a.DefaultValue, "DESCRIPTION", a.Documentation);
                }
            }
        }
    }

    /// <summary>How the backend writes types and parameters into metadata tables.</summary>
    internal static class Abap
    {
        /// <summary>ABAP type letters in the order of RfcDataType, up to CLASS.</summary>
        private const string TypeLetters = "CNXPDTFgybsI8aepnwd7xticuh*";

        internal static string TypeLetter(RfcDataType type)
        {
            return type <= RfcDataType.CLASS ? TypeLetters[(int)type].ToString() : "";
        }

        internal static string ComponentType(RfcDataType type)
        {
            return type == RfcDataType.STRUCTURE ? "S" : type == RfcDataType.TABLE ? "L" : "E";
        }

        /// <summary>The structure, table type or class of an element, or null for a scalar.</summary>
        internal static object TypeOf(RfcElementMetadata element)
        {
            switch (element.DataType)
            {
                case RfcDataType.STRUCTURE: return element.ValueMetadataAsStructureMetadata;
                case RfcDataType.TABLE: return element.ValueMetadataAsTableMetadata;
                case RfcDataType.CLASS: return element.ValueMetadataAsAbapObjectMetadata;
                default: return null;
            }
        }

        internal static string NameOf(object type)
        {
            return (type as RfcStructureMetadata)?.Name ?? (type as RfcTableMetadata)?.Name ?? (type as RfcAbapObjectMetadata)?.Name ?? "";
        }

        /// <summary>Appends a row and sets the given fields, pairs of name and value.</summary>
        internal static void Append(IRfcTable table, params object[] fields)
        {
            table.Append();
            for (int i = 0; i < fields.Length; i += 2)
            {
                table.SetValue((string)fields[i], fields[i + 1] ?? "");
            }
        }

        /// <summary>
        /// One row per parameter and per exception (class X), as RFC_METADATA_GET (with FUNCNAME) and
        /// RFC_GET_FUNCTION_INTERFACE list them. A TABLES parameter is typed by its line structure.
        /// The types used are added to <paramref name="types"/>.
        /// </summary>
        internal static void AppendParameters(IRfcTable rows, RfcFunctionMetadata fmd, bool withFunctionName, bool nucLengths, List<object> types)
        {
            for (int i = 0; i < fmd.ParameterCount; i++)
            {
                RfcParameterMetadata p = fmd[i];
                object type = TypeOf(p);
                if (p.Direction == RfcDirection.TABLES)
                {
                    type = ((RfcTableMetadata)type).LineType;
                }
                if (type != null)
                {
                    types?.Add(type);
                }
                Append(rows, "PARAMCLASS", DirectionLetter(p.Direction), "PARAMETER", p.Name, "TABNAME", NameOf(type),
                    "EXID", TypeLetter(p.DataType), "POSITION", i + 1, "INTLENGTH", nucLengths ? p.NucLength : p.UcLength,
                    "DECIMALS", p.Decimals, "DEFAULT", p.DefaultValue, "PARAMTEXT", p.Documentation, "OPTIONAL", p.Optional ? "X" : "");
                if (withFunctionName)
                {
                    rows.SetValue("FUNCNAME", fmd.Name);
                }
            }
            for (int i = 0; i < fmd.ExceptionCount; i++)
            {
                RfcAbapExceptionMetadata e = fmd.GetAbapException(i);
                Append(rows, "PARAMCLASS", "X", "PARAMETER", e.Key, "PARAMTEXT", e.Documentation);
                if (withFunctionName)
                {
                    rows.SetValue("FUNCNAME", fmd.Name);
                }
            }
        }

        private static string DirectionLetter(RfcDirection direction)
        {
            switch (direction)
            {
                case RfcDirection.IMPORT: return "I";
                case RfcDirection.EXPORT: return "E";
                case RfcDirection.CHANGING: return "C";
                default: return "T";
            }
        }
    }
}
