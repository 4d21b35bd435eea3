/*
 * Caches a stable hash key for each ShipExtensionType, computed with BrivovelHashCompat.StableHash
 * over the enum member's name.
 */
namespace TortaVel
{
    internal static class ShipExtensionStateKeys
    {
        private static readonly int[] Keys = Build();

        internal static int Get(ShipExtension.ShipExtensionType type)
        {
            int value = (int)type;
            // Values outside the cached range are hashed from their name on each call.
            return value >= 0 && value < Keys.Length ? Keys[value] : BrivovelHashCompat.StableHash(type.ToString());
        }

        private static int[] Build()
        {
            // Only the first 19 enum values are precomputed.
            int count = 19;
            var keys = new int[count];
            for (int i = 0; i < count; i++) keys[i] = BrivovelHashCompat.StableHash(((ShipExtension.ShipExtensionType)i).ToString());
            return keys;
        }
    }
}
