using System;

namespace SAP.Middleware.Connector
{
	/// <summary>
	/// Parameter type inside an interface. Influence which representation of '<see cref="IRfcParameter"/>' is returned.
	/// </summary>
	public enum RfcDirection
	{
		/// <summary>
		/// Import parameter of an RFC function. Represented by '<see cref="IRfcParameter"/>'.
		/// </summary>
		IMPORT = 1,	

		/// <summary>
		/// Export parameter of an RFC function. Represented by '<see cref="IRfcParameter"/>'.
		/// </summary>
		EXPORT = 2,	

		/// <summary>
		/// Changing parameter of an RFC function. Represented by '<see cref="IRfcParameter"/>'.
		/// </summary>
		CHANGING = 3,	

		/// <summary>
		/// Table parameter of an RFC function. Represented by '<see cref="IRfcTable"/>'.
		/// </summary>
		TABLES = 7			
	}

	/// <summary>
	/// Context information of an RFC server call.
	/// </summary>
	public interface RfcServerContextInfo
	{
		string FunctionName
		{
			get;
		}

		RfcSystemAttributes SystemAttributes
		{
			get;
		}

		RfcRepository Repository
		{
			get;
		}

		string SessionID
		{
			get;
		}
		
		RfcTID TransactionID
		{
			get;
		}

		RfcUnitID UnitID
		{
			get;
		}

		RfcUnitAttributes UnitAttributes
		{
			get;
		}

		string[] QueueNames
		{
			get;
		}

		bool Stateful
		{
			get;
		}

		bool InTransaction
		{
			get;
		}

		RfcServer Server
		{
			get;
		}
	}

	/// <summary>
	/// Triggers when there is an RFC server error for asynchronous processing. <see cref="RfcServer.ErrorEventData"/>
	/// </summary>
	public delegate void RfcServerErrorEventHandler(object server, RfcServerErrorEventArgs errorEventData);

	/// <summary>
	/// Delegate that defines an interface and body of the RFC server function.
	/// </summary>
	public delegate void RfcServerFunction(RfcServerContext ctx, IRfcFunction function);

	/// <summary>
	/// RFC server state.
	/// </summary>
	public enum RfcServerState
	{
		/// <summary>
		/// Numbered from 0 in a fixed order; code that stores or compares these as integers depends
		/// on the numbers staying as they are.
		/// </summary>
		Starting = 0,
		Initial = Starting,
		Running = 1,
		Broken = 2,
		/// <summary>
		/// HA_Broken is a state separate from Broken, so checks for a broken server may need to
		/// test both.
		/// </summary>
		HA_Broken = 3,
		Stopping = 4,
		Stopped = 5,
		Invalid = 6,
	}

	/// <summary>
	/// Triggers when an RFC server changes its state. See '<see cref="RfcServer.StateChangedEventData"/>'.
	/// </summary>
	public delegate void RfcServerStateChangedEventHandler(object server, RfcServerStateChangedEventArgs stateEventData);

	/// <summary>
	/// RFC table nesting type
	/// </summary>
	internal enum RfcStructureNestingType
	{
		/// <summary>
		/// UNDEFINED is -1 so it stays apart from the numbered nesting types, which start at 0.
		/// </summary>
		UNDEFINED = -1,
		TYPE0 = 0,
		TYPE1 = 1,
		TYPE2 = 2,
		FLAT = TYPE0,
		NESTED = TYPE1,
		ANONYMOUS = TYPE2,
	}

	/// <summary>
	/// Delegate used to filter rows while using '<see cref="IRfcTable.SetRowFilter"/>'.
	/// </summary>
	public delegate bool RfcTableFilterHandler(string filter, IRfcStructure row);

	/// <summary>
	/// State of a transaction ID key.
	/// </summary>
	public enum RfcUnitState
	{
		/// <summary>
		/// Each value equals the numeric code of the constant named beside it, so a state can be
		/// cast directly to and from that code; renumbering breaks the match.
		/// </summary>
		NOT_FOUND = 22206,   // RFC_UNIT_NOT_FOUND
		IN_PROCESS = 22201,  // RFC_UNIT_IN_PROCESS
		COMMITTED = 22202,   // RFC_UNIT_COMMITTED
		CONFIRMED = 22203,   // RFC_UNIT_CONFIRMED
		ROLLED_BACK = 22204, // RFC_UNIT_ROLLED_BACK
	}

	/// <summary>
	/// Type of the unit.
	/// </summary>
	public enum RfcUnitType
	{
		/// <summary>
		/// These values are not small ordinals but the codes of the constants named beside them;
		/// keep them unchanged so casts between the two stay exact.
		/// </summary>
		TRANSACTIONAL = 1409196105, // RFC_UNIT_TRANSACTIONAL
		QUEUED = 1409196103, // RFC_UNIT_QUEUED
	}

	/// <summary>
	/// SYSFLOAT - floating-point number format at target host
	/// </summary>
	internal enum SYSFLOAT_FORMAT : byte
	{
		/// <summary>
		/// The underlying type is byte, so each format fits in a single byte; values start at 1,
		/// leaving 0 as no named format.
		/// </summary>
		SYSFLOAT_IEEE = 0x01,	// IEEE format
		SYSFLOAT_370 = 0x02,	// S/370 or Cray
	}

	/// <summary>
	/// SYSINT - integer number format at target host
	/// </summary>
	internal enum SYSINT_FORMAT : byte
	{
		/// <summary>
		/// The same byte layout as the float format: 1 for little endian, 2 for big endian, and 0
		/// is not a named member.
		/// </summary>
		SYSINT_LITTLE_ENDIAN = 0x01, // little endian
		SYSINT_BIG_ENDIAN = 0x02, // big endian
	}

	/// <summary>
	/// ITAB Compression type.
	/// </summary>
	internal enum TableCompression
	{
		/// <summary>
		/// Numbered from 0, so a default-initialised value means no compression.
		/// </summary>
		NoCompression = 0,
		SimpleCompression = 1,
		LZCompression = 2,
	}

	#region IDE helping structures

	/// <summary>
	/// [Helper structure to be parsed by the IDE]. Defines incapsulation of the XML include file.
	/// </summary>
	internal struct XMLIncludeInfo
	{
		/// <summary>
		/// As a struct field, index defaults to 0 and url to null until they are assigned.
		/// </summary>
		internal int index;
		internal string url;
	}

	/// <summary>
	/// [Helper structure to be parsed by the IDE]. Defines incapsulation of the SAPRouter name along with its routing string.
	/// </summary>
	internal struct XMLRouterInfo
	{
		internal string Name;
		internal string Router;
		internal string UUID;
	}

	/// <summary>
	/// [Helper structure to be parsed by the IDE]. Defines incapsulation of the RFC server configuration.
	/// </summary>
	internal struct XMLServerInfo
	{
		internal string Name;
		internal string Host;
		/// <summary>
		/// Port is kept as a string, exactly as read, and is not checked as a number here.
		/// </summary>
		internal string Port;
		internal string RouterId;
		internal string UUID;
	}

	/// <summary>
	/// [Helper structure to be parsed by the IDE]. Defines incapsulation of the RFC destination configuration.
	/// </summary>
	internal struct XMLSystemInfo
	{
		internal string Name;
		internal string Mode;
		internal string Server;
		internal string MSId;
		internal string RouterId;
		internal string Codepage;
		internal string SncName;
		internal string SncChoice;
		internal string SncNoSSO;
		internal string UUID;
		internal string SystemID;
	}

	#endregion
}
