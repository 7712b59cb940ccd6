/*
 * Holds the internal constants, enums and fixed-size structs used for RFC protocol data. These
 * include the header, table-info, BASIS XML info and Unicode-header layouts, and the identifiers
 * that tag each record. They also include protocol flags, delta opcodes and states, password
 * states, return codes and call types. Each struct declares a Size constant equal to the sum of
 * its fields' byte sizes.
 */
using System;

namespace SAP.Middleware.Connector
{
	/// <summary>
	/// H24 is 0, so a default-initialized Clock value means the 24-hour clock.
	/// </summary>
	internal enum Clock
	{
		H24 = 0,
		AM = 1,
		PM = 2,
	}

	internal enum DELTA_OPCODE
	{
		CONFIRM = 0,
		REJECT = 1,
		START = 2,
		END = 3,
		APPEND = 4,
		DELETE = 5,
		INSERT = 6,
		UPDATE = 7,
		FREE = 8,
		DISCARD = 9,
		REBUILD = 10,
		CORRECTION = 11,
		POP = 12,
	}

	/// <summary>
	/// INITIAL is 0, so a new or default DELTA_STATE value starts as INITIAL.
	/// </summary>
	internal enum DELTA_STATE
	{
		INITIAL = 0,
		REQUEST = 1,
		CONFIRM = 2,
		WITHDRAW = 3,
	}

	internal enum PasswordState
	{
		ChangePasswordNotAllowed = -2,
		ChangePasswordNotToday = -1,
		ChangePasswordNotRequired = 0,
		/// <summary>
		/// PasswordNotExpired shares the value 0 with ChangePasswordNotRequired. A switch cannot
		/// use both as case labels, and ToString may return either name.
		/// </summary>
		PasswordNotExpired = ChangePasswordNotRequired,
		PasswordInitial = 1,
		PasswordExpired = 2,
		PasswordRulesEnforced = 3,
	}

	internal enum RFCGET
	{
		FUNCTIONNAME = 0,
		DATA = 1,
		FIELDVALUE = 2,
		TABLEINFO = 3,
		TABLECONTENT = 4,
		DELTADATA = 5,
		RFGET_ENDOFDATA = 6,
		INSPECT_MESSAGE = 7,
		OBJECT_AND_METHOD = 8,
		XMLSTRUCTDATA = 9,
		BASXML_DATA = 10,
		BASXML_COMPRESSED_DATA = 11,
	}

	internal struct RFCHEADER
	{
		internal const byte VERSION_1 = 1;
		internal const byte VERSION_3 = 3;
		internal const byte VERSION_4 = 4;
		/// <summary>
		/// MAXVERSION equals VERSION_4, the highest of the version constants declared above it.
		/// </summary>
		internal const byte MAXVERSION = 4;
		internal const byte NOCOMPR_NOCRYPT = 1;
		internal const byte COMPR_NOCRYPT = 2;
		internal const byte NOCOMPR_CRYPT = 3;
		internal const byte COMPR_CRYPT = 4;
		internal const byte NOCOMPR_NOCRYPT_UNICODE_2 = 5;
		internal const byte NOCOMPR_NOCRYPT_UNICODE_4 = 6;
		internal const int RFCPROT_MAX = 3595;
		/// <summary>
		/// Size is 8: four single-byte fields plus the 4-byte codepage.
		/// </summary>
		internal const short Size = 8;

		internal byte version;
		internal byte intformat;
		internal byte floatformat;
		internal byte compression;
		internal int codepage;
	}

