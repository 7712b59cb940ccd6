/*
 * Exposes a structure's fields as a typed enumeration: the container enumerator walks the
 * structure and Current casts each item to IRfcField; Dispose releases nothing.
 */
using SAP.Middleware.Connector;
using System.Collections;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
#pragma warning disable 1591
	internal class RfcFieldEnumerator : RfcContainerEnumerator, IEnumerator<IRfcField>
	{
		internal RfcFieldEnumerator(IRfcStructure structure) : 
			base(structure)
		{
			// Null
		}

		new public IRfcField Current
		{
			get
			{
				return (IRfcField)base.Current;
			}
		}

		public void Dispose()
		{
			// nothing to do here
		}
	}
#pragma warning restore 1591
}
