using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Backend;
using Xunit;

namespace SAP.Middleware.Connector.Tests
{
    public class SapGuiAttachTests
    {
        private static RfcDestination Destination(BackendStandIn backend, string name)
        {
            return RfcDestinationManager.GetDestination(new RfcConfigParameters
            {
                { "NAME", name + backend.Port },
                { "WSHOST", "127.0.0.1" },
                { "WSPORT", backend.Port.ToString() },
                { "USE_TLS", "0" },
                { "SYSID", "STB" },
                { "USER", "TESTER" },
                { "PASSWD", "secret" },
                { "CLIENT", "001" },
                { "LANG", "EN" },
                { "USE_SAPGUI", "2" },
            });
        }

        /// <summary>
        /// USE_SAPGUI=2 starts the program that SAPGUI names with the backend's start command, and the
        /// call's own result comes back; a missing program fails the call after FINISH got the message.
        /// </summary>
        [Fact]
        public void GuiIsStartedWithTheBackendsStartCommandAndAMissingProgramFails()
        {
            // A GUID in the directory name keeps repeated or parallel runs from seeing each
            // other's "started" file.
            string dir = Path.Combine(Path.GetTempPath(), "sapgui" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "gui.sh");
            string started = Path.Combine(dir, "started");
            // The script writes its arguments plus SAPGUI_ID, SAPSYSTEMNAME and SAPSYSTEM to a
            // .tmp file and then renames it, so the polling loop never reads a half-written file.
            File.WriteAllText(script, "#!/bin/sh\necho \"$* $SAPGUI_ID $SAPSYSTEMNAME $SAPSYSTEM\" > " + started + ".tmp && mv " + started + ".tmp " + started + "\n");
            // The script must be executable to be started as a program, which ties this test to a
            // system with sh and chmod.
            Process.Start("chmod", "+x " + script).WaitForExit();
            string oldGui = Environment.GetEnvironmentVariable("SAPGUI");
            try
            {
                using (BackendStandIn backend = BackendStandIn.Start(Loopback.FreePort()))
                {
                    Environment.SetEnvironmentVariable("SAPGUI", script);
                    RfcDestination destination = Destination(backend, "GUI");
                    IRfcFunction divide = destination.Repository.CreateFunction("Z_STANDIN_DIVIDE");
                    divide.SetValue("DIVIDEND", 17);
                    divide.SetValue("DIVISOR", 5);
                    // The call's own result must still arrive: 17 divided by 5 gives a QUOTIENT of
                    // 3.
                    divide.Invoke(destination);
                    Assert.Equal(3, divide.GetInt("QUOTIENT"));

                    var watch = Stopwatch.StartNew();
                    // The script runs in its own process, so its output file is polled every 50 ms
                    // for up to 10 seconds.
                    while (!File.Exists(started) && watch.ElapsedMilliseconds < 10000)
                    {
                        Thread.Sleep(50);
                    }
                    string[] log = backend.Log;
                    // The GUI ID is the second word of the first log entry,
                    // "SYSTEM_PREPARE_ATTACH_GUI <id> ...", and must match the script's SAPGUI_ID
                    // and the later FINISH entry.
                    string guiId = log[0].Split(' ')[1];
                    // Expected script output: the connect string argument, then the GUI ID, STB
                    // from SYSID, and 00.
                    Assert.Equal("/H/127.0.0.1/S/" + backend.Port + " " + guiId + " STB 00", File.ReadAllText(started).Trim());
                    Assert.Equal(new[] { "SYSTEM_PREPARE_ATTACH_GUI " + guiId + " GUI=2 DEBUG=0",
                        "SYSTEM_FINISH_ATTACH_GUI " + guiId + " CONNECTSTRING=" + script + " /H/127.0.0.1/S/" + backend.Port + " MESSAGE=",
                        "SYSTEM_INVISIBLE_GUI" }, log);

                    // Clearing the log leaves only the failed attach for the checks below.
                    backend.ClearLog();
                    Environment.SetEnvironmentVariable("SAPGUI", Path.Combine(dir, "missing"));
                    // A new name, NOGUI, gives a separate destination, and Ping forces its logon
                    // and with it the GUI attach.
                    var error = Assert.ThrowsAny<RfcBaseException>(() => Destination(backend, "NOGUI").Ping());
                    Assert.Contains("Launching SAP GUI failed", error.Message);
                    Assert.StartsWith("SYSTEM_FINISH_ATTACH_GUI ", backend.Log.Last());
                    // On failure CONNECTSTRING is empty and MESSAGE carries the reason.
                    Assert.Contains("CONNECTSTRING= MESSAGE=cannot start SAP GUI program", backend.Log.Last());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("SAPGUI", oldGui);
                Directory.Delete(dir, true);
            }
        }
    }
}
