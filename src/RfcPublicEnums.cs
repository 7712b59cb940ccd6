/*
 * Defines public enums for attribute kinds, authorization types and container kinds. Each enum
 * starts at zero, so a default value is its first member.
 */
namespace SAP.Middleware.Connector
{
	public enum RfcAttributeKind
	{
		INSTANCE = 0,
		CLASS = 1,
		CONSTANT = 2,
	}

	public enum RfcAuthorizationType
	{
		PLAIN = 0,
		TICKET = 1,
		SNC = 2,
		TICKET_PLUS_SNC = 3,
		X509_CERTIFICATE = 4,
	}

	public enum RfcContainerType
	{
		STRUCTURE = 0,
		TABLE = 1,
		CLASS = 2,
		FUNCTION = 3,
	}
}
