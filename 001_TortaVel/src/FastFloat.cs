/*
 * Checks floats for finiteness through their raw IEEE 754 bits, and adds sign tests for
 * non-negative and positive values.
 */
using System.Runtime.CompilerServices;

namespace TortaVel
{
    internal static class FastFloat
    {
        internal static unsafe bool IsFinite(float value)
        {
            uint bits = *(uint*)&value;
            // An all-ones exponent means infinity or NaN, so any other exponent is finite.
            return (bits & 0x7F800000) != 0x7F800000;
        }

        internal static bool IsFiniteNonNegative(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        internal static bool IsFinitePositive(float value)
        {
            return IsFinite(value) && value > 0f;
        }
    }
}
