/*
 * Defines the common access contract for a container of named, positioned elements. Each element
 * can be reached by index or by name and described by its metadata. It can be written through
 * overloads for each scalar, array and nested container type, and read back in a chosen
 * representation. ContainerType tells a caller which more specific interface to cast to, as
 * RfcXrfcWriter does before treating a container as IRfcTable or IRfcStructure.
 */
using System.Collections;

namespace SAP.Middleware.Connector
{
	public interface IRfcDataContainer : ICollection, IEnumerable
	{
		IRfcDataContainer Clone();

		/// <summary>
		/// RfcXrfcWriter.Encode casts a TABLE container to IRfcTable and any other value to
		/// IRfcStructure.
		/// </summary>
		RfcContainerType ContainerType { get; }

		int ElementCount { get; }

		RfcElementMetadata GetElementMetadata(int index);
		RfcElementMetadata GetElementMetadata(string name);

		void SetValue(int index, IRfcStructure value);
		void SetValue(int index, IRfcTable value);
		void SetValue(int index, IRfcAbapObject value);
		void SetValue(int index, byte value);
		void SetValue(int index, byte[] value);
		void SetValue(int index, byte[] value, int offset, int len);
		void SetValue(int index, char value);
		void SetValue(int index, char[] value);
		void SetValue(int index, short value);
		void SetValue(int index, int value);
		void SetValue(int index, long value);
		void SetValue(int index, float value);
		void SetValue(int index, double value);
		void SetValue(int index, decimal value);
		void SetValue(int index, string value);
		void SetValue(int index, object value);

		IRfcStructure GetStructure(int index);
		/// <summary>
		/// These overloads take a create flag alongside the plain ones. RfcXrfcWriter passes false
		/// on the concrete container type and falls back to the plain overload when that cast
		/// throws.
		/// </summary>
		IRfcStructure GetStructure(int index, bool create);
		IRfcTable GetTable(int index);
		IRfcTable GetTable(int index, bool create);
		IRfcAbapObject GetAbapObject(int index);
		IRfcAbapObject GetAbapObject(int index, bool create);
		byte GetByte(int index);
		byte[] GetByteArray(int index);
		/// <summary>
		/// This overload returns void and fills a caller-supplied array starting at offset, instead
		/// of returning a new array.
		/// </summary>
		void GetByteArray(int index, byte[] target, int offset);
		char GetChar(int index);
		char[] GetCharArray(int index);
		short GetShort(int index);
		int GetInt(int index);
		long GetLong(int index);
		float GetFloat(int index);
		double GetDouble(int index);
		decimal GetDecimal(int index);
		string GetString(int index);
		/// <summary>
		/// GetObject and GetValue both return object. The writer reads BYTE and XSTRING fields
		/// through GetObject and casts the result to a byte array, which may be null.
		/// </summary>
		object GetObject(int index);
		object GetValue(int index);

		/// <summary>
		/// The name-based members below mirror the index-based ones above, one for one.
		/// </summary>
		void SetValue(string name, IRfcStructure value);
		void SetValue(string name, IRfcTable value);
		void SetValue(string name, IRfcAbapObject value);
		void SetValue(string name, byte value);
		void SetValue(string name, byte[] value);
		void SetValue(string name, byte[] value, int offset, int len);
		void SetValue(string name, char value);
		void SetValue(string name, char[] value);
		void SetValue(string name, short value);
		void SetValue(string name, int value);
		void SetValue(string name, long value);
		void SetValue(string name, float value);
		void SetValue(string name, double value);
		void SetValue(string name, decimal value);
		void SetValue(string name, string value);
		void SetValue(string name, object value);

		IRfcStructure GetStructure(string name);
		IRfcStructure GetStructure(string name, bool create);
		IRfcTable GetTable(string name);
		IRfcTable GetTable(string name, bool create);
		IRfcAbapObject GetAbapObject(string name);
		IRfcAbapObject GetAbapObject(string name, bool create);
		byte GetByte(string name);
		byte[] GetByteArray(string name);
		void GetByteArray(string name, byte[] target, int offset);
		char GetChar(string name);
		char[] GetCharArray(string name);
		short GetShort(string name);
		int GetInt(string name);
		long GetLong(string name);
		float GetFloat(string name);
		double GetDouble(string name);
		decimal GetDecimal(string name);
		string GetString(string name);
		object GetObject(string name);
		object GetValue(string name);
	}
}
