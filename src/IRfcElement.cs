/*
 * Declares a single value holder with the same typed setters and getters as IRfcDataContainer, but
 * without an index or name, so one element can be read or written on its own. Attributes, fields
 * and parameters each extend it with their own metadata kind. Parameters also carry an active flag
 * and a default value.
 */
namespace SAP.Middleware.Connector
{
	public interface IRfcElement
	{
		/// <summary>
		/// Clone is typed as IRfcElement, so a caller that needs the specific subtype must cast the
		/// result.
		/// </summary>
		IRfcElement Clone();

		void SetValue(IRfcStructure value);
		void SetValue(IRfcTable value);
		void SetValue(IRfcAbapObject value);
		void SetValue(byte value);
		void SetValue(byte[] value);
		void SetValue(byte[] value, int offset, int len);
		void SetValue(char value);
		void SetValue(char[] value);
		void SetValue(short value);
		void SetValue(int value);
		void SetValue(long value);
		void SetValue(float value);
		void SetValue(double value);
		void SetValue(decimal value);
		void SetValue(string value);
		void SetValue(object value);

		IRfcStructure GetStructure();
		IRfcStructure GetStructure(bool create);
		IRfcTable GetTable();
		IRfcTable GetTable(bool create);
		IRfcAbapObject GetAbapObject();
		IRfcAbapObject GetAbapObject(bool create);
		byte GetByte();
		byte[] GetByteArray();
		void GetByteArray(byte[] target, int offset);
		char GetChar();
		char[] GetCharArray();
		short GetShort();
		int GetInt();
		long GetLong();
		float GetFloat();
		double GetDouble();
		decimal GetDecimal();
		string GetString();
		object GetObject();
		object GetValue();
	}

	public interface IRfcAttribute : IRfcElement
	{
		RfcAttributeMetadata Metadata { get; }
	}

	public interface IRfcField : IRfcElement
	{
		RfcFieldMetadata Metadata { get; }
	}

	public interface IRfcParameter : IRfcElement
	{
		RfcParameterMetadata Metadata { get; }

		bool Active { get; set; }

		string DefaultValue { get; }
	}
}
