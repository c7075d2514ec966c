// Stand-in for the compiler library's ahead-of-time compiler and linker, which can't be had here: no machine
// code can be made, so an object is a text file with one line per function and target, and a library joins them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Burst.Backend;
using Burst.Compiler.IL.Diagnostics;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil;
using Unity.Burst;

namespace Burst.Compiler.IL.Aot
{
    public sealed class AotLinkOutput
    {
        public AotLinkOutput(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public sealed class NativeCompilerTimings
    {
        private readonly Dictionary<string, TimeSpan> _phases = new Dictionary<string, TimeSpan>();

        public void Add(string phase, TimeSpan time)
        {
            lock (_phases) _phases[phase] = _phases.GetValueOrDefault(phase) + time;
        }

        public override string ToString()
        {
            lock (_phases) return string.Concat(_phases.Select(p => $"{p.Key + ":",-17}{p.Value.TotalMilliseconds,27:0.0}ms\r\n"));
        }
    }

    public static class AotCompiler
    {
        private static readonly DiagnosticDescriptor ManagedTypeInSignature = new DiagnosticDescriptor("AOT1001", LogMessageType.Error);

        /// <summary>
        /// Compiles functions (the method with its generic arguments resolved, and its definition) into one
        /// object; any error is reported, then aborts once the whole chunk has been seen.
        /// </summary>
        public static void Compile(AotCompilerOptions options, IEnumerable<(MethodReference Method, MethodDefinition Definition, string LinkName, FloatPrecision FloatPrecision)> functions, string objectPath, NativeCompilerTimings timings)
        {
            var clock = Stopwatch.StartNew();
            var errors = 0;
            var lines = new List<string>();
            foreach (var function in functions)
            {
                Guard.Assert(!string.IsNullOrEmpty(function.LinkName), "each function has a link name");
                var encoded = CecilInterop.EncodeMethodToString(function.Method);
                var managed = function.Method.Parameters.Select(p => p.ParameterType).Prepend(function.Method.ReturnType).FirstOrDefault(IsManaged);
                if (managed != null)
                {
                    errors++;
                    options.DynamicDiagnostic?.Invoke(new DiagnosticMessage(ManagedTypeInSignature, function.Definition, $"The managed type `{managed.FullName}` in the signature of `{encoded}` is not supported"));
                    continue;
                }

                if (options.Dump.HasFlag(NativeDumpFlags.IL) && function.Definition.HasBody)
                {
                    options.DynamicDump?.Invoke(NativeDumpFlags.IL, encoded + "\n" + string.Join("\n", function.Definition.Body.Instructions));
                }

                var location = options.Debug ? " " + DiagnosticMessage.GetLocation(function.Definition) : "";
                lines.AddRange(options.Targets.Select(target => $"{target} {function.LinkName} {function.FloatPrecision} {encoded}{location}"));
            }

            if (errors > 0)
            {
                throw new CompilerAbortException($"Compilation failed with {errors} errors");
            }

            File.WriteAllLines(objectPath, lines);
            timings.Add("Compile", clock.Elapsed);
        }

        private static bool IsManaged(TypeReference type)
        {
            while (type is ByReferenceType || type is RequiredModifierType || type is OptionalModifierType)
            {
                type = ((TypeSpecification) type).ElementType;
            }

            return !type.IsValueType && !type.IsPointer && type.MetadataType != MetadataType.Void;
        }
    }

    public static class AotLinker
    {
        private static readonly Dictionary<TargetPlatform, string[]> LinkedArchitectures = new Dictionary<TargetPlatform, string[]>
        {
            [TargetPlatform.Windows] = new[] { "x86", "x64", "arm64" },
            [TargetPlatform.macOS] = new[] { "x64", "arm64" },
            [TargetPlatform.Linux] = new[] { "x86", "x64", "arm32", "arm64" },
            [TargetPlatform.Android] = new[] { "x86", "x64", "arm32", "arm64" },
            [TargetPlatform.iOS] = new[] { "arm64" },
        };

        public static void ValidateToolChain(AotCompilerOptions options)
        {
            foreach (var target in options.Targets)
            {
                var architecture = target switch
                {
                    TargetCpu.X86_SSE2 or TargetCpu.X86_SSE4 => "x86",
                    TargetCpu.ARMV7A_NEON32 => "arm32",
                    TargetCpu.ARMV8A_AARCH64 => "arm64",
                    _ => "x64",
                };
                if (!LinkedArchitectures[options.Platform].Contains(architecture))
                {
                    throw new AotLinkerException($"The linker for platform {options.Platform} can't link target {target} ({architecture})");
                }
            }
        }

        /// <summary>Writes the library (a header line, then the objects' lines) and, when debug info goes apart, a .pdb.</summary>
        public static List<AotLinkOutput> Link(AotCompilerOptions options, IEnumerable<string> objectPaths, string suffix, NativeCompilerTimings timings)
        {
            var clock = Stopwatch.StartNew();
            ValidateToolChain(options);
            var library = options.GetObjectOutputPath(suffix);
            var lines = objectPaths.SelectMany(File.ReadLines).ToList();
            File.WriteAllLines(library, lines.Prepend($"library {options.Platform} {options.ObjectFormat} {options.BackendName} {string.Join(";", options.Targets)}"));
            var outputs = new List<AotLinkOutput> { new AotLinkOutput(library) };
            if (options.SeparateDebugInfo)
            {
                outputs.Add(new AotLinkOutput(Path.ChangeExtension(library, ".pdb")));
                File.WriteAllLines(outputs[1].Path, lines);
            }

            timings.Add("Link", clock.Elapsed);
            return outputs;
        }
    }
}
