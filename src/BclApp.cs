using System;
using System.Collections.Generic;
using System.IO;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Diagnostics;
using Burst.Options;
using OptionSet = Burst.Options.OptionSet;
using OptionUtil = Burst.Options.OptionUtil;

namespace Burst.Bcl
{
    internal class BclAppException : Exception
    {
        public BclAppException(string message) : base(message)
        {
        }

        public BclAppException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class BclOptions : AotCompilerOptions
    {
        private bool isGroup;

        /// <summary>
        /// Lists start empty rather than null, so the option callbacks can AddRange into them
        /// without checks.
        /// </summary>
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

        public List<string> RootAssemblies { get; }

        public List<string> Types { get; private set; }

        public List<string> Assemblies { get; private set; }

        public List<string> PdbSearchPaths { get; private set; }

        public List<BclOptions> Groups { get; private set; }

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

        public int ChunkSize
        {
            get => _chunkSize;
            set => _chunkSize = value;
        }

        public string MethodPrefix { get; private set; } = "";

        public bool EnableGuardAsserts { get; set; }

        public bool OnlyListMethods { get; set; }

        public string ExecuteMethodNameToFind { get; set; } = "Execute";

        public bool AlwaysCreateOutput { get; set; } = true;

        public BclOutputMode OutputMode { get; set; }

        public string CacheDirectory { get; set; }

        private int _chunkSize;

        /// <summary>
        /// Copies the lists so later edits on either instance do not affect the other. Groups is
        /// not shared with the copy.
        /// </summary>
        public override NativeCompilerOptions Clone()
        {
            var options = (BclOptions) base.Clone();
            options.Methods = new List<string>(Methods);
            options.AssemblyFolders = new List<string>(AssemblyFolders);
            options.Types = new List<string>(Types);
            options.Assemblies = new List<string>(Assemblies);
            options.PdbSearchPaths = new List<string>(PdbSearchPaths);
            options.Groups = new List<BclOptions>();
            return options;
        }

        public override void ConfigureOption(OptionSet options)
        {
            base.ConfigureOption(options);

            // List options split on ';' and append to the list, so one option can take several
            // values and can also be repeated.
            options.Add("assembly-folder=", "Assembly folders (separated by ; or multiple options)", s => AssemblyFolders.AddRange(OptionUtil.ParseSeparated("assembly-folder=", s, ";")));
            options.Add("method=", "Full methodname with optional hash (separated by --)", s => Methods.AddRange(OptionUtil.ParseSeparated("method=", s, ";")));
            options.Add("type=", "A type to decompile all static public methods from. A hash will be generated for each method", s => Types.AddRange(OptionUtil.ParseSeparated("type=", s, ";")));
            options.Add("assembly=", "An assembly path to look for the type", s => Assemblies.AddRange(OptionUtil.ParseSeparated("assembly=", s, ";")));
            options.Add("group", "Start a new group of methods", s => PushGroup());
            options.Add("verbose", "Display methods being compiled. Default: false", s => Verbose = true);
            options.Add("root-assembly=", "Root assembly for finding compile target methods", s => RootAssemblies.AddRange(OptionUtil.ParseSeparated("root-assembly=", s, ";")));
            // Boolean.Parse accepts only "true" or "false", case-insensitive. Any other text
            // throws instead of falling back to the default.
            options.Add("include-root-assembly-references=", $"Recursively scan root assembly references for target methods. If this is false, only target methods from the root assembly will be compiled. Default is {IncludeRootAssemblyReferences}", s => IncludeRootAssemblyReferences = Boolean.Parse(s));
            options.Add("validate-external-tool-chain", "Don't attempt to build anything, just check that the current target and host are correctly configured for linking", s => ValidateExternalToolChain = true);
            options.Add("patch-assemblies-into=", "Produce patched managed assemblies and put them in this folder", s => PatchedAssembliesOutputFolder = s);
            options.Add("pinvoke-name=", "Patch assemblies with pinvokes to this name", s => PinvokeNameToPatch = s);
            options.Add("only-static-methods", "Compile only static methods and not Execute methods of job producer interfaces", s => OnlyStaticMethods = true);
            options.Add("method-prefix=", "Add a prefix to the names of generated methods", s => MethodPrefix = s);
            // Values that fail to parse leave _chunkSize at 0 from TryParse. The result is then
            // clamped to a minimum of 1, so "abc", "0" and "-5" all become 1.
            options.Add("chunk-size=", $"Number of methods to compile per threads working concurrently. Default is {ChunkSize}", s =>
            {
                int.TryParse(s, out _chunkSize);
                if (_chunkSize < 1) _chunkSize = 1;
            });

            options.Add("log-timings", $"Log timings. Default {LogTimings}", s => { LogTimings = true; });
            // Guard is static, so this applies to the whole process, not just to this options
            // instance or group.
            options.Add("enable-guard", $"Enable guard asserts. Default {EnableGuardAsserts}", s =>
            {
                EnableGuardAsserts = true;
                Guard.EnableOnReleaseBuild = EnableGuardAsserts; Guard.Initialize();
            });
            options.Add("execute-method-name=", "Name of Execute method. Used in DOTS Runtime, where an extra wrapper Execute method is generated.", s => ExecuteMethodNameToFind = s);
            options.Add("print-monopinvokecallbackmissing-message", $"Print a warning if a compiled function pointer is missing MonoPInvokeCallbackAttribute (needed for IL2CPP). Default: false", s => PrintMessageOnMonoPInvokeAttributeMissing = true);
            options.Add("output-mode=", $"Output mode <{OptionUtil.EnumToString<BclOutputMode>()}> Default: {OutputMode}", s => OutputMode = OptionUtil.ParseEnum<BclOutputMode>("output-mode=", s));
            // When false and no target methods are found, no output library is produced.
            options.Add("always-create-output=", $"Always create output library. If this is false and no target methods are found, no output library will be created. Default {AlwaysCreateOutput}", s => AlwaysCreateOutput = Boolean.Parse(s));
            options.Add("cache-directory=", $"Cache directory. Default {CacheDirectory}", s => CacheDirectory = s);
            options.Add("only-list-methods", $"Only list the methods to compile. Outputs like 'assembly.dll, method'. Default {OnlyListMethods}", s => OnlyListMethods = true);
            options.Add("pdb-search-paths=","A semicolon seperated list of paths to search for pdbs, in addition to the same folder as the assembly.", s => PdbSearchPaths.AddRange(OptionUtil.ParseSeparated("pdb-search-paths=", s, ";")));
            options.Add("warmup", $"Run a warmup pass of the compile to amortize the cost of the JIT Compile. Default {Warmup}", s => Warmup = true);
        }

        /// <summary>
        /// Moves the methods and types collected so far into a new group, and clears them so later
        /// --method and --type options start the next group. The group keeps copies of the shared
        /// settings present at that moment, such as assembly folders and PDB paths. Calling this
        /// with no pending methods or types does nothing, so repeated or leading --group options
        /// create no empty groups.
        /// </summary>
        public void PushGroup()
        {
            if (Methods.Count == 0 && Types.Count == 0)
                return;
            // Clone gives the group its own lists and an empty Groups list, so a group never holds
            // earlier groups. isGroup is set only on the copy; this instance stays the top level.
            var group = (BclOptions) Clone();
            group.isGroup = true;
            Groups.Add(group);
            Methods.Clear();
            Types.Clear();
            // Runs after the copy is taken so the optimization settings already cloned into the
            // group are left unchanged.
            ResetOptimizations();
        }

        /// <summary>
        /// Writes the settings back out as command-line options. A group writes a --group marker,
        /// the base options and its own methods. Shared settings are written only at top level.
        /// </summary>
        public override void DumpTo(TextWriter debugWriter)
        {
            if (isGroup) debugWriter.WriteLine("--group");
            base.DumpTo(debugWriter);
            foreach (var method in Methods)
            {
                debugWriter.WriteLine("--method=" + method);
            }

            if (!isGroup)
            {
                foreach (var rootAssembly in RootAssemblies)
                {
                    debugWriter.WriteLine("--root-assembly=" + rootAssembly);
                }

                if (!IncludeRootAssemblyReferences)
                {
                    debugWriter.WriteLine("--include-root-assembly-references==false");
                }

                foreach (var assemblyFolder in AssemblyFolders)
                {
                    debugWriter.WriteLine("--assembly-folder=" + assemblyFolder);
                }

                foreach (var type in Types)
                {
                    debugWriter.WriteLine("--type=" + type);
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
                    debugWriter.WriteLine("--method-prefix==" + MethodPrefix);
                }

                if (ExecuteMethodNameToFind != "Execute")
                {
                    debugWriter.WriteLine("--execute-method-name==" + ExecuteMethodNameToFind);
                }

                // Only non-StaticLibrary modes are written.
                if (OutputMode != BclOutputMode.StaticLibrary)
                {
                    debugWriter.WriteLine($"--{"output-mode="}={OutputMode}");
                }

                if (!AlwaysCreateOutput)
                {
                    debugWriter.WriteLine($"--{"always-create-output="}={AlwaysCreateOutput}");
                }

                if (CacheDirectory != null)
                {
                    debugWriter.WriteLine("--cache-directory=" + CacheDirectory);
                }
            }
            else
            {
                foreach (var group in Groups)
                {
                    group.DumpTo(debugWriter);
                }
            }
        }
    }

