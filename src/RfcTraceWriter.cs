using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Writes the trace. Callers check the trace level (of their destination, server or
    /// connection, or the default level) with RfcUtilities.IsTraceOn and then write their entries
    /// through the static methods here. The entries go to a trace file in TraceDirectory: with
    /// TraceType PROCESS one file for the process (each entry names its thread), with THREAD one
    /// file per thread. A file is only created when the first entry is written. Errors, warnings
    /// and infos are logged by the callers whatever the level; as long as no trace level has been
    /// switched on they go to System.Diagnostics.Trace instead of a file.
    /// An instance stands for one open trace file; IRfcTracable objects write to its Writer.
    /// </summary>
    public class RfcTrace
    {
        internal const string TRACE_TYPE_PROCESS = "PROCESS";
        internal const string TRACE_TYPE_THREAD = "THREAD";

        // numeric trace levels 0..4 of parameter TRACE as masks of RfcTracing options
        private static readonly uint[] levelMasks = {
            0,
            (uint)RfcTracing.API,
            (uint)(RfcTracing.API | RfcTracing.INTERNAL_API),
            (uint)(RfcTracing.API | RfcTracing.INTERNAL_API | RfcTracing.LOCKING | RfcTracing.DATA),
            (uint)(RfcTracing.API | RfcTracing.INTERNAL_API | RfcTracing.LOCKING | RfcTracing.DATA | RfcTracing.FULL_DUMP)
        };

        /// <summary>
        /// The shared default level: destinations and servers without TRACE parameter keep this
        /// very reference, so it is never replaced, only its level changes.
        /// </summary>
        internal static readonly TraceLevelReference defaultTraceLevel = new TraceLevelReference(0);

        // set as soon as any trace level is not 0
        internal static volatile bool tracingSwitchedOn;

        private static uint minimalTraceLevel;
        private static uint cpicTraceLevel;

        // All writing is serialized on this lock; it also guards the settings below.
        private static readonly object traceLock = new object();
        private static string traceDirectory;
        private static Encoding traceEncoding = new UTF8Encoding(false);
        private static bool tracePerThread;
        // incremented by each change of the file settings, so that open files get reopened
        private static int generation;
        private static int failedGeneration = -1;
        private static RfcTrace processTrace;

        [ThreadStatic]
        private static RfcTrace threadTrace;
        [ThreadStatic]
        private static Stack<KeyValuePair<string, long>> lockEntries;
        [ThreadStatic]
        private static long lockRequestTimestamp;
        [ThreadStatic]
        private static Stack<KeyValuePair<string, long>> performanceEntries;

        private readonly StreamWriter writer;
        private readonly int writerGeneration;

        private RfcTrace(StreamWriter writer, int writerGeneration)
        {
            this.writer = writer;
            this.writerGeneration = writerGeneration;
        }

        /// <summary>
        /// The writer of the trace file, for IRfcTracable.WriteTo.
        /// </summary>
        internal StreamWriter Writer
        {
            get { return writer; }
        }

        #region Trace levels

        /// <summary>
        /// The trace level of all destinations and servers that have no TRACE parameter.
        /// </summary>
        public static uint DefaultTraceLevel
        {
            get { return defaultTraceLevel.level; }
            internal set { defaultTraceLevel.level = value; }
        }

        /// <summary>
        /// The trace options that are switched on for every destination and server in any case.
        /// </summary>
        internal static uint MinimalTraceLevel
        {
            get { return minimalTraceLevel; }
            set { minimalTraceLevel = value; }
        }

        internal static bool MinimalTraceLevelViolated(uint traceLevel)
        {
            return (traceLevel & minimalTraceLevel) != minimalTraceLevel;
        }

        /// <summary>
        /// The trace level of the CPIC layer.
        /// </summary>
        public static uint CPICTraceLevel
        {
            get { lock (typeof(RfcTrace)) { return GetCpicTraceLevel(); } }
            set { lock (typeof(RfcTrace)) { SetCpicTraceLevel(value); } }
        }

        internal static uint GetCpicTraceLevel()
        {
            return cpicTraceLevel;
        }

        internal static void SetCpicTraceLevel(uint level)
        {
            cpicTraceLevel = level;
        }

        /// <summary>
        /// Parses a trace level as given with parameter TRACE: a numeric level 0..4 (higher
        /// numbers mean 4) or a mask of trace options in the form 0x1F.
        /// </summary>
        internal static uint StringToRfcTracing(string traceLevel)
        {
            string s = traceLevel == null ? string.Empty : traceLevel.Trim();
            uint value;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && UInt32.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            if (UInt32.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                return levelMasks[Math.Min(value, (uint)levelMasks.Length - 1)];
            }
            throw new RfcInvalidParameterException("Invalid trace level \"" + traceLevel + "\": expected a number from 0 to 4 or a hexadecimal mask like 0x1F");
        }

        internal static TraceLevelReference StringToTraceLevelReference(string traceLevel)
        {
            return new TraceLevelReference(StringToRfcTracing(traceLevel));
        }

        /// <summary>
        /// The inverse of StringToRfcTracing: the numeric level if the mask is one, else the mask.
        /// </summary>
        internal static string TraceLevelToString(uint traceLevel)
        {
            int level = Array.IndexOf(levelMasks, traceLevel);
            return level >= 0 ? level.ToString(CultureInfo.InvariantCulture) : "0x" + traceLevel.ToString("X", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Trace file settings

        /// <summary>
        /// The directory of the trace files; null or empty means the working directory.
        /// </summary>
        internal static string TraceDirectory
        {
            get { return traceDirectory; }
            set { lock (traceLock) { traceDirectory = value; SettingsChanged(); } }
        }

        /// <summary>
        /// The encoding of the trace files (UTF-8 by default).
        /// </summary>
        internal static Encoding TraceEncoding
        {
            get { return traceEncoding; }
            set { lock (traceLock) { traceEncoding = value ?? new UTF8Encoding(false); SettingsChanged(); } }
        }

        /// <summary>
        /// The file layout: PROCESS (default) writes one trace file per process, THREAD one per thread.
        /// </summary>
        internal static string TraceType
        {
            get { return tracePerThread ? TRACE_TYPE_THREAD : TRACE_TYPE_PROCESS; }
            set
            {
                bool perThread;
                if (string.IsNullOrEmpty(value) || TRACE_TYPE_PROCESS.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    perThread = false;
                }
                else if (TRACE_TYPE_THREAD.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    perThread = true;
                }
                else
                {
                    throw new RfcInvalidParameterException("Invalid trace type \"" + value + "\": expected " + TRACE_TYPE_PROCESS + " or " + TRACE_TYPE_THREAD);
                }
                lock (traceLock) { tracePerThread = perThread; SettingsChanged(); }
            }
        }

        internal static bool TracePerThread
        {
            get { return tracePerThread; }
        }

        // called under traceLock
        private static void SettingsChanged()
        {
            generation++;
            if (processTrace != null)
            {
                processTrace.Close();
                processTrace = null;
            }
        }

        // called under traceLock; returns null if the file cannot be opened
        private static RfcTrace GetTrace()
        {
            RfcTrace trace = tracePerThread ? threadTrace : processTrace;
            if (trace != null && trace.writerGeneration == generation)
            {
                return trace;
            }
            if (trace != null)
            {
                trace.Close();
            }
            trace = null;
            if (failedGeneration != generation)
            {
                trace = Open();
            }
            if (tracePerThread)
            {
                threadTrace = trace;
            }
            else
            {
                processTrace = trace;
            }
            return trace;
        }

        private static RfcTrace Open()
        {
            string dir = string.IsNullOrEmpty(traceDirectory) ? Environment.CurrentDirectory : traceDirectory;
            string fileName = "rfc_trace_" + ProcessId();
            if (tracePerThread)
            {
                fileName += "_" + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
            }
            string path = Path.Combine(dir, fileName + ".trc");
            try
            {
                Directory.CreateDirectory(dir);
                FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter w = new StreamWriter(stream, traceEncoding);
                w.WriteLine("**** Trace file opened at {0} by process {1}{2} ****", TimeStamp(), ProcessId(),
                    tracePerThread ? ", thread " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) : string.Empty);
                w.Flush();
                return new RfcTrace(w, generation);
            }
            catch (Exception e)
            {
                // not retried until the settings change
                failedGeneration = generation;
                System.Diagnostics.Trace.TraceError("Cannot open trace file {0}: {1}", path, e.Message);
                return null;
            }
        }

        private void Close()
        {
            try
            {
                writer.Dispose();
            }
            catch (IOException)
            {
            }
        }

        private static int ProcessId()
        {
            using (Process p = Process.GetCurrentProcess())
            {
                return p.Id;
            }
        }

        #endregion

        #region Writing

        internal static string TimeStamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        internal static void ThreadToStream(StreamWriter w)
        {
            w.Write(" [Thread ");
            w.Write(Thread.CurrentThread.ManagedThreadId);
            w.Write(']');
        }

        // writes one entry: time stamp, thread (unless per thread files) and text
        private static void WriteEntry(string text)
        {
            lock (traceLock)
            {
                RfcTrace trace = GetTrace();
                if (trace == null)
                {
                    return;
                }
                try
                {
                    StreamWriter w = trace.writer;
                    w.Write(TimeStamp());
                    if (!tracePerThread)
                    {
                        ThreadToStream(w);
                    }
                    w.Write(' ');
                    w.WriteLine(text);
                    w.Flush();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    System.Diagnostics.Trace.TraceError("Cannot write trace file: {0}", e.Message);
                }
            }
        }

        // errors, warnings and infos are logged even if tracing is off, but then not to a file
        private static void Log(string kind, string text)
        {
            if (tracingSwitchedOn)
            {
                WriteEntry(kind + ": " + text);
            }
            else if (kind == "ERROR")
            {
                System.Diagnostics.Trace.TraceError(text);
            }
            else if (kind == "WARNING")
            {
                System.Diagnostics.Trace.TraceWarning(text);
            }
            else
            {
                System.Diagnostics.Trace.TraceInformation(text);
            }
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + ArgsToString(args);
            }
        }

        private static string ArgsToString(object[] args)
        {
            if (args == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(args[i] is string ? RfcUtilities.StringToLiteral((string)args[i]) : RfcUtilities.RobustToString(args[i]));
            }
            return sb.ToString();
        }

        private static string MethodName(MethodBase method)
        {
            if (method == null)
            {
                return "?";
            }
            return method.DeclaringType == null ? method.Name : method.DeclaringType.Name + "." + method.Name;
        }

        // names a lock object without calling its ToString, which might lock as well
        private static string LockName(object lockObject)
        {
            if (lockObject == null)
            {
                return "null";
            }
            Type type = lockObject as Type;
            if (type != null)
            {
                return "typeof(" + type.Name + ")";
            }
            return lockObject.GetType().Name + "@" + RuntimeHelpers.GetHashCode(lockObject).ToString("X8", CultureInfo.InvariantCulture);
        }

        private static string Milliseconds(long startTimestamp)
        {
            return ((Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency).ToString("0.###", CultureInfo.InvariantCulture) + " ms";
        }

        internal static void WriteText(string format, params object[] args)
        {
            WriteEntry(Format(format, args));
        }

        internal static void WriteTextEntry(string className, string methodName, string format, params object[] args)
        {
            WriteEntry(className + "." + methodName + ": " + Format(format, args));
        }

        internal static void WriteKeyValue(string key, string value, bool indented)
        {
            WriteEntry((indented ? "    " : string.Empty) + key + ": " + value);
        }

        internal static void WriteHexEntry(byte[] data, int offset, int length, string format, params object[] args)
        {
            StringBuilder sb = new StringBuilder(Format(format, args));
            sb.Append(" (").Append(length).Append(" bytes)");
            for (int line = 0; line < length; line += 16)
            {
                sb.AppendLine().Append("    ").Append(line.ToString("X8", CultureInfo.InvariantCulture)).Append(": ");
                for (int i = line; i < line + 16; i++)
                {
                    sb.Append(i < length ? data[offset + i].ToString("X2", CultureInfo.InvariantCulture) + " " : "   ");
                }
                sb.Append(' ');
                for (int i = line; i < line + 16 && i < length; i++)
                {
                    byte b = data[offset + i];
                    sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
                }
            }
            WriteEntry(sb.ToString());
        }

        internal static void WriteTracable(IRfcTracable tracable)
        {
            lock (traceLock)
            {
                RfcTrace trace = GetTrace();
                if (trace == null)
                {
                    return;
                }
                try
                {
                    tracable.WriteTo(trace);
                    trace.writer.Flush();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    System.Diagnostics.Trace.TraceError("Cannot write trace file: {0}", e.Message);
                }
            }
        }

        internal static void LogError(Exception e)
        {
            Log("ERROR", RfcUtilities.RobustToString(e));
        }

        internal static void LogError(string format, Exception e, params object[] args)
        {
            Log("ERROR", Format(format, args) + Environment.NewLine + RfcUtilities.RobustToString(e));
        }

        internal static void LogError(string format, params object[] args)
        {
            Log("ERROR", Format(format, args));
        }

        internal static void LogWarning(string format, params object[] args)
        {
            Log("WARNING", Format(format, args));
        }

        internal static void LogInfo(string format, params object[] args)
        {
            Log("INFO", Format(format, args));
        }

        /// <summary>
        /// Returns the part of the stack trace below the frame of the given method, that is its callers.
        /// </summary>
        internal static string StackTraceBefore(MethodBase method, string stackTrace)
        {
            if (method == null || method.DeclaringType == null || stackTrace == null)
            {
                return stackTrace;
            }
            string frame = method.DeclaringType.FullName.Replace('+', '.') + "." + method.Name + "(";
            int index = stackTrace.IndexOf(frame, StringComparison.Ordinal);
            if (index < 0)
            {
                return stackTrace;
            }
            int lineEnd = stackTrace.IndexOf('\n', index);
            return lineEnd < 0 ? string.Empty : stackTrace.Substring(lineEnd + 1);
        }

        #endregion

        #region API, locking and performance entries

        internal static void BeginApi(object instance, MethodBase method, params object[] args)
        {
            string text = ">> " + MethodName(method) + "(" + ArgsToString(args) + ")";
            if (instance != null)
            {
                text += " on " + RfcUtilities.RobustToString(instance);
            }
            WriteEntry(text);
        }

        internal static void EndApi(MethodBase method)
        {
            WriteEntry("<< " + MethodName(method));
        }

        internal static void EndApi(MethodBase method, Exception e)
        {
            WriteEntry("<< " + MethodName(method) + " throws " + (e == null ? "null" : e.GetType().Name + ": " + e.Message));
        }

        internal static void EndApi(MethodBase method, object result)
        {
            WriteEntry("<< " + MethodName(method) + " returns " + RfcUtilities.RobustToString(result));
        }

        internal static void LockRequestEntry(MethodBase method, object lockObject)
        {
            lockRequestTimestamp = Stopwatch.GetTimestamp();
            WriteEntry("LOCK request " + LockName(lockObject) + " in " + MethodName(method));
        }

        internal static void BeginLockingEntry(MethodBase method, object lockObject)
        {
            string name = LockName(lockObject) + " in " + MethodName(method);
            string waited = lockRequestTimestamp != 0 ? " after " + Milliseconds(lockRequestTimestamp) : string.Empty;
            lockRequestTimestamp = 0;
            if (lockEntries == null)
            {
                lockEntries = new Stack<KeyValuePair<string, long>>();
            }
            lockEntries.Push(new KeyValuePair<string, long>(name, Stopwatch.GetTimestamp()));
            WriteEntry("LOCK acquired " + name + waited);
        }

        internal static void EndLockingEntry()
        {
            if (lockEntries == null || lockEntries.Count == 0)
            {
                WriteEntry("LOCK released");
                return;
            }
            KeyValuePair<string, long> entry = lockEntries.Pop();
            WriteEntry("LOCK released " + entry.Key + " after " + Milliseconds(entry.Value));
        }

        internal static void BeginPerformanceEntry(string text)
        {
            if (performanceEntries == null)
            {
                performanceEntries = new Stack<KeyValuePair<string, long>>();
            }
            performanceEntries.Push(new KeyValuePair<string, long>(text, Stopwatch.GetTimestamp()));
            WriteEntry("PERF begin " + text);
        }

        internal static void EndPerformanceEntry()
        {
            if (performanceEntries == null || performanceEntries.Count == 0)
            {
                WriteEntry("PERF end");
                return;
            }
            KeyValuePair<string, long> entry = performanceEntries.Pop();
            WriteEntry("PERF end " + entry.Key + ": " + Milliseconds(entry.Value));
        }

        #endregion
    }
}
