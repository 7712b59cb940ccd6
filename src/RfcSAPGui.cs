using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Starts the SAP GUI front end for a client connection with USE_SAPGUI / ABAP_DEBUG, so that it
    /// attaches to the session the partner prepared (SYSTEM_PREPARE_ATTACH_GUI).
    /// </summary>
    /// <remarks>
    /// The program is the one named by the environment variable SAPGUI; without it, on Windows the
    /// sapgui.exe of the SAP GUI installation (registry value SAPsysdir), elsewhere "sapgui" from
    /// the PATH. It gets the start command of the partner as its arguments, and the GUI ID, system
    /// ID and system number in its environment (SAPGUI_ID, SAPSYSTEMNAME, SAPSYSTEM).
    /// </remarks>
    internal static class RfcSAPGui
    {
        private const string SAPGUI_ENVIRONMENT_VARIABLE = "SAPGUI";
        private const string SAPGUI_PROGRAM = "sapgui";
        private const string SAP_SHARED_KEY = @"SOFTWARE\SAP\SAP Shared";

        /// <summary>
        /// Starts the SAP GUI program. On success connectString receives the command that was
        /// started, otherwise the error message.
        /// </summary>
        /// <returns>RFC_RC.OK or RFC_RC.START_SAPGUI_FAILURE</returns>
        internal static RFC_RC LaunchGui(string startGuiCommand, string sapGuiId, string systemId, uint systemNumber,
            ref string connectString, bool traceOn)
        {
            string program = GuiProgram();
            string arguments = startGuiCommand == null ? "" : startGuiCommand.Trim();
            if (traceOn)
            {
                RfcTrace.WriteText("Starting SAP GUI: {0} {1} (SAPGUI_ID {2}, system {3}/{4:00})",
                    program, arguments, sapGuiId, systemId, systemNumber);
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
                startInfo.UseShellExecute = false;
                startInfo.EnvironmentVariables["SAPGUI_ID"] = sapGuiId ?? "";
                startInfo.EnvironmentVariables["SAPSYSTEMNAME"] = systemId ?? "";
                startInfo.EnvironmentVariables["SAPSYSTEM"] = systemNumber.ToString("00");
                // the GUI runs on its own: it is neither waited for nor closed here
                using (Process gui = Process.Start(startInfo))
                {
                    if (gui == null)
                    {
                        connectString = "SAP GUI program " + program + " did not start";
                        return RFC_RC.START_SAPGUI_FAILURE;
                    }
                    if (traceOn)
                    {
                        RfcTrace.WriteText("SAP GUI started, process ID {0}", gui.Id);
                    }
                }
                connectString = (program + " " + arguments).Trim();
                return RFC_RC.OK;
            }
            catch (Exception e)
            {
                // Win32Exception (program not found) or InvalidOperationException
                connectString = "cannot start SAP GUI program " + program + " (environment variable "
                    + SAPGUI_ENVIRONMENT_VARIABLE + " names it): " + e.Message;
                if (traceOn)
                {
                    RfcTrace.WriteText(connectString);
                }
                return RFC_RC.START_SAPGUI_FAILURE;
            }
        }

        /// <summary>
        /// The configured SAP GUI program.
        /// </summary>
        private static string GuiProgram()
        {
            string program = Environment.GetEnvironmentVariable(SAPGUI_ENVIRONMENT_VARIABLE);
            if (!string.IsNullOrEmpty(program))
            {
                return program;
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SAP_SHARED_KEY)
                        ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\SAP\SAP Shared"))
                    {
                        string sysDir = key == null ? null : key.GetValue("SAPsysdir") as string;
                        if (!string.IsNullOrEmpty(sysDir))
                        {
                            return Path.Combine(sysDir, SAPGUI_PROGRAM + ".exe");
                        }
                    }
                }
                catch (Exception e)
                {
                    RfcTrace.LogError(e);
                }
            }
            return SAPGUI_PROGRAM;
        }
    }
}
