/*
 * Command-line entry point for the compiler: it parses and checks the options, then runs one build
 * through BclApp, which picks the backend, gathers the methods to compile, compiles and links
 * them, patches assemblies and reports the result. Diagnostics raised during compilation are
 * pushed onto a queue and printed in colour by a background task while the main thread carries on.
 * An optional warmup pass runs the whole build once with timing output silenced before the
 * measured pass. Option errors exit with -1, build failures with 1, and help, toolchain success or
 * an empty result exit with 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Burst.Backend;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Helpers;
using Burst.Options;
using Mono.Cecil;
using Unity.Burst;

namespace Burst.Bcl
{
    internal class Program
    {
        /// <summary>
        /// Pairs a blocking queue with a single consumer task, so diagnostics can be added from any
        /// thread but are written one at a time in arrival order. Instances come only from Create
        /// because the constructor is private, and Dispose stops the consumer. All fields are
        /// references, so copies of the struct share one queue, token and task.
        /// </summary>
        private struct DiagnosticPrinterTask : IDisposable
        {
            private readonly BlockingCollection<DiagnosticMessage> _backgroundTaskDiagnosticQueue;
            private readonly CancellationTokenSource _backgroundTaskCancellationTokenSource;
            private readonly Task _task;

            private DiagnosticPrinterTask(BlockingCollection<DiagnosticMessage> backgroundTaskDiagnosticQueue, CancellationTokenSource backgroundTaskCancellationTokenSource, Task task)
            {
                _backgroundTaskDiagnosticQueue = backgroundTaskDiagnosticQueue;
                _backgroundTaskCancellationTokenSource = backgroundTaskCancellationTokenSource;
                _task = task;
            }

            public static DiagnosticPrinterTask Create()
            {
                var backgroundTaskDiagnosticQueue = new BlockingCollection<DiagnosticMessage>();
                var backgroundTaskCancellationTokenSource = new CancellationTokenSource();
                // Take blocks until a message arrives or the token is cancelled. Cancellation
                // breaks the first loop, and the second loop then writes whatever was still
                // queued, so messages added before Dispose are not lost.
                var task = new Task(() =>
                {
                    while (true)
                    {
                        DiagnosticMessage msg;
                        try
                        {
                            msg = backgroundTaskDiagnosticQueue.Take(backgroundTaskCancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }

                        Write(msg);
                    }

                    // The Count check keeps the token-less Take from blocking once the queue is
                    // empty.
                    while (backgroundTaskDiagnosticQueue.Count > 0)
                    {
                        var diag = backgroundTaskDiagnosticQueue.Take();
                        Write(diag);
                    }
                });

                task.Start();

                return new DiagnosticPrinterTask(backgroundTaskDiagnosticQueue, backgroundTaskCancellationTokenSource, task);
            }

            public void Add(DiagnosticMessage message)
            {
                _backgroundTaskDiagnosticQueue.Add(message);
            }

            /// <summary>
            /// Cancel comes first so that a Take blocked on an empty queue wakes up. Wait makes the
            /// caller block until the consumer has written every remaining message.
            /// </summary>
            public void Dispose()
            {
                _backgroundTaskCancellationTokenSource.Cancel();
                _backgroundTaskDiagnosticQueue.CompleteAdding();
                _task.Wait();
            }

            /// <summary>
            /// Error diagnostics are written in red and every other type in yellow, both to
            /// standard error.
            /// </summary>
            internal static void Write(DiagnosticMessage message)
            {
                if (message.Descriptor.Type == LogMessageType.Error)
                {
                    WriteColor(ConsoleColor.Red, () => Console.Error.WriteLine(message));
                }
                else
                {
                    WriteColor(ConsoleColor.Yellow, () => Console.Error.WriteLine(message));
                }
            }
        }

        /// <summary>
        /// Writes the usage lines and option descriptions to standard output, not to standard
        /// error.
        /// </summary>
        private static void PrintUsage(OptionSet optionSet)
        {
            Console.WriteLine("Usage: bcl.exe [options]");
            Console.WriteLine("       bcl.exe --platform=<platform> --assembly=<PathToAssembly.dll_or_exe> --type=<TypeName>");
            Console.WriteLine("       bcl.exe --platform=<platform> --assembly-folder=<path1;path2> --method=<FullMethodName[--MethodHash];method2>");
            Console.WriteLine("       bcl.exe --validate-external-tool-chain --platform=<platform>");
            optionSet.WriteOptionDescriptions(Console.Out);
        }

        private static void Main(string[] args)
        {
            var clock = Stopwatch.StartNew();
            using (var diagPrinter = DiagnosticPrinterTask.Create())
            {
                // Diagnostics go to the background printer's queue rather than straight to the
                // console, while dumps are written directly to standard output under a line that
                // shows their flags.
                var options = new BclOptions()
                {
                    Target = TargetCpu.Auto,
                    FloatPrecision = FloatPrecision.Standard,
                    DynamicDiagnostic = diagPrinter.Add,
                    DynamicDump = (flags, s) => Console.WriteLine($"------- {flags}\n{s}")
                };
                var showHelp = false;
                var optionSet = new OptionSet();
                options.ConfigureOption(optionSet);
                // showHelp becomes true whenever the callback receives a non-null value.
                optionSet.Add("help", "Show Help", help => showHelp = help != null);
                try
                {
                    // Any exception from parsing or from the checks below prints its message and
                    // the usage text, then exits with -1.
                    options.Configure(args, optionSet);
                    if (options.LogTimings)
                    {
                        Console.WriteLine($"Options processed in:           {clock.ElapsedMilliseconds,7:0}ms");
                        clock = Stopwatch.StartNew();
                    }

                    // At least one target is required, and Auto is rejected even when it is listed
                    // next to real CPUs.
                    if (options.Targets.Count == 0 || options.Targets.Contains(TargetCpu.Auto))
                    {
                        throw new OptionException("Default --target=auto is not supported. You must specify a valid CPU target", "--target");
                    }

                    // LibraryPerJob needs at least one root assembly and needs the inclusion of
                    // root assembly references turned off.
                    if (options.OutputMode == BclOutputMode.LibraryPerJob)
                    {
                        if (options.RootAssemblies.Count == 0)
                        {
                            throw new OptionException("If --output-mode=LibraryPerJob then you must set --root-assembly", "--root-assembly");
                        }

                        if (options.IncludeRootAssemblyReferences)
                        {
                            throw new OptionException("If --output-mode=LibraryPerJob then you must set --include-root-assembly-references=false", "--include-root-assembly-references");
                        }
                    }

                    // Together with the check above, a cache directory needs exactly one target:
                    // zero targets already failed. It also needs LibraryPerJob output.
                    if (options.CacheDirectory != null)
                    {
                        if (options.Targets.Count > 1)
                        {
                            throw new OptionException("If --cache-directory is set then you must only set one --target", "--target");
                        }

                        if (options.OutputMode != BclOutputMode.LibraryPerJob)
                        {
                            throw new OptionException("If --cache-directory is set then you must set --output-mode=LibraryPerJob", "--output-mode");
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteColor(ConsoleColor.Red, () => Console.WriteLine(e.Message));
                    PrintUsage(optionSet);
                    Environment.Exit(-1);
                }

                // Help is checked only after validation succeeds, so --help given with invalid
                // options prints the error and exits with -1 rather than 0.
                if (showHelp)
                {
                    PrintUsage(optionSet);
                    Environment.Exit(0);
                }

                // Object format and debug info are derived from the platform before any BclApp is
                // built, so every app created below sees them.
                options.UpdateObjectFormatFromPlatform();
                options.UpdateDebugInfoFromPlatform();
                if (options.LogTimings)
                {
                    Console.WriteLine($"UpdateObjectFormatFromPlatform: {clock.ElapsedMilliseconds,7:0}ms");
                    clock = Stopwatch.StartNew();
                }

                // Toolchain validation is a separate mode that never reaches the build: it exits
                // with 1 and the message on failure, and with 0 otherwise.
                if (options.ValidateExternalToolChain)
                {
                    var app = new BclApp(options);
                    try
                    {
                        app.ValidateExternalToolChain();
                    }
                    catch (Exception ex)
                    {
                        WriteColor(ConsoleColor.Red, () => Console.WriteLine(ex.Message));
                        Environment.Exit(1);
                    }

                    Environment.Exit(0);
                }

                if (options.Groups.Count > 0)
                {
                    options.PushGroup();
                }

                // We are making sure that stuff that get accessed lazley, are comepltly initlized here so that 
                // all tiems are lined up for subsequent runs.
                try
                {
                    // During the warmup pass LogTimings is off, so no timing lines are printed.
                    // Warmup is still true, so BuildTheThing skips the summary and the method list
                    // file. Both flags are restored before the real pass. If the warmup pass finds
                    // no libraries to compile, its Environment.Exit(0) ends the process there.
                    if (options.Warmup)
                    {
                        var saveTimings = options.LogTimings;
                        options.LogTimings = false;
                        BuildTheThing(options, ref clock);
                        options.LogTimings = saveTimings;
                        options.Warmup = false;
                        // Restart so the real pass times its first step from here.
                        clock.Restart();
                    }

                    BuildTheThing(options, ref clock);
                }
                catch (AotLinkerException e)
                {
                    WriteColor(ConsoleColor.Red, () => Console.WriteLine(e.Message));
                    Environment.Exit(1);
                }
                catch (CompilerAbortException)
                {
                    // Exit skips the using block, so the queued diagnostics are printed first.
                    diagPrinter.Dispose();
                    Environment.Exit(1);
                }
                catch (Exception e)
                {
                    string message = null;
                    string detailedMessage = null;
                    // For BclAppException the message is shown with the inner exception's details,
                    // if any. Any other exception gets a generic prefix and its full ToString
                    // output.
                    if (e is BclAppException)
                    {
                        message = e.Message;
                        detailedMessage = e.InnerException?.ToString();
                    }
                    else
                    {
                        message = "An unexpected exception occurred: ";
                        detailedMessage = e.ToString();
                    }

                    WriteColor(ConsoleColor.Red, () => Console.WriteLine(message));
                    if (detailedMessage != null)
                    {
                        Console.Error.WriteLine(detailedMessage);
                    }

                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Runs one complete build pass. individualTimer is restarted after each logged stage, so
        /// each timing line shows only that stage, while the local clock covers the whole pass for
        /// the Total line and the summary.
        /// </summary>
        private static void BuildTheThing(BclOptions options, ref Stopwatch individualTimer)
        {
            Stopwatch clock = Stopwatch.StartNew();
            var app = new BclApp(options);
            if (options.LogTimings)
            {
                Console.WriteLine($"new BclApp:                     {individualTimer.ElapsedMilliseconds,7:0}ms");
                individualTimer.Restart();
            }

            // The platform may require a particular backend. When it names one that differs from
            // the configured one, the app is rebuilt, because the first app was created with the
            // old backend name. A null or empty name keeps the current app.
            if (!options.NoLink)
            {
                var backendName = app.DetermineLLVMBackend();
                if (!string.IsNullOrEmpty(backendName) && backendName != options.BackendName)
                {
                    options.BackendName = backendName;
                    WriteColor(ConsoleColor.Green, () => Console.WriteLine("Overriding backend due to platform constraints : '" + options.BackendName + "'"));
                    app = new BclApp(options);
                }
            }

            if (options.LogTimings)
            {
                Console.WriteLine($"Backend Reload:                 {individualTimer.ElapsedMilliseconds,7:0}ms");
                individualTimer.Restart();
            }

            // Method groups from every library request are flattened here so that all of them can
            // be patched after compilation.
            var allMethods = new List<BclApp.MethodGroup>();
            var libraryRequest = app.GetMethodsToCompile();
            foreach (var request in libraryRequest)
            {
                allMethods.AddRange(request.MethodGroups);
            }

            // Listing mode prints one line per method, with a module name and the encoded method.
            // It uses the type's module when a type reference is set and the resolved method's
            // module otherwise, then returns without compiling or patching.
            if (options.OnlyListMethods)
            {
                foreach (var libraryCompilationRequest in libraryRequest)
                {
                    foreach (var methodGroup in libraryCompilationRequest.MethodGroups)
                    {
                        foreach (var method in methodGroup.Methods)
                        {
                            var methodReference = BclApp.FullyResolve(method.MethodReference);
                            if (method.TypeReference != null)
                            {
                                Console.WriteLine(method.TypeReference.Module.Name + ", " + CecilInterop.EncodeMethodToString(methodReference));
                            }
                            else
                            {
                                Console.WriteLine(methodReference.Module.Name + ", " + CecilInterop.EncodeMethodToString(methodReference));
                            }
                        }
                    }
                }

                return;
            }

            if (options.LogTimings)
            {
                Console.WriteLine($"Methods to compile:             {individualTimer.ElapsedMilliseconds,7:0}ms");
                individualTimer.Restart();
            }

            var output = app.CompileAndLink(libraryRequest);
            if (options.LogTimings)
            {
                Console.WriteLine($"Compile and Link:               {individualTimer.ElapsedMilliseconds,7:0}ms");
                individualTimer.Restart();
            }

            // Patching runs only after compile and link have finished, and it receives every
            // method group gathered above.
            app.ProducePatchedAssemblies(allMethods);
            if (options.LogTimings)
            {
                Console.WriteLine($"Patched Assemblies:             {individualTimer.ElapsedMilliseconds,7:0}ms");
                Console.WriteLine($"Total:                          {clock.ElapsedMilliseconds,7:0}ms");
                Console.WriteLine();
            }

            // When nothing was compiled the pass exits with 0 here, so the summary and method list
            // file below are skipped.
            if (output.LibraryResults.Count == 0)
            {
                WriteColor(ConsoleColor.Green, () => Console.WriteLine("No libraries compiled."));
                Environment.Exit(0);
            }

            if (!options.Warmup)
            {
                var numLibraries = output.LibraryResults.Count;
                // Counts the methods in every group of every library result, cached libraries
                // included. For example, two libraries whose groups hold 3 and 4 methods give 7.
                var numMethodsCompiled = output.LibraryResults.Sum(x => x.LibraryCompilationRequest.MethodGroups.Sum(y => y.Methods.Count));
                var numFromCache = output.LibraryResults.Count(x => x.FromCache);
                WriteColor(ConsoleColor.Green, () =>
                {
                    // "library" appears only for a count of 1; a count of 0 has already exited
                    // above.
                    Console.Write($"Compiled {numLibraries} {(numLibraries > 1 ? "libraries" : "library")}");
                    if (numFromCache > 0)
                    {
                        Console.Write($" ({numFromCache} from cache)");
                    }

                    Console.Write($", containing {numMethodsCompiled} methods, in {clock.ElapsedMilliseconds}ms using {output.UsedThreads} threads");

                    // With a single library, its output paths are appended, separated by commas.
                    if (numLibraries == 1)
                    {
                        Console.Write(": " + string.Join(",", output.LibraryResults[0].Outputs.Select(x => x.Path)));
                    }

                    Console.WriteLine();
                });

                if (numLibraries == 1 && options.LogTimings)
                {
                    WriteColor(ConsoleColor.Yellow, () => Console.WriteLine(output.LibraryResults[0].GetFormattedTimings() ?? ""));
                }

                // The method list is written next to the object output path, with its extension
                // changed to .txt. Each request gets a "Library:" line made of the output file
                // name plus the request's suffix, then each group's options dump, then one line
                // per exported function in the "--method=<encoded>--<link name>" shape, and
                // finally a blank line.
                using (var methodListFile = new StreamWriter(Path.ChangeExtension(options.GetObjectOutputPath(null), ".txt")))
                {
                    foreach (var request in libraryRequest)
                    {
                        methodListFile.WriteLine("Library: " + Path.GetFileNameWithoutExtension(options.GetObjectOutputPath(null)) + request.NameSuffix);
                        foreach (var methodGroup in request.MethodGroups)
                        {
                            methodGroup.Options.DumpTo(methodListFile);
                            foreach (var method in methodGroup.ExportedFunctions)
                            {
                                var methodWithGenericsResolved = BclApp.FullyResolve(method.Method);
                                methodListFile.WriteLine("--method=" + CecilInterop.EncodeMethodToString(methodWithGenericsResolved) + "--" + method.LinkName);

                                // Verbose mode echoes each exported function to the console in
                                // colour, with the same encoded name and link name.
                                if (options.Verbose)
                                {
                                    Console.Write("Method: ");
                                    WriteColor(ConsoleColor.Yellow, () => Console.Write($"{methodWithGenericsResolved}"));
                                    Console.Write(" Fullname: ");
                                    WriteColor(ConsoleColor.Blue, () => Console.Write(CecilInterop.EncodeMethodToString(methodWithGenericsResolved) ?? ""));
                                    Console.Write("--");
                                    WriteColor(ConsoleColor.Cyan, () => Console.Write(method.LinkName ?? ""));
                                    Console.WriteLine();
                                }
                            }
                        }

                        methodListFile.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// The previous console colour is restored in finally, so it comes back even when the write
        /// throws.
        /// </summary>
        private static void WriteColor(ConsoleColor color, Action write)
        {
            var previousColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            try
            {
                write();
            }
            finally
            {
                Console.ForegroundColor = previousColor;
            }
        }
    }

    /// <summary>
    /// Selects how compiled code is grouped into output libraries. LibraryPerJob is required by a
    /// cache directory and itself requires a root assembly.
    /// </summary>
    public enum BclOutputMode
    {
        SingleLibrary,
        LibraryPerJob,
    }
}