    /// <summary>
    /// UsedThreads is fixed at construction. LibraryResults is filled in afterwards, one entry per
    /// library.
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

    public sealed class BclLibraryResult
    {
        public readonly BclApp.LibraryCompilationRequest LibraryCompilationRequest;
        public readonly IReadOnlyList<AotLinkOutput> Outputs;

        public readonly TimeSpan CompileAndWrite;
        public readonly TimeSpan Link;
        public readonly TimeSpan Total;

        public readonly bool FromCache;
        public readonly NativeCompilerTimings Timings;

        /// <summary>
        /// Timings may be omitted. GetFormattedTimings then prints only the three TimeSpan lines.
        /// </summary>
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

        /// <summary>
        /// Returns three aligned millisecond lines followed by the text of Timings. Each label plus
        /// its padding is 17 characters wide, and values are right-aligned in 27 columns. For
        /// example, 1.23456 s prints as 1234.6ms.
        /// </summary>
        public string GetFormattedTimings()
        {
            Func<TimeSpan, double> toMs = time => Math.Round(time.TotalSeconds * 1000, 1);

            var header = $"{nameof(CompileAndWrite)}: {toMs(CompileAndWrite),27:0.0}ms" + "\r\n" +
                         $"{nameof(Link)}:            {toMs(Link),27:0.0}ms" + "\r\n" +
                         $"{nameof(Total)}:           {toMs(Total),27:0.0}ms" + "\r\n";

            // If Timings is null, string concatenation adds nothing, so only the header is
            // returned.
            return header + Timings;
        }
    }
}
