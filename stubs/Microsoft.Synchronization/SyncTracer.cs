// Stand-in of the sync framework's tracer and provisioning exceptions, for the provisioning library (003).
using System;
using System.Diagnostics;
using System.Globalization;

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// Writes trace messages through System.Diagnostics.Trace. The level comes from the switch
    /// "SyncTracer" in the application's configuration (0 off, 1 error, 2 warning, 3 info, 4
    /// verbose); it is off when not configured.
    /// </summary>
    public static class SyncTracer
    {
        private static readonly TraceSwitch traceSwitch = new TraceSwitch("SyncTracer", "Sync provisioning and provider trace", "0");

        public static bool IsInfoEnabled()
        {
            return traceSwitch.TraceInfo;
        }

        public static void Error(string format, params object[] args)
        {
            if (traceSwitch.TraceError)
                Write(0, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            if (traceSwitch.TraceInfo)
                Write(0, format, args);
        }

        public static void Info(int indentLevel, string format, params object[] args)
        {
            if (traceSwitch.TraceInfo)
                Write(indentLevel, format, args);
        }

        public static void Verbose(string format, params object[] args)
        {
            if (traceSwitch.TraceVerbose)
                Write(0, format, args);
        }

        private static void Write(int indentLevel, string format, object[] args)
        {
            // A message given without arguments is written as it is, braces and all.
            string message = (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            Trace.WriteLine(new string(' ', 4 * indentLevel) + message, "SyncTracer");
        }
    }

    public class DbProvisioningException : Exception
    {
        public DbProvisioningException(string message)
            : base(message)
        {
        }

        public DbProvisioningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The database holds no sync configuration.
    /// </summary>
    public class DbNotProvisionedException : Exception
    {
        public DbNotProvisionedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The provisioned schema's version is not the runtime's.
    /// </summary>
    public class DbVersionException : Exception
    {
        public DbVersionException(string message)
            : base(message)
        {
        }
    }
}
