// Stand-in for the gateway and the message server of an ABAP system, which are hosts these
// machines lack. It listens on 127.0.0.1 and speaks the framing of the CPIC stand-in (described at
// the top of stubs/CpicLib/CpicConnection.cs): it answers message server questions ('L', 'G')
// for its logon groups PUBLIC and SPACE, keeps the registrations of programs ('R'), pairs client
// conversations ('C') that name a registered program (TPNAME) with it, and hands every other
// client conversation on to the backend over its WebSocket RFC port (BackendRelay.cs). To a
// registered program it plays the ABAP system that calls it: the client's conversation comes to
// the program as from an ABAP caller (partner type 3).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SAP.Middleware.Connector.CpicLib;

namespace SAP.Middleware.Connector.Gateway
{
    public sealed class GatewayStandIn : IDisposable
    {
        /// <summary>
        /// One TCP connection: a client conversation or a registration.
        /// </summary>
        private sealed class Peer
        {
            internal TcpClient Client;
            internal NetworkStream Stream;
            internal string Program;
            internal string Id;
            // Guarded by the list of registrations.
            internal Peer Partner;
            internal bool Idle = true;
            internal bool Awaiting;
            internal readonly List<List<CpicFrame>> Passed = new List<List<CpicFrame>>();
            private readonly object writeLock = new object();

