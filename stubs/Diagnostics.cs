// Stand-in for the compiler library's diagnostics, guard and Cecil helpers, which can't be had here.
using System;
using System.Linq;
using Mono.Cecil;

namespace Burst.Compiler.IL
{
    public enum LogMessageType
    {
        Warning,
        Error,
    }

    public sealed class DiagnosticDescriptor
    {
        public DiagnosticDescriptor(string id, LogMessageType type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; }

        public LogMessageType Type { get; }
    }

    public sealed class DiagnosticMessage
    {
        /// <summary>The location is the method's first sequence point when its symbols were read, else its name.</summary>
        public DiagnosticMessage(DiagnosticDescriptor descriptor, MethodDefinition method, string text)
        {
            Descriptor = descriptor;
            Text = text;
            Location = GetLocation(method);
        }

        public static string GetLocation(MethodDefinition method)
        {
            var point = method.DebugInformation.SequencePoints.FirstOrDefault(s => !s.IsHidden);
            return point != null ? $"{point.Document.Url}({point.StartLine},{point.StartColumn})" : method.FullName;
        }

        public DiagnosticDescriptor Descriptor { get; }

        public string Text { get; }

        public string Location { get; }

        public override string ToString()
        {
            return $"{Location}: {Descriptor.Type.ToString().ToLowerInvariant()} {Descriptor.Id}: {Text}";
        }
    }

    public class CompilerAbortException : Exception
    {
        public CompilerAbortException(string message) : base(message)
        {
        }
    }
}

namespace Burst.Compiler.IL.Aot
{
    public class AotLinkerException : Exception
    {
        public AotLinkerException(string message) : base(message)
        {
        }
    }
}

namespace Burst.Compiler.IL.Diagnostics
{
    public static class Guard
    {
        private static bool _enabled;

        public static bool EnableOnReleaseBuild { get; set; }

        public static void Initialize()
        {
            _enabled = EnableOnReleaseBuild;
        }

        public static void Assert(bool condition, string message)
        {
            if (_enabled && !condition)
            {
                throw new InvalidOperationException("Assertion failed: " + message);
            }
        }
    }
}

namespace Burst.Compiler.IL.Helpers
{
    public static class CecilInterop
    {
        /// <summary>`DeclaringType.FullName::Name(parameter type full names)`, without spaces.</summary>
        public static string EncodeMethodToString(MethodReference method)
        {
            return (method.DeclaringType.FullName + "::" + method.Name + "(" + string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName)) + ")").Replace(" ", "");
        }
    }
}
