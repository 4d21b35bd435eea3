/*
 * Computes a string hash by invoking StringExtensionMethods.GetStableHashCode through reflection.
 * The (string, bool) overload is tried first with false, then the (string) overload. If neither is
 * found or the invocation throws, a local two-accumulator hash is used, and null input returns 0.
 */
using System;
using System.Reflection;

public static class BrivovelHashCompat
{
    private static readonly MethodInfo _getStableHashCodeStringBool;
    private static readonly MethodInfo _getStableHashCodeString;
    private static readonly bool _initialized;

    /// <summary>
    /// Runs once per type load; GetMethod returns null for an overload that does not exist.
    /// </summary>
    static BrivovelHashCompat()
    {
        try
        {
            var type = typeof(StringExtensionMethods);

            _getStableHashCodeStringBool = type.GetMethod(
                "GetStableHashCode",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string), typeof(bool) },
                null);

            _getStableHashCodeString = type.GetMethod(
                "GetStableHashCode",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string) },
                null);

            _initialized = true;
        }
        catch
        {
            _initialized = false;
        }
    }

    public static int StableHash(string value)
    {
        if (value == null)
            return 0;

        try
        {
            if (_getStableHashCodeStringBool != null)
                return (int)_getStableHashCodeStringBool.Invoke(null, new object[] { value, false });

            if (_getStableHashCodeString != null)
                return (int)_getStableHashCodeString.Invoke(null, new object[] { value });
        }
        catch
        {
            // Fallback below.
        }

        return FallbackStableHash(value);
    }

    private static int FallbackStableHash(string value)
    {
        // Even-index and odd-index characters feed separate accumulators, each multiplied by 33
        // through shift-and-add and then XORed with the character. Example: "a" gives evenHash
        // 177573 ^ 97 = 177604, and oddHash stays 5381.
        int evenHash = 5381;
        int oddHash = evenHash;

        for (int i = 0; i < value.Length; i += 2)
        {
            evenHash = ((evenHash << 5) + evenHash) ^ value[i];

            // Odd-length strings stop here so value[i + 1] is never read past the end.
            if (i == value.Length - 1)
            {
                break;
            }

            oddHash = ((oddHash << 5) + oddHash) ^ value[i + 1];
        }

        // Overflow wraps in C#'s default unchecked context instead of throwing.
        return evenHash + (oddHash * 1566083941);
    }
}
