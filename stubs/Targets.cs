// Stand-in for the compiler library's target, platform and backend names, which can't be had here.
namespace Unity.Burst
{
    public enum FloatPrecision
    {
        Standard,
        High,
        Medium,
        Low,
    }
}

namespace Burst.Backend
{
    public enum TargetCpu
    {
        Auto,
        X86_SSE2,
        X86_SSE4,
        X64_SSE2,
        X64_SSE4,
        AVX,
        AVX2,
        ARMV7A_NEON32,
        ARMV8A_AARCH64,
    }

    public enum TargetPlatform
    {
        Windows,
        macOS,
        Linux,
        Android,
        iOS,
    }

    public static class Backends
    {
        public const string Default = "llvm";

        /// <summary>The backend a platform can only be built with, or null where any will do.</summary>
        public static string RequiredBy(TargetPlatform platform)
        {
            return platform == TargetPlatform.iOS ? "llvm-bitcode" : null;
        }
    }
}
