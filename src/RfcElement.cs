using System;

namespace SAP.Middleware.Connector
{
	/// <summary>
	/// Represents the generic run-time instance of an RFC parameter
	/// contained in the <see cref="RfcDataContainer"/>.
	/// </summary>
	/// <remarks>
	/// This class implements the <see cref="IRfcElement"/> interface.
	/// </remarks>
	internal abstract class RfcElement<T> : IRfcElement where T : RfcElementMetadata
	{
		/// <summary>
		/// Repository metadata for this data element.
		/// </summary>
		protected T metadata;

		/// <summary>
		/// The container that holds the value. Every getter and setter forwards to it by
		/// ownerIndex, so an element without an owner cannot be read or written.
		/// </summary>
		private RfcDataContainer<T> owner;

		private int ownerIndex;

		/// <summary>
		/// Constructor of <see cref="RfcElement{T}"/> accessible only from the same assembly.
		/// </summary>
		/// <param name="metadata">Element metadata</param>
		/// <param name="owner">Container which owns this element</param>
		internal RfcElement(T metadata, RfcDataContainer<T> owner)
		{
			this.metadata = metadata;
			this.owner = owner;
			// The index is resolved once by name. It stays valid only while the container's
			// metadata is unchanged, and setting Owner resolves it again.
			this.ownerIndex = owner.GetMetadata().NameToIndex(metadata.Name);
		}

		/// <summary>
		/// Constructor of <see cref="RfcElement{T}"/> accessible only from descending types.
		/// This constructor DOES NOT initialize the owner. Owner instance and owner index will
		/// be null and -1 respectively. The owner special property is used to initialize these
		/// two values.
		/// </summary>
		/// <param name="element">Generic <see cref="RfcElement{T}"/> instance</param>
		protected RfcElement(RfcElement<T> element)
		{
			// The copy shares the same metadata instance. It stays detached until the Owner
			// property is set, and value calls made before that throw on the null owner.
			this.metadata = element.metadata;
			this.owner = null;
			this.ownerIndex = -1;
		}

		/// <summary>
		/// Repository metadata for this data element. Type <see cref="T"/>
		/// cannot be represented in API documentation since it depends on
		/// the descending type.
		/// </summary>
		public T Metadata
		{
			get
			{
				return metadata;
			}
		}

		internal RfcDataContainer<T> Owner
		{
			get
			{
				return owner;
			}

			// Reassigning the owner recomputes the index against the new container's metadata. If
			// the name is missing there, whatever NameToIndex returns for a miss becomes the
			// index.
			set
			{
				if (null == value)
					throw new RfcInvalidParameterException(GetType().ToString() + " must have an owner (owner cannot be set to null)");
				else
				{
					owner = value;
					ownerIndex = owner.GetMetadata().NameToIndex(metadata.Name);
				}
			}
		}

		internal int OwnerIndex
		{
			get
			{
				return ownerIndex;
			}
		}

