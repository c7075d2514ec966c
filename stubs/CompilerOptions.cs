// Stand-in for the compiler library's option classes, which can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst.Backend;
using Burst.Options;
using Unity.Burst;

namespace Burst.Compiler.IL
{
    [Flags]
    public enum NativeDumpFlags
    {
        None = 0,
        IL = 1,
    }

    public class NativeCompilerOptions
    {
        private bool _targetsFromOption;

        public List<TargetCpu> Targets { get; private set; } = new List<TargetCpu>();

        /// <summary>Setting it makes it the only target; the first --target replaces it.</summary>
        public TargetCpu Target
        {
            get => Targets.FirstOrDefault();
            set
            {
                Targets.Clear();
                Targets.Add(value);
            }
        }

        public FloatPrecision FloatPrecision { get; set; }

        public string BackendName { get; set; } = Backends.Default;

        public bool Debug { get; set; }

        public NativeDumpFlags Dump { get; set; }

        public Action<DiagnosticMessage> DynamicDiagnostic { get; set; }

        public Action<NativeDumpFlags, string> DynamicDump { get; set; }

        public bool PrintMessageOnMonoPInvokeAttributeMissing { get; set; }

        public virtual NativeCompilerOptions Clone()
        {
            var options = (NativeCompilerOptions) MemberwiseClone();
            options.Targets = new List<TargetCpu>(Targets);
            return options;
        }

        public void ResetOptimizations()
        {
            FloatPrecision = FloatPrecision.Standard;
        }

        public virtual void ConfigureOption(OptionSet options)
        {
            options.Add("target=", $"Target CPUs <{OptionUtil.EnumToString<TargetCpu>()}> (separated by ; or multiple options)", s =>
            {
                if (!_targetsFromOption) Targets.Clear();
                _targetsFromOption = true;
                Targets.AddRange(OptionUtil.ParseSeparated("target=", s, ";").Select(t => OptionUtil.ParseEnum<TargetCpu>("target=", t)));
            });
            options.Add("float-precision=", $"Float precision <{OptionUtil.EnumToString<FloatPrecision>()}> Default: {FloatPrecision}", s => FloatPrecision = OptionUtil.ParseEnum<FloatPrecision>("float-precision=", s));
            options.Add("backend=", $"Backend name. Default: {BackendName}", s => BackendName = s);
            options.Add("debug", "Generate debug information", s => Debug = true);
            options.Add("dump=", $"Dump flags <{OptionUtil.EnumToString<NativeDumpFlags>()}>", s => Dump = OptionUtil.ParseEnum<NativeDumpFlags>("dump=", s));
        }

        /// <summary>One line per compile setting, in the form the options are given.</summary>
        public virtual void DumpTo(TextWriter writer)
        {
            writer.WriteLine("--target=" + string.Join(";", Targets));
            writer.WriteLine("--float-precision=" + FloatPrecision);
            writer.WriteLine("--backend=" + BackendName);
            if (Debug) writer.WriteLine("--debug");
            if (Dump != NativeDumpFlags.None) writer.WriteLine("--dump=" + Dump);
        }

        public void Configure(string[] args, OptionSet optionSet)
        {
            var rest = optionSet.Parse(args);
            if (rest.Count > 0)
            {
                throw new OptionException("Unknown option: " + rest[0], rest[0]);
            }
        }
    }
}

namespace Burst.Compiler.IL.Aot
{
    public enum ObjectFormat
    {
        COFF,
        MachO,
        ELF,
    }

    public class AotCompilerOptions : NativeCompilerOptions
    {
        public TargetPlatform Platform { get; set; } = OperatingSystem.IsWindows() ? TargetPlatform.Windows : OperatingSystem.IsMacOS() ? TargetPlatform.macOS : TargetPlatform.Linux;

        /// <summary>Base path of the library, without extension.</summary>
        public string OutputPath { get; set; } = "lib";

        public bool NoLink { get; set; }

        public ObjectFormat ObjectFormat { get; private set; }

        public bool SeparateDebugInfo { get; private set; }

        public override void ConfigureOption(OptionSet options)
        {
            base.ConfigureOption(options);
            options.Add("platform=", $"Target platform <{OptionUtil.EnumToString<TargetPlatform>()}> Default: {Platform}", s => Platform = OptionUtil.ParseEnum<TargetPlatform>("platform=", s));
            options.Add("output=", $"Base path of the output library. Default: {OutputPath}", s => OutputPath = s);
            options.Add("nolink", "Write the object file without linking", s => NoLink = true);
        }

        public override void DumpTo(TextWriter writer)
        {
            base.DumpTo(writer);
            writer.WriteLine("--platform=" + Platform);
            if (NoLink) writer.WriteLine("--nolink");
        }

        public void UpdateObjectFormatFromPlatform()
        {
            ObjectFormat = Platform == TargetPlatform.Windows ? ObjectFormat.COFF : Platform == TargetPlatform.macOS || Platform == TargetPlatform.iOS ? ObjectFormat.MachO : ObjectFormat.ELF;
        }

        public void UpdateDebugInfoFromPlatform()
        {
            SeparateDebugInfo = Debug && ObjectFormat == ObjectFormat.COFF;
        }

        public string GetObjectOutputPath(string suffix)
        {
            if (NoLink) return OutputPath + suffix + (ObjectFormat == ObjectFormat.COFF ? ".obj" : ".o");
            return OutputPath + suffix + (ObjectFormat == ObjectFormat.COFF ? ".dll" : ObjectFormat == ObjectFormat.MachO ? ".dylib" : ".so");
        }
    }
}