	/// <summary>
	/// The enum is backed by ushort, so every identifier lies between 0 and 65535, and End takes
	/// the top value. Seven names are aliases that share a value with another member:
	/// FieldValueAlt, TableCompressedBlock, TableCompressedBlockEnd, NoDelta, ArfcDestShip,
	/// NoSncSso and BasXmlTrunk. Converting such a value back to a name may yield either name.
	/// </summary>
	internal enum RFCID : ushort
	{
		NotUsed = 0,
		Up = 1,
		HostName = 2,
		SystemId = 3,
		CallerDestOld = 4,
		XDisplay = 5,
		Destination = 6,
		IpAddress = 7,
		CDestination = 8,
		CUserId = 9,
		CClient = 10,
		CSapRel = 11,
		/// <summary>
		/// CSapRelType is listed out of numeric order. Its value 25 follows IpAddressv6 at 24, not
		/// CSapRel at 11.
		/// </summary>
		CSapRelType = 25,
		TransactionId = 12,
		CDomain = 13,
		R3CClient = 14,
		UserSID = 15,
		InstanceNr = 16,
		OwnType = 17,
		OwnRel = 18,
		KernelRel = 19,
		BestExtCP = 20,
		BestFrontCP = 21,
		BestGuiCP = 22,
		WanConn = 23,
		IpAddressv6 = 24,
		MethodName = 400,
		PropertyPut = 401,
		PropertyGet = 402,
		DispId = 403,
		MethodType = 404,
		Header = 257,
		FunctionName = 258,
		Protocol = 259,
		TermIoData = 260,
		ThUserKey = 261,
		UnicodeHeader = 262,
		UserId = 273,
		PassWord = 274,
		Auth = 275,
		Client = 276,
		Language = 277,
		AuthKey = 278,
		ScramblePW = 279,
		Ticket = 280,
		WhoAmI = 281,
		ScrTicket = 288,
		SingleLogin = 289,
		TicketStamp = 290,
		Information = 291,
		EnqueueKey = 293,
		PwState = 294,
		ThUserKeyExt = 295,
		ThClientId = 296,
		AliasUserID = 297,
		ProgramName = 304,
		ThClientIdEx = 305,
		LogonOptions = 306,
		MdmpCpList = 307,
		LogonClient = 308,
		LicenseNr = 309,
		DT_CONTEXT = 310,
		DTCreatorID = 313,
		ScrTicketInt = 320,
		ScrTicketExt = 321,
		LoggedOnUser = 336,
		LoggedOnClient = 337,
		LoggedOnLanguage = 338,
		x509Logon = 355,
		FieldInOut = 512,
		FieldName = 513,
		FieldValue = 515,
		FieldValueScr = 516,
		FieldValueAlt = FieldValueScr,
		FieldIsSupl = 517,
		FieldPos = 526,
		FieldNameW = 527,
		TypeStandard = 528,
		TypeBCD = 529,
		TypeStruct = 530,
		TypeStructA = 531,
		TableObject = 768,
		TableName = 769,
		TableInfo = 770,
		TableContent = 771,
		TableCompr = 772,
		TableContLZ = 773,
		TableEndLZ = 774,
		TableCompressedBlock = TableContLZ,
		TableCompressedBlockEnd = TableEndLZ,
		TablePos = 782,
		TableNameW = 783,
		TableUsedLen = 784,
		TablePointer = 785,
		TableInfo_basXML = 786,
		DeltaRequest = 816,
		DeltaConfirm = 817,
		DeltaLog = 818,
		DeltaLogMore = 819,
		DeltaData = 820,
		DeltaFull = 821,
		DeltaWithdraw = 822,
		DeltaTurnOff = 823,
		NoDelta = DeltaTurnOff,
		RemObjRIP = 832,
		Me = 833,
		Exception = 1025,
		ErrorMessage = 1026,
		SnapDump = 1027,
		T100Key = 1028,
		SystMsgv1 = 1041,
		SystMsgv2 = 1042,
		SystMsgv3 = 1043,
		SystMsgv4 = 1044,
		SystMsgid = 1045,
		SystMsgty = 1046,
		SystMsgno = 1047,
		CallStack = 1048,
		TraceComp = 1056,
		UseClassExceptions = 1057,
		ClassExceptionInfo = 1058,
		ClassException = 1059,
		ClassExceptionEnd = 1060,
		SystemIdServer = 1104,
		LicenseNrServer = 1105,
		InstanceNrServer = 1106,
		HostNameServer = 1107,
		Standard = 1280,
		SessionInfo = 1281,
		CallBack = 1282,
		DebugStop = 1283,
		ARFC_Agent = 1284,
		ArfcDestShip = ARFC_Agent,
		Async = 1285,
		Event = 1286,
		DelayedCall = 1287,
		SetCTX = 1288,
		RemObjCTX = 1294,
		AsyncReceive = 1295,
		ConvertData = 1296,
		CallBack20 = 1297,
		EnableIsSupl = 1298,
		ARFC_Agent_Off = 1299,
		Uuid = 1300,
		StatTrace = 1301,
		CoverageOn = 1302,
		CoverageRes = 1303,
		IdleTimeout = 1304,
		Dark_Session = 1305,
		RfcServerReset = 1314,
		RfcServerResetDone = 1315,
		EndHeader = 1316,
		RFC_CONFIRM_TID = 1317,
		Compress = 3276,
		NoCompress = 3072,
		AsciiBlank = 8224,
		EbcdicBlank = 16448,
		FreeMessage = 50905,
		Time = 1638,
		Double_Time = 1639,
		Sso2Logon = 1648,
		Sso2 = 1649,
		X509Cert = 1650,
		ExtIdData = 1651,
		ExtIdType = 1652,
		SNCWithoutSSO = 1653,
		NoSncSso = SNCWithoutSSO,
		GetSso2 = 1654,
		ItsaMode = 1655,
		XMLGetDTD = 15361,
		XMLParameter = 15362,
		XMLFuncCall = 15363,
		XMLFuncCallCont = 15364,
		XMLData = 15365,
		XMLComprData = 15366,
		XMLFlag = 15615,
		BasXmlInit = 16384,
		BasXmlSegment = 16385,
		BasXmlTrunk = BasXmlSegment,
		BasXmlSegmentCompr = 16386,
		BasXmlFinit = 16388,
		CbRfcSegment = 20480,
		CbRfcLastSegment = 20481,
		Close = 30583,
		Confirm = 32759,
		NextStep = 32767,
		End = 65535,
	}