            internal void Send(byte type, byte flags, byte[] data)
            {
                try
                {
                    lock (writeLock)
                    {
                        CpicFrame.Write(Stream, type, flags, data, 0, data.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // the partner is gone; its reader thread ends the conversation
                }
            }

            internal void Send(byte type, string text)
            {
                Send(type, 0, System.Text.Encoding.UTF8.GetBytes(text));
            }
        }

        private readonly TcpListener listener;
        private readonly string backendHost;
        private readonly int backendWsPort;
        private readonly List<Peer> registrations = new List<Peer>();
        private readonly List<TcpClient> open = new List<TcpClient>();
        private int lastConversation;
        private volatile bool disposed;

        private GatewayStandIn(int port, string backendHost, int backendWsPort)
        {
            this.backendHost = backendHost;
            this.backendWsPort = backendWsPort;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Name = "gateway stand-in " + Port;
            accept.Start();
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0: a free port); client conversations for the application
        /// server go to the WebSocket RFC port backendWsPort on backendHost.
        /// </summary>
        public static GatewayStandIn Start(int port, int backendWsPort, string backendHost = "127.0.0.1")
        {
            return new GatewayStandIn(port, backendHost, backendWsPort);
        }

        public int Port { get; }

        /// <summary>
        /// The PROGRAM_ID of each registration, once per registration.
        /// </summary>
        public IList<string> RegisteredPrograms
        {
            get
            {
                lock (registrations)
                {
                    return registrations.ConvertAll(r => r.Program);
                }
            }
        }

        public void Dispose()
        {
            disposed = true;
            listener.Stop();
            lock (open)
            {
                open.ForEach(c => c.Close());
                open.Clear();
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (!disposed)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    c.NoDelay = true;
                    lock (open)
                    {
                        open.Add(c);
                    }
                    Thread t = new Thread(() => Serve(c));
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (Exception) when (disposed)
            {
            }
        }

        private static Dictionary<string, string> Lines(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    d[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            return d;
        }

        /// <summary>
        /// The logon groups of the stand-in's system are PUBLIC and SPACE; a question without a
        /// group means all of them. An unknown group has no server, and the answer lists none.
        /// </summary>
        private static bool KnownGroup(string question)
        {
            string group;
            Lines(question).TryGetValue("GROUP", out group);
            return string.IsNullOrEmpty(group) || group == "PUBLIC" || group == "SPACE";
        }

        private void Serve(TcpClient c)
        {
            Peer p = new Peer { Client = c, Stream = c.GetStream() };
            try
            {
                CpicFrame f = CpicFrame.Read(p.Stream);
                if (f == null)
                {
                    return;
                }
                switch (f.Type)
                {
                    case CpicFrame.LogonGroup:
                        // the one application server of each known group: this gateway's backend
                        p.Send(CpicFrame.Ok, KnownGroup(f.Text) ? "AS_" + Port + " 127.0.0.1 " + Port + "\n" : "");
                        break;
                    case CpicFrame.Gateways:
                        p.Send(CpicFrame.Ok, KnownGroup(f.Text) ? "127.0.0.1 " + Port + "\n" : "");
                        break;
                    case CpicFrame.Register:
                        ServeRegistration(p, f);
                        break;
                    case CpicFrame.Connect:
                        ServeClient(p, f);
                        break;
                    default:
                        p.Send(CpicFrame.Error, "unexpected frame " + (char)f.Type);
                        break;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                // connection lost
            }
            finally
            {
                c.Close();
                lock (open)
                {
                    open.Remove(c);
                }
            }
        }

        #region Registered programs

        private void ServeRegistration(Peer reg, CpicFrame f)
        {
            Lines(f.Text).TryGetValue("PROGRAM_ID", out reg.Program);
            if (string.IsNullOrEmpty(reg.Program))
            {
                reg.Send(CpicFrame.Error, "PROGRAM_ID missing");
                return;
            }
            lock (registrations)
            {
                registrations.Add(reg);
                Monitor.PulseAll(registrations);
            }
            reg.Send(CpicFrame.Ok, "registered " + reg.Program);
            try
            {
                while ((f = CpicFrame.Read(reg.Stream)) != null)
                {
                    if (f.Type == CpicFrame.Data)
                    {
                        Peer cl;
                        lock (registrations)
                        {
                            cl = reg.Partner;
                            if (cl != null && f.IsEndOfMessage)
                            {
                                cl.Awaiting = false;
                            }
                        }
                        cl?.Send(f.Type, f.Flags, f.Payload);
                    }
                    else if (f.Type == CpicFrame.End)
                    {
                        ServerEnded(reg, f.Text);
                    }
                }
            }
            finally
            {
                Peer cl;
                lock (registrations)
                {
                    registrations.Remove(reg);
                    cl = reg.Partner;
                    if (cl != null)
                    {
                        cl.Partner = null;
                    }
                    Monitor.PulseAll(registrations);
                }
                cl?.Send(CpicFrame.End, "program " + reg.Program + " left");
            }
        }

        /// <summary>
        /// The server's 'E': the registration is idle again; client messages it did not begin to
        /// read crossed the 'E' and go to the next idle registration.
        /// </summary>
        private void ServerEnded(Peer reg, string text)
        {
            int taken;
            int.TryParse(text, out taken);
            Peer cl;
            lock (registrations)
            {
                cl = reg.Partner;
            }
            // the client's next frames wait until the crossed ones are passed on again
            lock (cl ?? new object())
            {
                List<CpicFrame> crossed = new List<CpicFrame>();
                lock (registrations)
                {
                    cl = reg.Partner;
                    reg.Partner = null;
                    reg.Idle = true;
                    if (cl != null)
                    {
                        cl.Partner = null;
                        for (int i = taken; i < cl.Passed.Count; i++)
                        {
                            crossed.AddRange(cl.Passed[i]);
                        }
                        cl.Passed.Clear();
                    }
                    Monitor.PulseAll(registrations);
                }
                if (crossed.Count > 0)
                {
                    crossed.ForEach(x => ToProgram(cl, x));
                }
                else if (cl != null && cl.Awaiting)
                {
                    cl.Send(CpicFrame.End, "conversation ended by program " + reg.Program);
                }
            }
        }

        /// <summary>
        /// Passes a client frame to the registration bound to the conversation; binds the
        /// conversation to an idle registration of its program first if it has none.
        /// </summary>
        private void ToProgram(Peer cl, CpicFrame f)
        {
            Peer reg;
            lock (registrations)
            {
                while ((reg = cl.Partner) == null)
                {
                    reg = registrations.Find(r => r.Program == cl.Program && r.Idle);
                    if (reg != null)
                    {
                        reg.Idle = false;
                        reg.Partner = cl;
                        cl.Partner = reg;
                        cl.Passed.Clear();
                        reg.Send(CpicFrame.Bind, cl.Id);
                        break;
                    }
                    if (disposed || !registrations.Exists(r => r.Program == cl.Program))
                    {
                        cl.Send(CpicFrame.End, "program " + cl.Program + " is not registered");
                        return;
                    }
                    Monitor.Wait(registrations, 500);
                }
                List<CpicFrame> message = cl.Passed.Count > 0 ? cl.Passed[cl.Passed.Count - 1] : null;
                if (message == null || message[message.Count - 1].IsEndOfMessage)
                {
                    cl.Passed.Add(message = new List<CpicFrame>());
                }
                message.Add(f);
                if (f.IsEndOfMessage)
                {
                    cl.Awaiting = true;
                }
            }
            AsAbapCaller(f.Payload);
            reg.Send(f.Type, f.Flags, f.Payload);
        }

        /// <summary>
        /// To a registered program the stand-in is the ABAP system that calls it: the partner type
        /// that the client announces (container 0x0011, "E" for an external program) becomes "3".
        /// </summary>
        private static void AsAbapCaller(byte[] data)
        {
            for (int i = 0; i + 7 <= data.Length; i++)
            {
                int n = data[i + 3];
                if (data[i] == 0 && data[i + 1] == 0x11 && data[i + 2] == 0 && (n == 1 || n == 2) && i + 6 + n <= data.Length
                    && data[i + 4 + n] == 0 && data[i + 5 + n] == 0x11)
                {
                    for (int j = i + 4; j < i + 4 + n; j++)
                    {
                        data[j] = data[j] == (byte)'E' ? (byte)'3' : data[j];
                    }
                }
            }
        }

        #endregion

        #region Client conversations

        private void ServeClient(Peer cl, CpicFrame f)
        {
            Lines(f.Text).TryGetValue("TPNAME", out cl.Program);
            cl.Id = Interlocked.Increment(ref lastConversation).ToString("D8");
            BackendRelay backend = null;
            if (string.IsNullOrEmpty(cl.Program))
            {
                cl.Program = null;
                try
                {
                    backend = new BackendRelay(backendHost, backendWsPort, (flags, data) => cl.Send(CpicFrame.Data, flags, data), () => cl.Send(CpicFrame.End, "backend closed the connection"));
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    cl.Send(CpicFrame.Error, "backend " + backendHost + ":" + backendWsPort + " not reached: " + e.Message);
                    return;
                }
            }
            else if (!RegisteredPrograms.Contains(cl.Program))
            {
                cl.Send(CpicFrame.Error, "program " + cl.Program + " is not registered");
                return;
            }
            cl.Send(CpicFrame.Ok, cl.Id);
            try
            {
                while ((f = CpicFrame.Read(cl.Stream)) != null && f.Type != CpicFrame.End)
                {
                    if (f.Type != CpicFrame.Data)
                    {
                        continue;
                    }
                    if (backend != null)
                    {
                        backend.Send(f);
                    }
                    else
                    {
                        lock (cl)
                        {
                            ToProgram(cl, f);
                        }
                    }
                }
            }
            finally
            {
                backend?.Close();
                Peer reg;
                lock (registrations)
                {
                    reg = cl.Partner;
                    cl.Partner = null;
                    if (reg != null)
                    {
                        // idle again only after the program's own 'E'
                        reg.Partner = null;
                    }
                }
                reg?.Send(CpicFrame.End, "client ended the conversation");
            }
        }

        #endregion
    }
}
