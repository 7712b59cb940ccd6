/*
 * Declares internal contracts for type descriptions and for objects that can trace or serialize
 * themselves as text. A type description reports its name, data type, decimals, and non-Unicode
 * and Unicode lengths and alignments, and can create a matching container.
 */
using System.IO;

namespace SAP.Middleware.Connector
{
	internal interface IRfcType
	{
		void WriteTrace(StreamWriter writer, string prefix);
	}

	internal interface IRfcTypeMetadata
	{
		string DdicName { get; }

		RfcDataType DataType { get; }

		int NucLength { get; }

		int UcLength { get; }

		int Decimals { get; }

		int NucAlignment { get; }

		int UcAlignment { get; }

		IRfcType CreateContainer();

		string GetDescription();
	}

	internal interface ISerializable
	{
		void Serialize(TextWriter writer);
	}
}
