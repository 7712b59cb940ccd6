/*
 * Loads the rscp4n assembly once per process and gets SAP codepage encodings from its
 * SAP.I18N.Rscp4n.SAPEncoding type through reflection. LoadSAPEncoding tries the full assembly
 * name first, then the bare name, and keeps whichever loads in a static field. GetSAPEncoding
 * looks up the type on first use and calls its public static GetEncoding(int, bool).
 * RfcCodepageConverter uses this path when a codepage is listed for SAP-side conversion, passing
 * ignoreErr as the inverse of its exceptionOnError flag.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Loads the SAP codepage dependent encodings from the rscp4n assembly.
    /// </summary>
    internal class SAPEncodingLoader
    {
        private static Assembly assmRscp4n;
        private static Type typeSAPEncoding;

        internal static Assembly LoadSAPEncoding()
        {
            AssemblyName actualRscp4nDLL = new AssemblyName("rscp4n, Version=1.1.0.0, Culture=neutral, PublicKeyToken=50436dca5c7f7d23");
            AssemblyName fallbackRscp4nDLL = new AssemblyName("rscp4n");
            // The fast path skips the lock once the assembly is cached. The check is repeated
            // inside the lock so that concurrent first callers load it only once.
            if (assmRscp4n != null) return assmRscp4n;
            lock (typeof(SAPEncodingLoader))
            {
                if (assmRscp4n == null)
                {
                    try
                    {
                        assmRscp4n = Assembly.Load(actualRscp4nDLL);
                        RfcTrace.LogInfo("LoadSAPEncoding: Found \"{0}\" in \"{1}\"", new object[] { assmRscp4n.FullName, assmRscp4n.Location });
                    }
                    catch (Exception FirstEx)
                    {
                        try
                        {
                            // If the full-name load fails, the simple name lets the loader resolve
                            // any assembly named rscp4n.
                            assmRscp4n = Assembly.Load(fallbackRscp4nDLL);
                            RfcTrace.LogInfo("LoadSAPEncoding: Found \"{0}\" in \"{1}\"", new object[] { assmRscp4n.FullName, assmRscp4n.Location });
                        }
                        catch (Exception SecondEx)
                        {
                            // Both failures are traced, with fusion logs from the first error when
                            // present. The first error is rethrown, so callers see why the
                            // full-name load failed.
                            RfcTrace.LogError("Error in LoadSAPEncoding: {0}", new object[] { FirstEx.Message });
                            if (FirstEx is FileNotFoundException)
                                RfcTrace.LogInfo("Fusion Log: {0}", new object[] { ((FileNotFoundException)FirstEx).FusionLog });
                            if (FirstEx is FileLoadException)
                                RfcTrace.LogInfo("Fusion Log: {0}", new object[] { ((FileLoadException)FirstEx).FusionLog });
                            RfcTrace.LogError("Error in LoadSAPEncoding (Fallback): {0}", new object[] { SecondEx.Message });
                            throw FirstEx;
                        }
                    }
                }
            }
            return assmRscp4n;
        }

        internal static Encoding GetSAPEncoding(int sapCP, bool ignoreErr)
        {
            if (typeSAPEncoding == null)
            {
                // The type is looked up once and kept in a static field for later calls.
                typeSAPEncoding = LoadSAPEncoding().GetType("SAP.I18N.Rscp4n.SAPEncoding");
            }
            // If GetEncoding returns something that is not an Encoding, the as cast turns it into
            // null.
            return typeSAPEncoding.InvokeMember("GetEncoding",
                                                BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                                                null, null, new object[] { sapCP, ignoreErr }) as Encoding;

        }
    }
}