		/// <summary>
		/// Returns a deep copy of the element and its children if any.
		/// </summary>
		/// <returns>Deep copy of element</returns>
		/// <remarks>
		/// The cloned element must be added to a container before it can be used.
		/// </remarks>
		public virtual IRfcElement Clone()
		{
			throw new RfcInvalidStateException("Clone() not implemented by " + GetType().ToString());
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is an RFC_STRUCTURE.
		/// </summary>
		/// <param name="value">RFC_STRUCTURE</param>
		public void SetValue(IRfcStructure value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is an RFC_TABLE.
		/// </summary>
		/// <param name="value">RFC_TABLE</param>
		public void SetValue(IRfcTable value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is an ABAP class.
		/// </summary>
		/// <param name="value">ABAP class</param>
		public void SetValue(IRfcAbapObject value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Byte.
		/// </summary>
		/// <param name="value">Byte</param>
		public void SetValue(byte value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a byte[].
		/// </summary>
		/// <param name="value">byte[]</param>
		public void SetValue(byte[] value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a byte[] possibly
		/// starting at a location with some offset and with a specific length.
		/// </summary>
		/// <param name="value">byte[]</param>
		/// <param name="offset">Target value byte offset</param>
		/// <param name="len">Number of bytes</param>
		public void SetValue(byte[] value, int offset, int len)
		{
			owner.SetValue(ownerIndex, value, offset, len);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Character.
		/// </summary>
		/// <param name="value">Character</param>
		public void SetValue(char value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a char[].
		/// </summary>
		/// <param name="value">char[]</param>
		public void SetValue(char[] value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Short.
		/// </summary>
		/// <param name="value">Short</param>
		public void SetValue(short value)
		{
			owner.SetValue(ownerIndex, value);
		}

		///  <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is an Integer.
		/// </summary>
		/// <param name="value">Integer</param>
		public void SetValue(int value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Long.
		/// </summary>
		/// <param name="value">Long</param>
		public void SetValue(long value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Float.
		/// </summary>
		/// <param name="value">Float</param>
		public void SetValue(float value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Double.
		/// </summary>
		/// <param name="value">Double</param>
		public void SetValue(double value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a Decimal.
		/// </summary>
		/// <param name="value">Decimal</param>
		public void SetValue(decimal value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is a String.
		/// </summary>
		/// <param name="value">String</param>
		public void SetValue(string value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Sets the value of an <see cref="RfcElement"/> where the element is the given object.
		/// Supports primitive types (<see cref="Int16"/>, <see cref="Int32"/>, etc), ABAP objects
		/// (<see cref="IRfcAbapObject"/>), structures (<see cref="IRfcStructure"/>) and tables
		/// (<see cref="IRfcTable"/>).
		/// </summary>
		/// <param name="value">Value</param>
		public void SetValue(Object value)
		{
			owner.SetValue(ownerIndex, value);
		}

		/// <summary>
		/// Returns a reference to the RFC_STRUCTURE contained by an <see cref="RfcElement"/>.
		/// If the structure does not exist, then one is instantiated and returned.
		/// </summary>
		/// <returns>RFC_STRUCTURE</returns>
		public IRfcStructure GetStructure()
		{
			return GetStructure(true);
		}

		/// <summary>
		/// Returns a reference to the RFC_STRUCTURE contained by an <see cref="RfcElement"/>.
		/// If the value from the repository is NULL and the create parameter is set to TRUE, then
		/// a new structure is instantiated and returned. If this argument is set to FALSE and the
		/// structure has not been instantiated; then, null is returned.
		/// </summary>
		/// <param name="create">TRUE if a new object should be created; otherwise, FALSE</param>
		/// <returns>RFC_STRUCTURE or NULL</returns>
		public IRfcStructure GetStructure(bool create)
		{
			return owner.GetStructure(ownerIndex, create);
		}

		/// <summary>
		/// Returns a reference to the RFC_TABLE contained by an <see cref="RfcElement"/>.
		/// If the table does not exist, then one is instantiated and returned.
		/// </summary>
		/// <returns>RFC_TABLE</returns>
		public IRfcTable GetTable()
		{
			return GetTable(true);
		}

		/// <summary>
		/// Returns a reference to the RFC_TABLE contained by an <see cref="RfcElement"/>.
		/// If the value from the repository is NULL and the create parameter is set to TRUE, then
		/// a new table is instantiated and returned. If this argument is set to FALSE and the
		/// table has not been instantiated; then, null is returned.
		/// </summary>
		/// <param name="create">TRUE if a new object should be created; otherwise, FALSE</param>
		/// <returns>RFC_TABLE or NULL</returns>
		public IRfcTable GetTable(bool create)
		{
			return owner.GetTable(ownerIndex, create);
		}

		/// <summary>
		/// Returns a reference to the ABAP object contained by an <see cref="RfcElement"/>. 
		/// If the ABAP object has not been instantiated, null is returned.
		/// </summary>
		/// <returns>ABAP object or NULL</returns>
		public IRfcAbapObject GetAbapObject()
		{
			// Unlike GetStructure and GetTable, the parameterless form does not create a missing
			// object and can return null.
			return GetAbapObject(false);
		}

		/// <summary>
		/// Returns a reference to the ABAP object contained by an <see cref="RfcElement"/>.
		/// If the ABAP object has not been instantiated and the create parameter is set to TRUE;
		/// then, a new instance is instantiated. If the ABAP object has not been instantiated
		/// and the create parameter is set to FALSE; then, null is returned.
		/// </summary>
		/// <param name="create">TRUE if a new object should be created; otherwise, FALSE</param>
		/// <returns>ABAP object or NULL</returns>
		public IRfcAbapObject GetAbapObject(bool create)
		{
			return owner.GetAbapObject(ownerIndex, create);
		}

		/// <summary>
		/// Returns the Byte representation of a value contained by an <see cref="RfcElement"/>.
		/// </summary>
		/// <returns>Value as a byte</returns>
		/// <exception cref="RfcConversionException"/>
		public byte GetByte()
		{
			return owner.GetByte(ownerIndex);
		}

		/// <summary>
		/// Returns a reference to the byte array representation of a value contained by an <see cref="RfcElement"/>.
		/// </summary>
		/// <returns>Value as a byte array</returns>
		/// <exception cref="RfcConversionException"/>
		public byte[] GetByteArray()
		{
			return owner.GetByteArray(ownerIndex);
		}

		/// <summary>
		/// Returns the byte array representation of a value contained by an <see cref="RfcElement"/>
		/// by copying the value to the provided target byte array.
		/// </summary>
		/// <param name="target">Target byte array</param>
		/// <param name="offset">Target value byte offset</param>
		/// <exception cref="RfcConversionException"/>
		public void GetByteArray(byte[] target, int offset)
		{
			owner.GetByteArray(ownerIndex, target, offset);
		}

		/// <summary>
		/// Returns a reference to the byte array representation of a value contained by an <see cref="RfcElement"/>.
		/// </summary>
		/// <returns>byte[] reference</returns>
		/// <exception cref="RfcConversionException"/>
		/// <remarks>The returned value is a reference to the underlying byte[] type contained in the element.
		/// It is exposed through this method for performance only and should NEVER be explicitly set by your
		/// program. You must always go through the SetValue(...) methods.</remarks>
		public byte[] GetByteArrayReference()
		{
			return owner.GetByteArrayReference(ownerIndex);
		}

		/// <summary>
		/// Returns the Character representation of the value.
		/// </summary>
		/// <returns>Character</returns>
		/// <exception cref="RfcConversionException"/>
		public char GetChar()
		{
			return owner.GetChar(ownerIndex);
		}

		/// <summary>
		/// Returns the char array representation of a value contained by an <see cref="RfcElement"/>.
		/// </summary>
		/// <returns>Value as a char array</returns>
		/// <exception cref="RfcConversionException"/>
		public char[] GetCharArray()
		{
			return owner.GetCharArray(ownerIndex);
		}

		/// <summary>
		/// Returns the Short representation of the value.
		/// </summary>
		/// <returns>Short</returns>
		/// <exception cref="RfcConversionException"/>
		public short GetShort()
		{
			return owner.GetShort(ownerIndex);
		}

		/// <summary>
		/// Returns the Integer representation of the value.
		/// </summary>
		/// <returns>Integer</returns>
		/// <exception cref="RfcConversionException"/>
		public int GetInt()
		{
			return owner.GetInt(ownerIndex);
		}

		/// <summary>
		/// Returns the Long representation of the value.
		/// </summary>
		/// <returns>Long</returns>
		/// <exception cref="RfcConversionException"/>
		public long GetLong()
		{
			return owner.GetLong(ownerIndex);
		}

		/// <summary>
		/// Returns the Float representation of the value.
		/// </summary>
		/// <returns>Float</returns>
		/// <exception cref="RfcConversionException"/>
		public float GetFloat()
		{
			return owner.GetFloat(ownerIndex);
		}

		/// <summary>
		/// Returns the Double representation of the value.
		/// </summary>
		/// <returns>Double</returns>
		/// <exception cref="RfcConversionException"/>
		public double GetDouble()
		{
			return owner.GetDouble(ownerIndex);
		}

		/// <summary>
		/// Returns the Decimal representation of the value.
		/// </summary>
		/// <returns>Decimal</returns>
		/// <exception cref="RfcConversionException"/>
		public decimal GetDecimal()
		{
			return owner.GetDecimal(ownerIndex);
		}

		/// <summary>
		/// Returns the String representation of the value. This is the native string
		/// representation of the element. Therefore, this method should be used in
		/// place of the ToString() method.
		/// </summary>
		/// <returns>String</returns>
		/// <exception cref="RfcConversionException"/>
		public String GetString()
		{
			return owner.GetString(ownerIndex);
		}

		/// <summary>
		/// Returns the Object representation of the value. This method accepts
		/// the overhead of casting the value objects to their appropriate type.
		/// Users should call the <see cref="GetType()"/> method to determine the
		/// appropriate type or they can call the appropriate Get method which
		/// does not require casting.
		/// </summary>
		/// <returns>Object</returns>
		/// <exception cref="RfcException"/>
		public Object GetObject()
		{
			return owner.GetObject(ownerIndex);
		}

		/// <summary>
		/// Returns the Object representation of the value.
		/// Object could be one of the following: Object, Byte, Byte[], Char,
		/// char[], Short, Int, Long, Float, Double, Decimal, String,
		/// IRfcStructure, IRfcTable, IRfcAbapObject
		/// </summary>
		/// <returns>Object</returns>
		public Object GetValue()
		{
			return owner.GetValue(ownerIndex);
		}

		/// <summary>
		/// Internal helper method used to obtain the value of the element, creating
		/// structure, table or ABAP object values if requested.
		/// </summary>
		/// <param name="create">TRUE if a new object should be created; otherwise, FALSE</param>
		/// <returns></returns>
		protected Object GetValue(bool create)
		{
			// Composite types may be created on demand; every other type is read through its
			// string form, so callers get a string, never a typed primitive.
			switch (metadata.DataType)
			{
				case RfcDataType.STRUCTURE:
					return owner.GetStructure(ownerIndex, create);

				case RfcDataType.TABLE:
					return owner.GetTable(ownerIndex, create);

				case RfcDataType.CLASS:
					return owner.GetAbapObject(ownerIndex, create);

				default:
					return owner.GetString(ownerIndex);
			}
		}

		/// <summary>
		/// Returns a String representation of the value contained by the element.
		/// It is necessary to override the default Object.ToString() method because
		/// it is extensively used by this method to format error messages related to
		/// elements.
		/// </summary>
		/// <returns>String</returns>
		protected String ValueToString()
		{
			// Creates empty structures, tables or ABAP objects if they are absent, so formatting a
			// message can change the container. A null ABAP object reference would make the
			// ToString call below throw.
			Object value = GetValue(true);

			// Structures and tables keep their full text; scalar values are shortened to 30
			// characters so error messages stay short.
			if (value is IRfcStructure || value is IRfcTable)
				return value.ToString();
			else
				return RfcUtilities.CurtailedString(value.ToString(), 30);
		}
	}
}
