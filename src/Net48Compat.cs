#if NETFRAMEWORK
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace TaldaRix;

/// <summary>
/// Static members of .NET 8 that net48 and Polyfill lack, as C# 14 extension members; only the
/// net48 build compiles this file.
/// </summary>
static class Net48Compat
{
    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(string)
    {
        // Formats with the provider given, as .NET 8 does.
        public static string Create(IFormatProvider? provider,
            [InterpolatedStringHandlerArgument(nameof(provider))] ref DefaultInterpolatedStringHandler handler) =>
            handler.ToStringAndClear();
    }
}
#endif
