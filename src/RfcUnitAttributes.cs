using System;
using SAP.Middleware.Connector;

namespace SAP.Middleware.Connector {
    /// <summary>
    /// An instance of RfcAttributes represents the attributes 
    /// of an RFC call (bgRFC or tRFC). RFC attributes are needed
    /// for the RFC server and the destination if tRFC or bgRFC calls
    /// are to be executed over SNC with SAP Cryptolib.
    /// </summary>
    public class RfcUnitAttributes
    {
        ///<summary>Kernel debugging flag</summary>
        public bool KernelTrace;

        ///<summary>SAT trace flag</summary>
        public bool SatTrace;
        
        ///<summary>Unit history flag</summary>
        public bool UnitHistory;
        
        ///<summary>bgRFC flag - currently unused</summary>
        public bool Hold;

        ///<summary>bgRFC flag - currently unused</summary>
        public bool NoCommitCheck;
                        
        ///<summary>User who entered the last LUW.</summary>
        public string User;
        
        ///<summary>SAP client where the last qRFC LUW was entered.</summary>
        public string Client;
        
        ///<summary>Backend transaction code of system where the last qRFC was entered.</summary>
        public string TCode;

        ///<summary>Program name (report) of calling backend system</summary>
        public string Program;
        
        ///<summary>Host name of calling backend system</summary>
        public string Hostname;

        ///<summary>Date and time when the last bgRFC LUW was submitted.</summary>
        public DateTime SendingDateTime;
    }
}