	/// <summary>
	/// Values can be combined with the | operator. For example, LZ_COMPRESSION | VERSION_4 is 2 +
	/// 1024 = 1026, and SIMPLE (0) is the empty combination.
	/// </summary>
	[Flags]
	internal enum RFCPROT
	{
		SIMPLE = 0,
		SPACE_COMPRESSION = 1,
		LZ_COMPRESSION = 2,
		ENCRYPTION = 4,
		DEBUGGING = 8,
		TERM_IO = 16,
		ASYNC_TERM_IO = 32,
		EXTERNAL_GUI = 64,
		VERSION_3 = 256,
		SERVER_MODE = 512,
		VERSION_4 = 1024,
		VERSION_5 = 2048,
	}

	internal struct RFCTABINFO
	{
		/// <summary>
		/// Size 8 covers the two 4-byte ints, leng and fill.
		/// </summary>
		internal int leng;
		internal int fill;
		internal const short Size = 8;
	}

	internal struct RFC_BASXML_INFO
	{
		internal byte version;
		internal byte compression;
		/// <summary>
		/// Size 2 covers the two single-byte fields.
		/// </summary>
		internal const short Size = 2;
	}

	/// <summary>
	/// The codes run contiguously from OK at 0 to UNKNOWN_ERROR at 28, with no gaps or aliases.
	/// </summary>
	internal enum RFC_RC
	{
		OK = 0,
		COMMUNICATION_FAILURE = 1,
		LOGON_FAILURE = 2,
		ABAP_RUNTIME_FAILURE = 3,
		ABAP_MESSAGE = 4,
		ABAP_EXCEPTION = 5,
		CLOSED = 6,
		CANCELED = 7,
		TIMEOUT = 8,
		MEMORY_INSUFFICIENT = 9,
		VERSION_MISMATCH = 10,
		INVALID_PROTOCOL = 11,
		SERIALIZATION_FAILURE = 12,
		INVALID_HANDLE = 13,
		RETRY = 14,
		EXTERNAL_FAILURE = 15,
		EXECUTED = 16,
		NOT_FOUND = 17,
		NOT_SUPPORTED = 18,
		ILLEGAL_STATE = 19,
		INVALID_PARAMETER = 20,
		CODEPAGE_CONVERSION_FAILURE = 21,
		CONVERSION_FAILURE = 22,
		BUFFER_TOO_SMALL = 23,
		TABLE_MOVE_BOF = 24,
		TABLE_MOVE_EOF = 25,
		START_SAPGUI_FAILURE = 26,
		ABAP_CLASS_EXCEPTION = 27,
		UNKNOWN_ERROR = 28,
	}

	internal struct RFC_UNICODE_HEADER
	{
		internal int codepage;
		internal byte ignoreConvErr;
		internal byte enginetype;
		internal byte charSize;
		internal int i4substituteSymbol;
		/// <summary>
		/// Size 11 is the 4-byte codepage, plus three single bytes, plus the 4-byte substitute
		/// symbol: 4 + 3 + 4 = 11.
		/// </summary>
		internal const short Size = 11;
	}

	/// <summary>
	/// sRFC is 0, so an unset RfcCallType field reads as sRFC.
	/// </summary>
	internal enum RfcCallType
	{
		sRFC = 0,
		tRFC = 1,
		qRFC = 2,
		bgRFC = 3,
	}
}
