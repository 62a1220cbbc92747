// Stand-in for the ReflectionStudio.Core library, which no registry serves:
// only the two members PelneTra calls.
using System;
using System.Diagnostics;

namespace ReflectionStudio.Core
{
    public static class PathHelper
    {
        /// <summary>The folder the running program was started from.</summary>
        public static string ApplicationPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}

namespace ReflectionStudio.Core.Events
{
    public static class Tracer
    {
        /// <summary>Writes the message and the exception to the .NET trace.</summary>
        public static void Error(string message, Exception exception)
        {
            Trace.TraceError("{0}{1}{2}", message, Environment.NewLine, exception);
        }
    }
}
