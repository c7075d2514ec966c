/*
 * Runs the built bcl command-line tool end to end and checks its exit code, its standard output
 * and error, and the files it writes. Every test starts bcl through Bcl, either directly or
 * through Compile, which adds fixed Linux, X64_SSE4 and output-path options. NewFolder gives each
 * run its own temp folder holding example.dll, so written files such as lib.so and lib.txt don't
 * clash between tests. Listed reduces a method listing to bare encoded names, which are then
 * compared with the constants. Cecil reads, alters or inspects assemblies in the cache and
 * patching tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace Burst.Bcl.Tests
{
    /// <summary>Runs the built bcl as a process on a copy of the example assembly.</summary>
    public class BclTests
    {
        /// <summary>
        /// Encoded method names in the form bcl prints in listings and accepts in --method:
        /// declaring type full name, "::", method name and parameter type full names, with no
        /// spaces; a job entry is the generic JobProducer`1 closed over the job, with "&amp;"
        /// marking its ref parameter.
        /// </summary>
        private const string Add = "Example.MathFunctions::Add(System.Int32,System.Int32)";
        private const string Lerp = "Example.MathFunctions::Lerp(System.Single,System.Single,System.Single)";
        private const string Square = "Example.MathFunctions::Square(System.Int32)";
        private const string AddJob = "Example.JobProducer`1<Example.AddJob>::Execute(Example.AddJob&)";
        private const string ScaleJob = "Example.JobProducer`1<Example.ScaleJob>::Execute(Example.ScaleJob&)";

        /// <summary>
        /// Runs "dotnet bcl.dll" from the test output folder with each argument added separately,
        /// so arguments containing spaces or semicolons reach bcl unsplit.
        /// </summary>
        private static (int Code, string Out, string Err) Bcl(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "bcl.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            using var process = Process.Start(start);
            // Standard error is read asynchronously before standard output is read to the end, so
            // a child that fills the error pipe can't stall while the test waits on output; both
            // streams are complete before WaitForExit returns.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        /// <summary>A new folder holding example.dll, and its pdb unless told otherwise.</summary>
        private static string NewFolder(bool withPdb = true)
        {
            var folder = Directory.CreateTempSubdirectory("bcl-test").FullName;
            foreach (var file in withPdb ? new[] { "example.dll", "example.pdb" } : new[] { "example.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }

            return folder;
        }

        /// <summary>Compiles into folder/lib for Linux on X64_SSE4, with the extra options.</summary>
        private static (int Code, string Out, string Err) Compile(string folder, params string[] args)
        {
            // The extra arguments come after the fixed ones, and a later --target adds to the
            // target list instead of replacing it: OutputKindsFollowTargetsPlatformDebugAndNoLink
            // passes --target=AVX2 and gets both X64_SSE4 and AVX2 lines.
            return Bcl(new[] { "--platform=Linux", "--target=X64_SSE4", $"--output={folder}/lib" }.Concat(args).ToArray());
        }

        private static string[] Listed(string output)
        {
            // Drops empty lines, trims each line (removing any carriage return) and strips every
            // "example.dll, " text, so a listing line that names the assembly before the method
            // compares equal to a constant such as Square.
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().Replace("example.dll, ", "")).ToArray();
        }

        [Fact]
        public void HelpPrintsUsageWithEveryOption()
        {
            // --help still exits with 0 and prints the full usage, even when another option is
            // given with it.
            var (code, output, _) = Bcl("--help", "--target=X64_SSE4");
            Assert.Equal(0, code);
            Assert.StartsWith("Usage: bcl.exe", output);
            Assert.Contains("Root assembly for finding compile target methods", output);
            Assert.Contains("--float-precision=VALUE", output);
            Assert.Contains("Show Help", output);
        }

        /// <summary>
        /// Each row gives the expected reason and then the arguments; the first row passes none, so
        /// the default auto target alone triggers the error. The cache rows show that
        /// --cache-directory needs a single target and LibraryPerJob output mode.
        /// </summary>
        [Theory]
        [InlineData("Default --target=auto is not supported")]
        [InlineData("Default --target=auto is not supported", "--target=auto")]
        [InlineData("you must set --root-assembly", "--target=X64_SSE4", "--output-mode=LibraryPerJob")]
        [InlineData("you must set --include-root-assembly-references=false", "--target=X64_SSE4", "--output-mode=LibraryPerJob", "--root-assembly=a.dll")]
        [InlineData("you must only set one --target", "--target=X64_SSE4;AVX2", "--cache-directory=cache")]
        [InlineData("you must set --output-mode=LibraryPerJob", "--target=X64_SSE4", "--cache-directory=cache")]
        [InlineData("Invalid value `Foo`", "--target=X64_SSE4", "--output-mode=Foo")]
        [InlineData("'maybe' was not recognized as a valid Boolean", "--target=X64_SSE4", "--include-root-assembly-references=maybe")]
        [InlineData("Invalid value `Z80`", "--target=Z80")]
        [InlineData("Unknown option: --frobnicate", "--target=X64_SSE4", "--frobnicate")]
        public void BadOptionsPrintTheReasonAndUsage(string message, params string[] args)
        {
            var (code, output, _) = Bcl(args);
            // Option errors exit with 255 and print usage, unlike later failures such as a missing
            // type or a link error, which exit with 1.
            Assert.Equal(255, code);
            Assert.Contains(message, output);
            Assert.Contains("Usage: bcl.exe", output);
        }

        [Fact]
        public void TypeListsItsPublicStaticMethods()
        {
            var folder = NewFolder();
            // --type lists the type's public static methods in declaration order, Square included,
            // though it has no BurstCompile attribute.
            var (code, output, _) = Bcl("--target=X64_SSE4", $"--assembly={folder}/example.dll", "--type=Example.MathFunctions", "--only-list-methods");
            Assert.Equal(0, code);
            Assert.Equal(new[] { Add, Lerp, Square }, Listed(output));

            (code, output, _) = Bcl("--target=X64_SSE4", $"--assembly={folder}/example.dll", "--type=Example.Missing", "--only-list-methods");
            Assert.Equal(1, code);
            Assert.Contains("Type `Example.Missing` not found", output);
        }

        [Fact]
        public void MethodIsFoundByItsEncodingInEachGroup()
        {
            var folder = NewFolder();
            // --group closes one group and starts the next; each --method is found by its encoding
            // among the folder's assemblies, and the listing keeps group order.
            var (code, output, _) = Bcl("--target=X64_SSE4", $"--assembly-folder={folder}", $"--method={Square}", "--group", $"--method={AddJob}", "--only-list-methods");
            Assert.Equal(0, code);
            Assert.Equal(new[] { Square, AddJob }, Listed(output));

            (code, output, _) = Bcl("--target=X64_SSE4", $"--assembly-folder={folder}", "--method=Example.MathFunctions::Cube(System.Int32)", "--only-list-methods");
            Assert.Equal(1, code);
            Assert.Contains("Method `Example.MathFunctions::Cube(System.Int32)` not found", output);
        }

        [Fact]
        public void RootAssemblyListsMarkedFunctionsAndJobEntries()
        {
            // From a root assembly only BurstCompile methods (Add, Lerp) are found, plus a
            // JobProducer`1 Execute entry for each BurstCompile struct implementing the job
            // interface; Square and TextFunctions.Length are not listed.
            var (code, output, _) = Bcl("--target=X64_SSE4", $"--root-assembly={NewFolder()}/example.dll", "--only-list-methods");
            Assert.Equal(0, code);
            Assert.Equal(new[] { Add, Lerp, AddJob, ScaleJob }, Listed(output));
        }

        [Fact]
        public void RootAssemblySwitchesChangeWhatIsFound()
        {
            var root = $"--root-assembly={NewFolder()}/example.dll";
            // --only-static-methods drops the job entries. The missing-callback warning goes to
            // standard error and names Lerp but not Add, because Add carries MonoPInvokeCallback.
            var (_, output, error) = Bcl("--target=X64_SSE4", root, "--only-list-methods", "--only-static-methods", "--print-monopinvokecallbackmissing-message");
            Assert.Equal(new[] { Add, Lerp }, Listed(output));
            Assert.Contains("warning", error);
            Assert.Contains("Lerp", error);
            Assert.DoesNotContain("Add", error);

            (_, output, _) = Bcl("--target=X64_SSE4", root, "--only-list-methods", "--execute-method-name=ExecuteWrapper");
            // --execute-method-name picks the producer method by name, so the job entries become
            // ExecuteWrapper instead of Execute.
            Assert.Equal(new[] { Add, Lerp, AddJob.Replace("Execute(", "ExecuteWrapper("), ScaleJob.Replace("Execute(", "ExecuteWrapper(") }, Listed(output));
        }

        [Fact]
        public void CompilesALibraryAndWritesItsListing()
        {
            var folder = NewFolder();
            var (code, output, _) = Compile(folder, $"--root-assembly={folder}/example.dll", "--verbose", "--method-prefix=p_");
            Assert.Equal(0, code);
            Assert.Contains($"Compiled 1 library, containing 4 methods", output);
            Assert.Contains($"{folder}/lib.so", output);
            Assert.Contains($"Method: System.Int32 {Add}", output);
            // Listing lines have the form "--method=<encoding>--<link name>": Substring(9) skips
            // the nine characters of "--method=", and the last "--" splits off the link name,
            // which --method-prefix=p_ makes start with "p_".
            var listing = File.ReadAllLines($"{folder}/lib.txt").Where(l => l.StartsWith("--method=")).ToArray();
            Assert.Equal(new[] { Add, Lerp, AddJob, ScaleJob }, listing.Select(l => l.Substring(9, l.LastIndexOf("--") - 9)));
            var library = File.ReadAllLines($"{folder}/lib.so");
            // The first library line is a header: platform, object format, backend and targets;
            // Linux gives ELF and the .so extension.
            Assert.Equal("library Linux ELF llvm X64_SSE4", library[0]);
            foreach (var line in listing)
            {
                var linkName = line.Substring(line.LastIndexOf("--") + 2);
                Assert.StartsWith("p_", linkName);
                // Each function has one line per target, "<target> <link name> <float precision>
                // <encoding>"; with the single target here, the prefix check finds each function's
                // line.
                Assert.Contains(library, l => l.StartsWith($"X64_SSE4 {linkName} Standard "));
            }
        }

        [Fact]
        public void EachGroupKeepsItsFloatPrecision()
        {
            var folder = NewFolder();
            // --float-precision=Low applies to the first group only; the group after --group is
            // expected to go back to Standard.
            var (code, _, _) = Compile(folder, $"--assembly-folder={folder}", "--float-precision=Low", $"--method={Square}", "--group", $"--method={Add}");
            Assert.Equal(0, code);
            var library = File.ReadAllLines($"{folder}/lib.so");
            Assert.Contains(library, l => l.EndsWith($"Low {Square}"));
            Assert.Contains(library, l => l.EndsWith($"Standard {Add}"));
            var listing = File.ReadAllText($"{folder}/lib.txt");
            // Split gives one more piece than there are separators, so this asserts exactly two
            // "--group" texts in the listing; the next line checks that the Low group comes before
            // the Standard one.
            Assert.Equal(2, listing.Split("--group").Length - 1);
            Assert.True(listing.IndexOf("--float-precision=Low") < listing.IndexOf("--float-precision=Standard"));
        }

        [Fact]
        public void AListingLineFedBackKeepsItsLinkName()
        {
            var folder = NewFolder();
            Compile(folder, $"--root-assembly={folder}/example.dll");
            var line = File.ReadAllLines($"{folder}/lib.txt").Single(l => l.StartsWith($"--method={ScaleJob}--"));
            // A listing line passed back unchanged as an option sets the link name explicitly, so
            // the new library's first function line (index 1, after the header) must end with the
            // same link name.
            var (code, _, _) = Bcl("--platform=Linux", "--target=X64_SSE4", $"--output={folder}/again", $"--assembly-folder={folder}", line);
            Assert.Equal(0, code);
            Assert.EndsWith($" {line.Substring(line.LastIndexOf("--") + 2)} Standard {ScaleJob}", File.ReadAllLines($"{folder}/again.so")[1]);
        }

        [Fact]
        public void AListingBlocksOptionsParseAgainWithItsGroups()
        {
            var folder = NewFolder();
            Compile(folder, $"--assembly={folder}/example.dll", "--type=Example.MathFunctions", "--group", $"--root-assembly={folder}/example.dll",
                "--include-root-assembly-references=false", "--output-mode=LibraryPerJob", "--always-create-output=false");
            // The listing's blocks are separated by blank lines; block 3, without its first and
            // last lines, is passed back as the whole argument list. It must rebuild both groups:
            // the type group's Add, Lerp and Square, then the root group's four entries.
            var rootBlock = File.ReadAllText($"{folder}/lib.txt").Split("\n\n")[3].Split('\n');
            var (code, output, _) = Bcl(rootBlock.Skip(1).SkipLast(1).Append("--only-list-methods").ToArray());
            Assert.Equal(0, code);
            Assert.Equal(new[] { Add, Lerp, Square, Add, Lerp, AddJob, ScaleJob }, Listed(output));
        }

        [Fact]
        public void OutputKindsFollowTargetsPlatformDebugAndNoLink()
        {
            var folder = NewFolder();
            var method = $"--method={Square}--sq";
            Compile(folder, $"--assembly-folder={folder}", method, "--target=AVX2");
            // Two targets give two lines per function, in the order the targets were given;
            // cutting at " Standard" leaves "target link name", and the "--sq" suffix on the
            // method sets the link name sq.
            Assert.Equal(new[] { "X64_SSE4 sq", "AVX2 sq" }, File.ReadAllLines($"{folder}/lib.so").Skip(1).Select(l => l.Substring(0, l.IndexOf(" Standard"))));

            // --nolink writes the object file lib.o, which holds only the function lines and no
            // header line.
            var (_, output, _) = Compile(folder, $"--assembly-folder={folder}", method, "--nolink");
            Assert.Contains($"{folder}/lib.o", output);
            Assert.Equal(new[] { $"X64_SSE4 sq Standard {Square}" }, File.ReadAllLines($"{folder}/lib.o"));

            var bcl = Path.Combine(AppContext.BaseDirectory, "bcl.dll");
            (_, output, _) = Compile(folder, $"--root-assembly={bcl}", "--always-create-output=false");
            Assert.Contains("No libraries compiled.", output);

            // Last, as lib.dll is no assembly for the folder's next reader.
            (_, output, _) = Compile(folder, $"--assembly-folder={folder}", method, "--platform=Windows", "--debug");
            // Windows selects COFF, so the library is lib.dll, and --debug adds a separate
            // lib.pdb; the output names both, joined by a comma, and the pdb lines carry source
            // locations read from example.pdb.
            Assert.Contains($"{folder}/lib.dll,{folder}/lib.pdb", output);
            Assert.Contains("Example.cs(", File.ReadAllText($"{folder}/lib.pdb"));
        }

        [Fact]
        public void AManagedTypeInASignatureIsAnError()
        {
            var folder = NewFolder();
            // The string parameter of TextFunctions.Length is a managed type, so the run fails
            // with 1 and reports an ordinary error with a source location on standard error, with
            // nothing "unexpected" on standard output.
            var (code, output, error) = Compile(folder, $"--assembly={folder}/example.dll", "--type=Example.TextFunctions");
            Assert.Equal(1, code);
            Assert.DoesNotContain("unexpected", output);
            Assert.Contains("Example.cs(", error);
            Assert.Contains("error", error);
            Assert.Contains("Example.TextFunctions::Length(System.String)", error);
        }

        [Fact]
        public void SymbolsAreFoundThroughThePdbSearchPaths()
        {
            // Without example.pdb in the folder, the error's location falls back to the method's
            // full name.
            var folder = NewFolder(withPdb: false);
            var args = new[] { $"--assembly={folder}/example.dll", "--type=Example.TextFunctions" };
            var (_, _, error) = Compile(folder, args);
            Assert.StartsWith("System.Int32 Example.TextFunctions::Length(System.String): error", error);

            (_, _, error) = Compile(folder, args.Append($"--pdb-search-paths={AppContext.BaseDirectory}").ToArray());
            Assert.Contains("Example.cs(", error);
        }

        [Fact]
        public void ToolchainMustLinkEveryTarget()
        {
            // Linux links x64, so validation alone exits with 0 and prints nothing.
            var (code, output, _) = Bcl("--validate-external-tool-chain", "--platform=Linux", "--target=X64_SSE4");
            Assert.Equal((0, ""), (code, output));

            (code, output, _) = Bcl("--validate-external-tool-chain", "--platform=iOS", "--target=X64_SSE4");
            Assert.Equal(1, code);
            Assert.Contains("can't link target X64_SSE4", output);

            var folder = NewFolder();
            (code, output, _) = Bcl("--platform=iOS", "--target=X64_SSE4", $"--output={folder}/lib", $"--root-assembly={folder}/example.dll");
            Assert.Equal(1, code);
            Assert.Contains("can't link target X64_SSE4", output);
        }

        [Fact]
        public void PlatformOverridesTheBackend()
        {
            var folder = NewFolder();
            // iOS forces the llvm-bitcode backend over --backend=other and says so; the header
            // also shows MachO, which gives the .dylib extension.
            var (code, output, _) = Bcl("--platform=iOS", "--target=ARMV8A_AARCH64", "--backend=other", $"--output={folder}/lib", $"--root-assembly={folder}/example.dll");
            Assert.Equal(0, code);
            Assert.Contains("Overriding backend due to platform constraints : 'llvm-bitcode'", output);
            Assert.Equal("library iOS MachO llvm-bitcode ARMV8A_AARCH64", File.ReadLines($"{folder}/lib.dylib").First());
        }

        [Fact]
        public void DumpPrintsTheIL()
        {
            var folder = NewFolder();
            // --dump=IL prints a "------- IL" heading, the encoding and then the instructions,
            // where Square's multiplication shows as mul.
            var (code, output, _) = Compile(folder, $"--assembly-folder={folder}", $"--method={Square}", "--dump=IL");
            Assert.Equal(0, code);
            Assert.Contains($"------- IL\n{Square}\n", output);
            Assert.Contains(": mul", output);
        }

        [Fact]
        public void GuardRejectsAnEmptyLinkName()
        {
            var folder = NewFolder();
            // A trailing "--" gives an empty link name; without --enable-guard the compile still
            // succeeds, and with it the assertion fails and the run exits with 1.
            var (code, _, _) = Compile(folder, $"--assembly-folder={folder}", $"--method={Square}--");
            Assert.Equal(0, code);

            (code, _, var error) = Compile(folder, $"--assembly-folder={folder}", $"--method={Square}--", "--enable-guard");
            Assert.Equal(1, code);
            Assert.Contains("Assertion failed: each function has a link name", error);
        }

        [Fact]
        public void LibraryPerJobWritesOneLibraryPerMethod()
        {
            var folder = NewFolder();
            // LibraryPerJob writes one library per function, four here, without the root
            // assembly's references.
            var (code, output, _) = Compile(folder, "--output-mode=LibraryPerJob", $"--root-assembly={folder}/example.dll", "--include-root-assembly-references=false");
            Assert.Equal(0, code);
            Assert.Contains("Compiled 4 libraries, containing 4 methods", output);
            // Each "Library: " line (nine characters of prefix) names a library's base path; each
            // such .so holds the header plus one function line for the single target.
            var blocks = File.ReadAllLines($"{folder}/lib.txt").Where(l => l.StartsWith("Library: ")).ToArray();
            Assert.Equal(4, blocks.Length);
            foreach (var block in blocks)
            {
                Assert.Equal(2, File.ReadAllLines($"{folder}/{block.Substring(9)}.so").Length);
            }
        }

        [Fact]
        public void CacheIsHitUntilTheModuleChanges()
        {
            var folder = NewFolder();
            var args = new[] { "--output-mode=LibraryPerJob", $"--root-assembly={folder}/example.dll", "--include-root-assembly-references=false", $"--cache-directory={folder}/cache" };
            Assert.DoesNotContain("from cache", Compile(folder, args).Out);
            var again = Directory.CreateDirectory($"{folder}/again").FullName;
            // A second run into another folder with the same cache directory takes all four
            // libraries from the cache, and their contents must match the first run's.
            Assert.Contains("(4 from cache)", Compile(again, args).Out);
            Assert.Equal(Directory.GetFiles(folder, "*.so").Select(File.ReadAllText), Directory.GetFiles(again, "*.so").Select(File.ReadAllText));

            using (var assembly = AssemblyDefinition.ReadAssembly($"{folder}/example.dll"))
            {
                // A new module version id makes the assembly differ; once it is copied over
                // example.dll, the next run must compile again instead of hitting the cache.
                assembly.MainModule.Mvid = Guid.NewGuid();
                assembly.Write($"{folder}/changed.dll");
            }

            File.Copy($"{folder}/changed.dll", $"{folder}/example.dll", true);
            Assert.DoesNotContain("from cache", Compile(again, args).Out);
        }

        [Fact]
        public void PatchedAssemblyCallsTheNativeLibrary()
        {
            var folder = NewFolder();
            foreach (var pinvokeName in new[] { "lib", "__Internal" })
            {
                // An empty --pinvoke-name is expected to give "lib", the output base name, while
                // "__Internal" is kept as given; the patched copy of example.dll goes to
                // folder/patched.
                var (code, _, _) = Compile(folder, $"--root-assembly={folder}/example.dll", $"--patch-assemblies-into={folder}/patched", $"--pinvoke-name={(pinvokeName == "lib" ? "" : pinvokeName)}");
                Assert.Equal(0, code);
                var linkNames = File.ReadAllLines($"{folder}/lib.txt").Where(l => l.StartsWith("--method=")).ToDictionary(l => l.Substring(9, l.LastIndexOf("--") - 9), l => l.Substring(l.LastIndexOf("--") + 2));
                using var patched = ModuleDefinition.ReadModule($"{folder}/patched/example.dll");
                var functions = patched.GetType("Example.MathFunctions");
                foreach (var (name, encoded) in new[] { ("Add", Add), ("Lerp", Lerp) })
                {
                    // Each patched Add and Lerp body has exactly one call, whose target must be a
                    // P/Invoke method with the expected module name and with its function's link
                    // name from lib.txt as entry point.
                    var call = (MethodDefinition) functions.Methods.Single(m => m.Name == name).Body.Instructions.Single(i => i.OpCode == OpCodes.Call).Operand;
                    Assert.Equal((pinvokeName, linkNames[encoded]), (call.PInvokeInfo.Module.Name, call.PInvokeInfo.EntryPoint));
                }

                // The job producer methods are not turned into P/Invoke methods.
                Assert.DoesNotContain(patched.GetType("Example.JobProducer`1").Methods, m => m.IsPInvokeImpl);
            }

            using var original = ModuleDefinition.ReadModule($"{folder}/example.dll");
            // Patching leaves the example.dll in the folder unchanged: it gains no module
            // references.
            Assert.Empty(original.ModuleReferences);
        }
    }
}
