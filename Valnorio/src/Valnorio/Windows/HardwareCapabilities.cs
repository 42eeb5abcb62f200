namespace Valnorio.Windows;

internal static partial class HardwareCapabilities
{
    /// <summary>
    /// Detection runs once per process, and its result is cached here for all callers.
    /// </summary>
    private static readonly bool isSupported = Detect();

    /// <summary>True when the processor runs the runtime's vector operations in hardware (SIMD).</summary>
    private static bool Detect()
    {
        return System.Numerics.Vector.IsHardwareAccelerated;
    }
}
