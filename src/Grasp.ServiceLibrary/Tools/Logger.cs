using System.Diagnostics;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>The log of the AJAX page: written to the trace (the host shows its listeners' output).</summary>
    public static class Logger
    {
        public static void log(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void error(string message)
        {
            Trace.TraceError(message);
        }
    }
}
