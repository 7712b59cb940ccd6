using System;

namespace SAP.Middleware.Connector
{
    /// <summary>
    ///   Class representing an asynchronous unit
    /// </summary>
    /// <remarks>
    /// <para>
    /// <h1>
    /// Asynchronous invocations with RFC</h1>
    /// Class representing a unit identity. Please refer to Unit of work and communication for details on the identity scheme. Unit IDs may be serialized as user data in an RIC <c>RfcServerContext</c> session.</para>
    /// </remarks>
    public class RfcUnitID
    {
        /// <summary>
        /// The unit type is fixed at construction, while the uuid is stored as given.
        /// </summary>
        private readonly RfcUnitType unitType;
        private Guid uuid;

        /// <summary>
        /// Gets the Asynchronous unit type
        /// </summary>
        /// <value>The type of the unit.</value>
        /// <remarks>
        /// <para>Return the UnitType attribute of this RfcUnitID instance</para>
        /// </remarks>
        public RfcUnitType UnitType { get { return unitType; } }

        /// <summary>
        /// Gets the Asynchronous unit ID
        /// </summary>
        /// <value>The ID of the unit.</value>
        /// <remarks>
        /// <para>Return the uuid attribute of this RfcUnitID instance</para>
        /// </remarks>
        public Guid Uuid { get { return uuid; } }

        /// <summary>
        /// Constructs a new instance of <c>RfcUnitID</c>.
        /// </summary>
        /// <remarks>
        /// <para>Generate unique ID and assign it to uuid attribute</para>
        /// <para> Used in client side to identify Asynchronous unit, RFC server uses the same ID to identify Asynchronous unit by RFC client.</para>
        /// </remarks>
        /// <param name="type">Type of asynchronous unit.
        /// Constants of type <c>RfcUnitType</c>
        /// values are:
        /// <list type="table">
        /// <listheader>
        /// <term>Name</term>
        /// <description>Description</description>
        /// </listheader>
        /// <item>
        /// <term>Parallel</term>
        /// <description>Asynchronous</description>
        /// </item>
        /// <item>
        /// <term>Serial</term>
        /// <description>Synchronous</description>
        /// </item>
        /// <item>
        /// <term>Stateful</term>
        /// <description>Stateful</description>
        /// </item>
        /// </list>
        /// </param>
        public RfcUnitID(RfcUnitType type) : this(Guid.NewGuid(), type) { }

        /// <summary>
        /// Constructs a new instance of <c>RfcUnitID</c>.
        /// </summary>
        /// <remarks>
        /// <para>Assign the given ID to uuid attribute. Used to reconstruct an RfcUnitID instance. Used in the context of
        /// a tRFC callback to identify the target unit (serial queue ) or function module call (parallel type) for which the
        /// callback is invoked.</para>
        /// </remarks>
        /// <param name="uuid">Asynchronous unit ID <see cref="RfcUnitID.Uuid">Uuid</see>.</param>
        /// <param name="type">Type of asynchronous unit. <see cref="RfcUnitID.UnitType">UnitType</see>
        ///  Constants of type <c>RfcUnitType</c>
        /// values are:
        /// <list type="table">
        /// <listheader>
        /// <term>Name</term>
        /// <description>Description</description>
        /// </listheader>
        /// <item>
        /// <term>Parallel</term>
        /// <description>Asynchronous</description>
        /// </item>
        /// <item>
        /// <term>Serial</term>
        /// <description>Synchronous</description>
        /// </item>
        /// <item>
        /// <term>Stateful</term>
        /// <description>Stateful</description>
        /// </item>
        /// </list>
        /// </param>
        public RfcUnitID(Guid uuid, RfcUnitType type)
        {
            this.unitType = type;
            this.uuid = uuid;
        }

        /// <summary>
        /// Displays unique ID and unit type  attributes of this RfcUnitID instance as a string 
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return "Uuid: " + this.uuid.ToString("N").ToUpper() + " UnitType: " + this.unitType.ToString();
        }

    }
}
