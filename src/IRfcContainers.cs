/*
 * Declares typed views over four kinds of data container: ABAP objects indexed by attribute,
 * functions indexed by parameter, structures indexed by field, and tables whose elements are
 * structure rows. Each one extends IRfcDataContainer, so the generic index- and name-based getters
 * and setters apply to all of them. Each adds its own metadata property and indexers that return
 * its element type.
 */
using System.Collections;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
	public interface IRfcAbapObject : IRfcDataContainer, ICollection, IEnumerable, IEnumerable<IRfcAttribute>
	{
		RfcAbapObjectMetadata Metadata { get; }

		IRfcAttribute this[int index] { get; }

		IRfcAttribute this[string name] { get; }
	}

	public interface IRfcFunction : IRfcDataContainer, ICollection, IEnumerable, IEnumerable<IRfcParameter>
	{
		RfcFunctionMetadata Metadata { get; }

		RfcAbapClassException.Mode AbapClassExceptionMode { get; set; }

		IRfcParameter this[int index] { get; }

		IRfcParameter this[string name] { get; }

		bool IsParameterActive(int index);
		bool IsParameterActive(string name);
		void SetParameterActive(int index, bool active);
		void SetParameterActive(string name, bool active);
		void Invoke(RfcDestination destination);
	}

	public interface IRfcStructure : IRfcDataContainer, ICollection, IEnumerable, IEnumerable<IRfcField>
	{
		RfcStructureMetadata Metadata { get; }

		IRfcField this[int index] { get; }

		IRfcField this[string name] { get; }

		void MoveCorrespondingTo(IRfcStructure target);
		bool IsStringifiable();
		string Stringify();
		void Destringify(string structureAsString);
	}

	public interface IRfcTable : IRfcDataContainer, ICollection, IEnumerable, IEnumerable<IRfcStructure>
	{
		RfcTableMetadata Metadata { get; }

		int RowCount { get; }

		int Capacity { get; }

		/// <summary>
		/// CurrentIndex and CurrentRow form a cursor over the rows. RfcXrfcWriter.Encode sets
		/// CurrentIndex to each row number and then reads CurrentRow.
		/// </summary>
		int CurrentIndex { get; set; }

		IRfcStructure CurrentRow { get; set; }

		IRfcStructure this[int lineIndex] { get; set; }

		void Append(IRfcStructure row);
		void Append(IRfcTable table);
		void Insert(IRfcStructure row);
		void Insert(IRfcStructure row, int index);
		void Append(int count);
		void Insert(int count);
		void Insert(int count, int index);
		void Append();
		void Insert();
		void Clear();
		void Delete();
		void Delete(int index);
	}
}
