/*
 * Drives an ahead-of-time native compile of selected .NET methods from the command line.
 * BclOptions collects settings and splits methods and types into groups, and BclApp turns those
 * groups into library requests, compiles and links them, and can rewrite the input assemblies to
 * call the result. Control runs GetMethodsToCompile, then CompileAndLink, then
 * ProducePatchedAssemblies; the last needs the library names and exported functions that
 * CompileAndLink writes into each MethodGroup. Assemblies are read through one Cecil resolver and
 * a path-keyed cache held by BclApp, so lookups share the same AssemblyDefinition instances. Link
 * names and cache folders both come from a truncated SHA-256 hash, and a cache hit copies stored
 * outputs instead of compiling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Burst.Backend;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Diagnostics;
using Burst.Compiler.IL.Helpers;
using Burst.Options;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OptionSet = Burst.Options.OptionSet;
using OptionUtil = Burst.Options.OptionUtil;

namespace Burst.Bcl
{
    /// <summary>
    /// Raised by BclApp when a requested type or method can't be found among the given assemblies
    /// or assembly folders.
    /// </summary>
    internal class BclAppException : Exception
    {
        public BclAppException(string message) : base(message)
        {
        }

        public BclAppException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Command-line options for one run; the same class also serves as the snapshot of one method
    /// group, which is why Clone and PushGroup copy and reset its lists.
    /// </summary>
    public class BclOptions : AotCompilerOptions
    {
        /// <summary>
        /// Set only on snapshots made by PushGroup; DumpTo uses it to write a group marker and to
        /// skip the settings shared by the whole run.
        /// </summary>
        private bool isGroup;

        public BclOptions()
        {
            Methods = new List<string>();
            AssemblyFolders = new List<string>();
            RootAssemblies = new List<string>();
            Assemblies = new List<string>();
            Types = new List<string>();
            Groups = new List<BclOptions>();
            PdbSearchPaths = new List<string>();
            ChunkSize = 3;
        }

        public List<string> Methods { get; private set; }

        public List<string> AssemblyFolders { get; private set; }

        public List<string> RootAssemblies { get; private set; }

        public List<string> Types { get; private set; }

        public List<string> Assemblies { get; private set; }

        public List<string> PdbSearchPaths { get; private set; }

        public List<BclOptions> Groups { get; private set; }

        /// <summary>
        /// When true, GetMethodsToCompile follows the assembly references of the root assemblies,
        /// breadth first, and scans those assemblies as well.
        /// </summary>
        public bool IncludeRootAssemblyReferences { get; set; } = true;

        // Assembly Output Folder, if specified will produce patched managed assemblies and put them in this location.
        public string PatchedAssembliesOutputFolder { get; private set; }

        // Conditionally patch dllimports to point to another dll name instead of the original
        public string PinvokeNameToPatch { get; private set; }

        public bool OnlyStaticMethods { get; private set; }

        public bool Verbose { get; set; }

        public bool ValidateExternalToolChain { get; set; }

        public bool Warmup { get; set; }

        public bool LogTimings { get; set; }

        /// <summary>
        /// Methods per compile chunk; CompileAndLink splits each request into chunks of this size
        /// and also derives its thread count from it.
        /// </summary>
        public int ChunkSize
        {
            get => _chunkSize;
            set => _chunkSize = value;
        }

        public string MethodPrefix { get; private set; } = "";

        public bool EnableGuardAsserts { get; set; }

        public bool OnlyListMethods { get; set; }

        /// <summary>
        /// GetMethodsToCompile looks for a method of this name on each job producer type to build
        /// job entries.
        /// </summary>
        public string ExecuteMethodNameToFind { get; set; } = "Execute";

        /// <summary>
        /// When false and no group has any method, GetMethodsToCompile returns no requests and
        /// nothing is built.
        /// </summary>
        public bool AlwaysCreateOutput { get; set; } = true;

        public BclOutputMode OutputMode { get; set; }

        /// <summary>
        /// When set, CompileAndLink stores outputs under a hashed subfolder here and copies them
        /// back on a later run with the same key.
        /// </summary>
        public string CacheDirectory { get; set; }

        private int _chunkSize;

        /// <summary>
        /// Each list is copied so a group snapshot and the live options can change independently;
        /// Groups starts empty in the copy, so groups never nest.
        /// </summary>
        public override NativeCompilerOptions Clone()
        {
            var options = (BclOptions) base.Clone();
            options.Methods = new List<string>(Methods);
            options.AssemblyFolders = new List<string>(AssemblyFolders);
            options.RootAssemblies = new List<string>(RootAssemblies);
            options.Types = new List<string>(Types);
            options.Assemblies = new List<string>(Assemblies);
            options.PdbSearchPaths = new List<string>(PdbSearchPaths);
            options.Groups = new List<BclOptions>();
            return options;
        }

        public override void ConfigureOption(OptionSet options)
        {
            base.ConfigureOption(options);

            // Every list option splits its value on ';' and appends, so repeating an option and
            // listing several values in one give the same result.
            options.Add("assembly-folder=", "Assembly folders (separated by ; or multiple options)", s => AssemblyFolders.AddRange(OptionUtil.ParseSeparated("assembly-folder=", s, ";")));
            options.Add("method=", "Full methodname with optional hash (separated by --)", s => Methods.AddRange(OptionUtil.ParseSeparated("method=", s, ";")));
            options.Add("type=", "A type to decompile all static public methods from. A hash will be generated for each method", s => Types.AddRange(OptionUtil.ParseSeparated("type=", s, ";")));
            options.Add("assembly=", "An assembly path to look for the type", s => Assemblies.AddRange(OptionUtil.ParseSeparated("assembly=", s, ";")));
            options.Add("group", "Start a new group of methods", s => PushGroup());
            options.Add("verbose", "Display methods being compiled. Default: false", s => Verbose = true);
            options.Add("root-assembly=", "Root assembly for finding compile target methods", s => RootAssemblies.AddRange(OptionUtil.ParseSeparated("root-assembly=", s, ";")));
            // Boolean.Parse accepts only true or false, case-insensitively, and throws on anything
            // else.
            options.Add("include-root-assembly-references=", $"Recursively scan root assembly references for target methods. If this is false, only target methods from the root assembly will be compiled. Default is {IncludeRootAssemblyReferences}", s => IncludeRootAssemblyReferences = Boolean.Parse(s));
            options.Add("validate-external-tool-chain", "Don't attempt to build anything, just check that the current target and host are correctly configured for linking", s => ValidateExternalToolChain = true);
            options.Add("patch-assemblies-into=", "Produce patched managed assemblies and put them in this folder", s => PatchedAssembliesOutputFolder = s);
            options.Add("pinvoke-name=", "Patch assemblies with pinvokes to this name", s => PinvokeNameToPatch = s);
            options.Add("only-static-methods", "Compile only static methods and not Execute methods of job producer interfaces", s => OnlyStaticMethods = true);
            options.Add("method-prefix=", "Add a prefix to the names of generated methods", s => MethodPrefix = s);
            options.Add("chunk-size=", $"Number of methods to compile per threads working concurrently. Default is {ChunkSize}", s =>
            {
                // A value that doesn't parse leaves _chunkSize at 0, and anything below 1 is
                // raised to 1: "abc" and "-4" both give 1, while "8" gives 8.
                int.TryParse(s, out _chunkSize);
                if (_chunkSize < 1) _chunkSize = 1;
            });

            options.Add("log-timings", $"Log timings. Default {LogTimings}", s => { LogTimings = true; });
            options.Add("enable-guard", $"Enable guard asserts. Default {EnableGuardAsserts}", s =>
            {
                EnableGuardAsserts = true;
                // The guard flag is set before Guard.Initialize runs, so initialization sees it.
                Guard.EnableOnReleaseBuild = EnableGuardAsserts; Guard.Initialize();
            });
            options.Add("execute-method-name=", "Name of Execute method. Used in DOTS Runtime, where an extra wrapper Execute method is generated.", s => ExecuteMethodNameToFind = s);
            options.Add("print-monopinvokecallbackmissing-message", $"Print a warning if a compiled function pointer is missing MonoPInvokeCallbackAttribute (needed for IL2CPP). Default: false", s => PrintMessageOnMonoPInvokeAttributeMissing = true);
            options.Add("output-mode=", $"Output mode <{OptionUtil.EnumToString<BclOutputMode>()}> Default: {OutputMode}", s => OutputMode = OptionUtil.ParseEnum<BclOutputMode>("output-mode=", s));
            options.Add("always-create-output=", $"Always create output library. If this is false and no target methods are found, no output library will be created. Default {AlwaysCreateOutput}", s => AlwaysCreateOutput = Boolean.Parse(s));
            options.Add("cache-directory=", $"Cache directory. Default {CacheDirectory}", s => CacheDirectory = s);
            options.Add("only-list-methods", $"Only list the methods to compile. Outputs like 'assembly.dll, method'. Default {OnlyListMethods}", s => OnlyListMethods = true);
            options.Add("pdb-search-paths=","A semicolon seperated list of paths to search for pdbs, in addition to the same folder as the assembly.", s => PdbSearchPaths.AddRange(OptionUtil.ParseSeparated("pdb-search-paths=", s, ";")));
            options.Add("warmup", $"Run a warmup pass of the compile to amortize the cost of the JIT Compile. Default {Warmup}", s => Warmup = true);
        }

        /// <summary>
        /// Moves the methods and types gathered so far into a new group snapshot that also freezes
        /// the other current settings, then clears them for the next group; with no methods and no
        /// types, no group is made.
        /// </summary>
        public void PushGroup()
        {
            if (Methods.Count == 0 && Types.Count == 0)
                return;
            var group = (BclOptions) Clone();
            group.isGroup = true;
            Groups.Add(group);
            Methods.Clear();
            Types.Clear();
            // The reset comes after the clone, so the snapshot keeps the optimization settings the
            // group was parsed with.
            ResetOptimizations();
        }

        /// <summary>
        /// Writes the settings back out as command-line options. A group writes a --group marker,
        /// the base options and its own methods and types. Shared settings and the groups are
        /// written only at top level.
        /// </summary>
        public override void DumpTo(TextWriter debugWriter)
        {
            // CompileAndLink writes this output into its cache key, so any setting written here
            // changes the key, while defaults that are left unwritten don't.
            if (isGroup) debugWriter.WriteLine("--group");
            base.DumpTo(debugWriter);
            foreach (var method in Methods)
            {
                debugWriter.WriteLine("--method=" + method);
            }

            foreach (var type in Types)
            {
                debugWriter.WriteLine("--type=" + type);
            }

            // A group snapshot's copies of the shared settings aren't written, so a group's output
            // holds only its marker, base options, methods and types.
            if (!isGroup)
            {
                foreach (var rootAssembly in RootAssemblies)
                {
                    debugWriter.WriteLine("--root-assembly=" + rootAssembly);
                }

                if (!IncludeRootAssemblyReferences)
                {
                    debugWriter.WriteLine("--include-root-assembly-references=false");
                }

                foreach (var assemblyFolder in AssemblyFolders)
                {
                    debugWriter.WriteLine("--assembly-folder=" + assemblyFolder);
                }

                foreach (var assemblyPath in Assemblies)
                {
                    debugWriter.WriteLine("--assembly=" + assemblyPath);
                }

                foreach (var pdbSearchPath in PdbSearchPaths)
                {
                    debugWriter.WriteLine("--pdb-search-paths=" + pdbSearchPath);
                }

                if (!String.IsNullOrEmpty(PatchedAssembliesOutputFolder))
                {
                    debugWriter.WriteLine("--patch-assemblies-into=" + PatchedAssembliesOutputFolder);
                }

                if (!String.IsNullOrEmpty(PinvokeNameToPatch))
                {
                    debugWriter.WriteLine("--pinvoke-name=" + PinvokeNameToPatch);
                }

                if (Verbose)
                {
                    debugWriter.WriteLine("--verbose");
                }
                if (ValidateExternalToolChain)
                {
                    debugWriter.WriteLine("--validate-external-tool-chain");
                }
                if (OnlyStaticMethods)
                {
                    debugWriter.WriteLine("--only-static-methods");
                }

                if (MethodPrefix != "")
                {
                    debugWriter.WriteLine("--method-prefix=" + MethodPrefix);
                }

                if (ExecuteMethodNameToFind != "Execute")
                {
                    debugWriter.WriteLine("--execute-method-name=" + ExecuteMethodNameToFind);
                }

                // Only non-SingleLibrary modes are written.
                if (OutputMode != BclOutputMode.SingleLibrary)
                {
                    debugWriter.WriteLine($"--output-mode={OutputMode}");
                }

                if (!AlwaysCreateOutput)
                {
                    debugWriter.WriteLine($"--always-create-output={AlwaysCreateOutput}");
                }

                if (CacheDirectory != null)
                {
                    debugWriter.WriteLine("--cache-directory=" + CacheDirectory);
                }

                // Each group writes its own --group line first, so the groups follow the shared
                // settings in the output.
                foreach (var group in Groups)
                {
                    group.DumpTo(debugWriter);
                }
            }
        }
    }

    /// <summary>
    /// Overall outcome of CompileAndLink: the thread cap it used and one entry per library request,
    /// in request order.
    /// </summary>
    public sealed class BclResult
    {
        public readonly int UsedThreads;
        public readonly List<BclLibraryResult> LibraryResults = new List<BclLibraryResult>();

        public BclResult(int usedThreads)
        {
            UsedThreads = usedThreads;
        }
    }

    /// <summary>
    /// Outputs and timings of one library request; for a cache hit the compile and link spans are
    /// zero and Timings is null.
    /// </summary>
    public sealed class BclLibraryResult
    {
        public readonly BclApp.LibraryCompilationRequest LibraryCompilationRequest;
        public readonly IReadOnlyList<AotLinkOutput> Outputs;

        public readonly TimeSpan CompileAndWrite;
        public readonly TimeSpan Link;
        public readonly TimeSpan Total;

        public readonly bool FromCache;
        public readonly NativeCompilerTimings Timings;

        public BclLibraryResult(BclApp.LibraryCompilationRequest libraryCompilationRequest, List<AotLinkOutput> outputs, TimeSpan compileAndWrite, TimeSpan link, TimeSpan total, bool fromCache, NativeCompilerTimings timings = null)
        {
            LibraryCompilationRequest = libraryCompilationRequest;
            Outputs = outputs;

            CompileAndWrite = compileAndWrite;
            Link = link;
            Total = total;

            FromCache = fromCache;
            Timings = timings;
        }

        public string GetFormattedTimings()
        {
            // Milliseconds rounded to one decimal place: 1.23456 s becomes 1234.6.
            Func<TimeSpan, double> toMs = time => Math.Round(time.TotalSeconds * 1000, 1);

            var header = $"{nameof(CompileAndWrite)}: {toMs(CompileAndWrite),27:0.0}ms" + "\r\n" +
                         $"{nameof(Link)}:            {toMs(Link),27:0.0}ms" + "\r\n" +
                         $"{nameof(Total)}:           {toMs(Total),27:0.0}ms" + "\r\n";

            // Concatenation uses the string form of Timings; when Timings is null, as for cache
            // hits, only the three header lines are returned.
            return header + Timings;
        }
    }

    /// <summary>
    /// Picks the methods to compile out of the assemblies, has them compiled and linked, and patches the
    /// assemblies to call the native code.
    /// </summary>
    public class BclApp
    {
        /// <summary>
        /// Warning sent through the options' diagnostic callback when a [BurstCompile] method lacks
        /// MonoPInvokeCallbackAttribute and the print option is on.
        /// </summary>
        private static readonly DiagnosticDescriptor MissingMonoPInvokeCallback = new DiagnosticDescriptor("BCL0001", LogMessageType.Warning);

        private readonly BclOptions _options;
        private readonly AssemblyResolver _resolver = new AssemblyResolver();
        /// <summary>
        /// Keyed by full path and filled by ReadAssembly, so each input file is read once per
        /// BclApp.
        /// </summary>
        private readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();

        public BclApp(BclOptions options)
        {
            _options = options;
            // The resolver searches every folder of every group plus the top-level ones, each
            // once; ReadAssembly later adds the folder of each assembly it reads.
            foreach (var folder in options.Groups.SelectMany(g => g.AssemblyFolders).Concat(options.AssemblyFolders).Distinct())
            {
                _resolver.AddSearchDirectory(folder);
            }
        }

        public void ValidateExternalToolChain()
        {
            AotLinker.ValidateToolChain(_options);
        }

        public string DetermineLLVMBackend()
        {
            return Backends.RequiredBy(_options.Platform);
        }

        /// <summary>
        /// Builds one MethodGroup per group, or a single group from the top-level options, and
        /// fills it from --type, --method and root assembly scanning. It then packages the groups
        /// as library requests according to the output mode.
        /// </summary>
        public List<LibraryCompilationRequest> GetMethodsToCompile()
        {
            var groups = (_options.Groups.Count > 0 ? _options.Groups : new List<BclOptions> { _options }).Select(o => new MethodGroup(o)).ToList();
            foreach (var group in groups)
            {
                var options = group.Options;
                foreach (var typeName in options.Types)
                {
                    // The first type with that full name, across the group's assemblies in option
                    // order, wins; reads are cached, so repeating this for each type doesn't
                    // reload files.
                    var type = options.Assemblies.Select(ReadAssembly).SelectMany(a => a.MainModule.GetTypes()).FirstOrDefault(t => t.FullName == typeName)
                               ?? throw new BclAppException($"Type `{typeName}` not found in assemblies: {string.Join(";", options.Assemblies)}");
                    // Only public static methods that aren't constructors are taken, each with a
                    // generated link name.
                    foreach (var method in type.Methods.Where(m => m.IsPublic && m.IsStatic && !m.IsConstructor))
                    {
                        group.Add(method, null, null);
                    }
                }

                if (options.Methods.Count == 0) continue;
                var candidates = new Dictionary<string, (MethodReference Method, TypeReference Type)>();
                // The top-level *.dll files of each assembly folder are read, and every method of
                // every type, followed by the module's job entries, becomes a candidate keyed by
                // its encoded, fully resolved signature.
                foreach (var module in options.AssemblyFolders.SelectMany(f => Directory.GetFiles(f, "*.dll")).Select(ReadAssembly).Select(a => a.MainModule))
                {
                    foreach (var candidate in module.GetTypes().SelectMany(t => t.Methods).Select(m => ((MethodReference) m, (TypeReference) null)).Concat(FindJobEntries(module, options.ExecuteMethodNameToFind)))
                    {
                        // TryAdd keeps the first candidate for a key, so when the same signature
                        // appears in several files the first one read wins.
                        candidates.TryAdd(CecilInterop.EncodeMethodToString(FullyResolve(candidate.Item1)), candidate);
                    }
                }

                foreach (var methodName in options.Methods)
                {
                    // Name[--Hash]: the hash, even an empty one, becomes the link name.
                    var separator = methodName.IndexOf("--", StringComparison.Ordinal);
                    // The first "--" splits the text: "Ns.T.M--abc" gives the name Ns.T.M and the
                    // link name abc, "Ns.T.M--" gives an empty link name, and "Ns.T.M" gets a
                    // generated one. The name must match the encoded candidate key exactly.
                    var name = separator < 0 ? methodName : methodName.Substring(0, separator);
                    if (!candidates.TryGetValue(name, out var found))
                    {
                        throw new BclAppException($"Method `{name}` not found in assembly folders: {string.Join(";", options.AssemblyFolders)}");
                    }

                    group.Add(found.Method, found.Type, separator < 0 ? null : methodName.Substring(separator + 2));
                }
            }

            if (_options.RootAssemblies.Count > 0)
            {
                // A group holding the top-level options exists only when there were no --group
                // sections; otherwise root methods go into a new group that uses the top-level
                // options.
                var rootGroup = groups.FirstOrDefault(g => g.Options == _options);
                if (rootGroup == null)
                {
                    rootGroup = new MethodGroup(_options);
                    groups.Add(rootGroup);
                }

                // Breadth-first walk over the root assemblies and, if enabled, their references;
                // scanned holds assembly full names, so each assembly is scanned once even when
                // references repeat or form cycles.
                var scanned = new HashSet<string>();
                var pending = new Queue<AssemblyDefinition>(_options.RootAssemblies.Select(ReadAssembly));
                while (pending.Count > 0)
                {
                    var assembly = pending.Dequeue();
                    if (!scanned.Add(assembly.FullName)) continue;
                    foreach (var module in assembly.Modules)
                    {
                        // Attributes are matched by simple name, so a BurstCompileAttribute from
                        // any namespace counts; only static methods qualify.
                        foreach (var method in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.IsStatic && HasAttribute(m, "BurstCompileAttribute")))
                        {
                            if (_options.PrintMessageOnMonoPInvokeAttributeMissing && !HasAttribute(method, "MonoPInvokeCallbackAttribute"))
                            {
                                _options.DynamicDiagnostic?.Invoke(new DiagnosticMessage(MissingMonoPInvokeCallback, method, $"The function `{method.FullName}` is missing MonoPInvokeCallbackAttribute"));
                            }

                            rootGroup.Add(method, null, null);
                        }

                        if (!_options.OnlyStaticMethods)
                        {
                            // Job entries come from [BurstCompile] structs whose interfaces name a
                            // producer type; --only-static-methods skips them.
                            foreach (var (method, job) in FindJobEntries(module, _options.ExecuteMethodNameToFind))
                            {
                                rootGroup.Add(method, job, null);
                            }
                        }

                        if (!_options.IncludeRootAssemblyReferences) continue;
                        foreach (var reference in module.AssemblyReferences)
                        {
                            try
                            {
                                // Resolved assemblies are queued without a check; duplicates are
                                // dropped by the scanned set when they are dequeued.
                                pending.Enqueue(_resolver.Resolve(reference));
                            }
                            catch (AssemblyResolutionException)
                            {
                                // A reference that can't be found holds nothing to compile here.
                            }
                        }
                    }
                }
            }

            // With no methods in any group and --always-create-output=false, the empty list means
            // CompileAndLink builds nothing.
            if (groups.All(g => g.Methods.Count == 0) && !_options.AlwaysCreateOutput)
            {
                return new List<LibraryCompilationRequest>();
            }

            if (_options.OutputMode == BclOutputMode.LibraryPerJob)
            {
                // LibraryPerJob makes one request per method, each with a one-method copy of its
                // group and the suffix "_" plus its link name, such as "_abc"; with no methods
                // this yields no requests even when output is always to be created.
                return groups.SelectMany(g => g.Methods.Select(m =>
                {
                    var group = new MethodGroup(g.Options);
                    group.Methods.Add(m);
                    return new LibraryCompilationRequest("_" + m.LinkName, new List<MethodGroup> { group });
                })).ToList();
            }

            // Otherwise all groups go into a single library with an empty suffix, even when every
            // group is empty.
            return new List<LibraryCompilationRequest> { new LibraryCompilationRequest("", groups) };
        }

        /// <summary>
        /// A method of a generic instance type comes back with the type's generic parameters replaced by its
        /// arguments in the return and parameter types; any other method comes back as it is.
        /// </summary>
        public static MethodReference FullyResolve(MethodReference method)
        {
            if (!(method.DeclaringType is GenericInstanceType instance)) return method;
            // Example: `T Get(ref T x)` declared on `Box<int>` becomes `int Get(ref int x)` on
            // Box<int>; the this and calling-convention flags are copied so the encoded signature
            // keeps the original's shape.
            var resolved = new MethodReference(method.Name, ReplaceGenericParameters(method.ReturnType, instance), instance)
            {
                HasThis = method.HasThis,
                ExplicitThis = method.ExplicitThis,
                CallingConvention = method.CallingConvention,
            };
            foreach (var parameter in method.Parameters)
            {
                resolved.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, ReplaceGenericParameters(parameter.ParameterType, instance)));
            }

            return resolved;
        }

        /// <summary>
        /// Compiles each request into object files in parallel chunks, then links them into the
        /// library or, under --no-link, joins them, and records timings; a matching cache folder
        /// replaces all of that with copies. Requests run one after another, and only the chunks
        /// within one request run in parallel.
        /// </summary>
        public BclResult CompileAndLink(List<LibraryCompilationRequest> requests)
        {
            var chunkSize = _options.ChunkSize;
            // Thread cap: the largest chunk count of any request, limited to the processor count
            // and at least 1. With chunk size 3 and requests of 7 and 2 methods, the chunk counts
            // are 3 and 1, giving 3 threads on an 8-core machine; no requests, or no methods, give
            // 1.
            var mostChunks = requests.Select(r => (r.MethodGroups.Sum(g => g.Methods.Count) + chunkSize - 1) / chunkSize).DefaultIfEmpty(1).Max();
            var result = new BclResult(Math.Max(1, Math.Min(Environment.ProcessorCount, mostChunks)));
            foreach (var request in requests)
            {
                var total = Stopwatch.StartNew();
                var libraryPath = _options.GetObjectOutputPath(request.NameSuffix);
                foreach (var group in request.MethodGroups)
                {
                    // All groups of a request share this library name and list their methods as
                    // exports; ProducePatchedAssemblies reads both later, also after a cache hit.
                    group.LibraryName = Path.GetFileNameWithoutExtension(libraryPath);
                    group.ExportedFunctions.AddRange(group.Methods.Select(m => new ExportedFunction(m.MethodReference, m.LinkName)));
                }

                string cacheFolder = null;
                if (_options.CacheDirectory != null)
                {
                    // The key joins each group's DumpTo output with each method's encoded
                    // signature, link name and module Mvid, so changed options, changed link names
                    // or a rebuilt input assembly lead to a different folder.
                    var key = new StringWriter();
                    foreach (var group in request.MethodGroups)
                    {
                        group.Options.DumpTo(key);
                        foreach (var method in group.Methods)
                        {
                            key.WriteLine($"{CecilInterop.EncodeMethodToString(FullyResolve(method.MethodReference))} {method.LinkName} {method.MethodReference.Module.Mvid}");
                        }
                    }

                    cacheFolder = Path.Combine(_options.CacheDirectory, Hash(key.ToString()));
                    if (Directory.Exists(cacheFolder))
                    {
                        // Every cached file is copied beside the library path, under the library's
                        // name with the cached file's own extension; sorting on a false-first key
                        // puts the file with the library's extension first in Outputs.
                        var cached = Directory.GetFiles(cacheFolder).OrderBy(f => Path.GetExtension(f) != Path.GetExtension(libraryPath))
                            .Select(f => new AotLinkOutput(CopyFile(f, Path.ChangeExtension(libraryPath, Path.GetExtension(f))))).ToList();
                        result.LibraryResults.Add(new BclLibraryResult(request, cached, TimeSpan.Zero, TimeSpan.Zero, total.Elapsed, true));
                        continue;
                    }
                }

                // Cecil's lookups are made here, on one thread; the chunks then compile in parallel.
                var functions = request.MethodGroups.SelectMany(g => g.Methods.Select(m => (FullyResolve(m.MethodReference), m.MethodReference.Resolve(), m.LinkName, g.Options.FloatPrecision))).ToList();
                // Chunk keeps the order: 7 functions with chunk size 3 become chunks of 3, 3 and
                // 1, written to 0.o, 1.o and 2.o in a fresh temporary folder.
                var chunks = functions.Chunk(chunkSize).ToList();
                var timings = new NativeCompilerTimings();
                var objectFolder = Directory.CreateTempSubdirectory("bcl").FullName;
                var objects = chunks.Select((_, i) => Path.Combine(objectFolder, i + ".o")).ToList();
                try
                {
                    // Every chunk receives the same timings object, and the parallelism is capped
                    // at the thread count computed above.
                    Parallel.For(0, chunks.Count, new ParallelOptions { MaxDegreeOfParallelism = result.UsedThreads }, i => AotCompiler.Compile(_options, chunks[i], objects[i], timings));
                }
                catch (AggregateException e)
                {
                    // Only the first failure is rethrown, with its original stack trace, instead
                    // of the AggregateException wrapper.
                    ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
                }

                // The compile-and-write span includes building the cache key and chunking; the
                // link span is whatever remains of the total.
                var compileAndWrite = total.Elapsed;
                List<AotLinkOutput> outputs;
                if (_options.NoLink)
                {
                    // With --no-link the library file holds the lines of all object files joined
                    // in chunk order, and it is the only output.
                    File.WriteAllLines(libraryPath, objects.SelectMany(File.ReadLines));
                    outputs = new List<AotLinkOutput> { new AotLinkOutput(libraryPath) };
                }
                else
                {
                    outputs = AotLinker.Link(_options, objects, request.NameSuffix, timings);
                }

                // The temporary objects are removed once the outputs exist; the outputs are then
                // copied under the cache key, so the next identical request is a hit.
                Directory.Delete(objectFolder, true);
                if (cacheFolder != null)
                {
                    Directory.CreateDirectory(cacheFolder);
                    outputs.ForEach(o => CopyFile(o.Path, Path.Combine(cacheFolder, Path.GetFileName(o.Path))));
                }

                result.LibraryResults.Add(new BclLibraryResult(request, outputs, compileAndWrite, total.Elapsed - compileAndWrite, total.Elapsed, false, timings));
            }

            return result;
        }

        /// <summary>
        /// Gives each exported static non-generic method with a body a `static extern` twin imported from its
        /// library under its link name, and makes its body a call of the twin.
        /// </summary>
        public void ProducePatchedAssemblies(List<MethodGroup> groups)
        {
            var folder = _options.PatchedAssembliesOutputFolder;
            // Does nothing without --patch-assemblies-into. It must run after CompileAndLink,
            // which fills in LibraryName and ExportedFunctions.
            if (string.IsNullOrEmpty(folder)) return;
            var changed = new HashSet<AssemblyDefinition>();
            foreach (var group in groups)
            {
                foreach (var function in group.ExportedFunctions)
                {
                    // Job entries and other constructed references aren't MethodDefinitions and
                    // are skipped, as are instance methods, generic methods, methods of generic
                    // types and methods without a body.
                    if (!(function.Method is MethodDefinition method) || !method.IsStatic || method.HasGenericParameters || method.DeclaringType.HasGenericParameters || !method.HasBody) continue;
                    // When --pinvoke-name is set, it replaces the group's library name as the
                    // import module for every patched method.
                    var library = string.IsNullOrEmpty(_options.PinvokeNameToPatch) ? group.LibraryName : _options.PinvokeNameToPatch;
                    // An existing module reference with that name is reused, so the module holds
                    // one entry per library.
                    var moduleReference = method.Module.ModuleReferences.FirstOrDefault(m => m.Name == library);
                    if (moduleReference == null)
                    {
                        moduleReference = new ModuleReference(library);
                        method.Module.ModuleReferences.Add(moduleReference);
                    }

                    // Example: static int Add(int a, int b) gains a private static extern int
                    // Add_native(int a, int b) imported under its link name, and the body of Add
                    // becomes ldarg a, ldarg b, call Add_native, ret.
                    var twin = new MethodDefinition(method.Name + "_native", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.PInvokeImpl, method.ReturnType)
                    {
                        ImplAttributes = MethodImplAttributes.PreserveSig,
                        PInvokeInfo = new PInvokeInfo(PInvokeAttributes.CallConvWinapi, function.LinkName, moduleReference),
                    };
                    method.DeclaringType.Methods.Add(twin);
                    // A fresh body drops the old IL, locals and handlers before the forwarding
                    // call is emitted.
                    method.Body = new MethodBody(method);
                    var il = method.Body.GetILProcessor();
                    foreach (var parameter in method.Parameters)
                    {
                        twin.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
                        il.Emit(OpCodes.Ldarg, parameter);
                    }

                    il.Emit(OpCodes.Call, twin);
                    il.Emit(OpCodes.Ret);
                    // The set records each changed assembly once, however many of its methods were
                    // patched.
                    changed.Add(method.Module.Assembly);
                }
            }

            Directory.CreateDirectory(folder);
            foreach (var assembly in changed)
            {
                // Each changed assembly is written into the output folder under its main module's
                // file name.
                assembly.Write(Path.Combine(folder, Path.GetFileName(assembly.MainModule.FileName)));
            }
        }

        /// <summary>Reads an input assembly once, with its symbols when a pdb lies beside it or in a --pdb-search-paths folder.</summary>
        private AssemblyDefinition ReadAssembly(string path)
        {
            // Full paths form the cache key, so relative and absolute forms of one file map to the
            // same entry.
            path = Path.GetFullPath(path);
            if (_assemblies.TryGetValue(path, out var assembly)) return assembly;
            var folder = Path.GetDirectoryName(path);
            if (!_resolver.GetSearchDirectories().Contains(folder)) _resolver.AddSearchDirectory(folder);
            // The assembly's own folder is checked first, then each search path in order; for
            // Game.dll the first existing Game.pdb is used.
            var pdb = _options.PdbSearchPaths.Prepend(folder).Select(p => Path.Combine(p, Path.GetFileNameWithoutExtension(path) + ".pdb")).FirstOrDefault(File.Exists);
            assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters
            {
                AssemblyResolver = _resolver,
                ReadSymbols = pdb != null,
                SymbolStream = pdb != null ? File.OpenRead(pdb) : null,
            });
            // Registering lets the resolver return this instance when another assembly references
            // it, instead of reading the file again.
            _resolver.Register(assembly);
            _assemblies[path] = assembly;
            return assembly;
        }

        /// <summary>The entry `Producer&lt;Job&gt;.executeMethodName` of each [BurstCompile] struct whose interface names its producer.</summary>
        private static IEnumerable<(MethodReference Method, TypeReference Job)> FindJobEntries(ModuleDefinition module, string executeMethodName)
        {
            foreach (var job in module.GetTypes().Where(t => t.IsValueType && HasAttribute(t, "BurstCompileAttribute")))
            {
                // Only interfaces that resolve are searched; the producer is the type given as the
                // first constructor argument of a JobProducerTypeAttribute on the interface.
                foreach (var producerType in job.Interfaces.SelectMany(i => i.InterfaceType.Resolve()?.CustomAttributes ?? Enumerable.Empty<CustomAttribute>()).Where(a => a.AttributeType.Name == "JobProducerTypeAttribute"))
                {
                    var producer = ((TypeReference) producerType.ConstructorArguments[0].Value).Resolve();
                    var execute = producer?.Methods.FirstOrDefault(m => m.Name == executeMethodName);
                    if (execute == null) continue;
                    // The entry is the producer's method on Producer<Job>; its parameter types
                    // still use the producer's generic parameters, which FullyResolve later
                    // replaces with the job type.
                    var instance = new GenericInstanceType(module.ImportReference(producer));
                    instance.GenericArguments.Add(job);
                    var entry = new MethodReference(execute.Name, execute.ReturnType, instance) { HasThis = execute.HasThis };
                    foreach (var parameter in execute.Parameters)
                    {
                        entry.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
                    }

                    yield return (entry, job);
                }
            }
        }

        /// <summary>
        /// Replaces type-level generic parameters by position: with Producer&lt;MyJob&gt;, T
        /// becomes MyJob, ref T becomes ref MyJob, T* and T[,] keep their shape and rank, and
        /// List&lt;T&gt; becomes List&lt;MyJob&gt;. Method-level generic parameters and all other
        /// types come back unchanged.
        /// </summary>
        private static TypeReference ReplaceGenericParameters(TypeReference type, GenericInstanceType instance)
        {
            switch (type)
            {
                case GenericParameter parameter when parameter.Type == GenericParameterType.Type:
                    return instance.GenericArguments[parameter.Position];
                case ByReferenceType byReference:
                    return new ByReferenceType(ReplaceGenericParameters(byReference.ElementType, instance));
                case PointerType pointer:
                    return new PointerType(ReplaceGenericParameters(pointer.ElementType, instance));
                case ArrayType array:
                    return new ArrayType(ReplaceGenericParameters(array.ElementType, instance), array.Rank);
                case GenericInstanceType generic:
                    var replaced = new GenericInstanceType(generic.ElementType);
                    foreach (var argument in generic.GenericArguments)
                    {
                        replaced.GenericArguments.Add(ReplaceGenericParameters(argument, instance));
                    }

                    return replaced;
                default:
                    return type;
            }
        }

        /// <summary>
        /// Compares simple names only, so the namespace is ignored.
        /// </summary>
        private static bool HasAttribute(ICustomAttributeProvider provider, string name)
        {
            return provider.CustomAttributes.Any(a => a.AttributeType.Name == name);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, with the first 16 bytes written as 32 lowercase hex
        /// characters; used for both link names and cache folder names.
        /// </summary>
        private static string Hash(string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 16);
        }

        /// <summary>
        /// Overwrites any existing file and returns the destination path, so it can be used inside
        /// Select.
        /// </summary>
        private static string CopyFile(string from, string to)
        {
            File.Copy(from, to, true);
            return to;
        }

        /// <summary>
        /// Exposes Cecil's protected RegisterAssembly so ReadAssembly can add the assemblies it
        /// reads to the resolver's cache.
        /// </summary>
        private sealed class AssemblyResolver : DefaultAssemblyResolver
        {
            public void Register(AssemblyDefinition assembly)
            {
                RegisterAssembly(assembly);
            }
        }

        /// <summary>
        /// One output library: its groups, plus the suffix passed to the output path and to the
        /// linker, which is empty for a single library or "_" plus a link name per job.
        /// </summary>
        public sealed class LibraryCompilationRequest
        {
            public LibraryCompilationRequest(string nameSuffix, List<MethodGroup> methodGroups)
            {
                NameSuffix = nameSuffix;
                MethodGroups = methodGroups;
            }

            public string NameSuffix { get; }

            public List<MethodGroup> MethodGroups { get; }
        }

        /// <summary>
        /// Methods selected under one set of options; CompileAndLink adds the library name and the
        /// exports that ProducePatchedAssemblies uses.
        /// </summary>
        public sealed class MethodGroup
        {
            public MethodGroup(BclOptions options)
            {
                Options = options;
            }

            public BclOptions Options { get; }

            public List<MethodToCompile> Methods { get; } = new List<MethodToCompile>();

            public List<ExportedFunction> ExportedFunctions { get; } = new List<ExportedFunction>();

            /// <summary>The file name, without extension, of the library the group is compiled into.</summary>
            public string LibraryName { get; set; }

            /// <summary>The link name is the given hash, else the method prefix and a hash of the encoded method.</summary>
            public void Add(MethodReference method, TypeReference type, string linkName)
            {
                // Generated names depend only on the prefix and the fully resolved signature, so
                // the same method on the same instance type always gets the same name: with prefix
                // "p_" it is "p_" followed by 32 hex characters.
                Methods.Add(new MethodToCompile(method, type, linkName ?? Options.MethodPrefix + Hash(CecilInterop.EncodeMethodToString(FullyResolve(method)))));
            }
        }

        /// <summary>
        /// TypeReference is the job struct for job entries and null for plain static methods.
        /// </summary>
        public sealed class MethodToCompile
        {
            public MethodToCompile(MethodReference methodReference, TypeReference typeReference, string linkName)
            {
                MethodReference = methodReference;
                TypeReference = typeReference;
                LinkName = linkName;
            }

            public MethodReference MethodReference { get; }

            public TypeReference TypeReference { get; }

            public string LinkName { get; }
        }

        /// <summary>
        /// Method is the reference as it was selected, not the resolved one, so
        /// ProducePatchedAssemblies can tell definitions apart from constructed job entries.
        /// </summary>
        public sealed class ExportedFunction
        {
            public ExportedFunction(MethodReference method, string linkName)
            {
                Method = method;
                LinkName = linkName;
            }

            public MethodReference Method { get; }

            public string LinkName { get; }
        }
    }
}
