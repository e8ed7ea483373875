/*
 * Tests whether a world position falls in or next to a set of 8-unit land cells measured from an
 * origin, each cell keyed as a packed long.
 */
using System;
using System.Collections.Generic;

namespace SpawnIslandLock
{
    public static class Boundary
    {
        /// <summary>
        /// x fills the high 32 bits, and casting z to uint stops a negative z from sign-extending
        /// over them.
        /// </summary>
        public static long Key(int x, int z)
        {
            return ((long)x << 32) | (uint)z;
        }

        public static bool Contains(HashSet<long> land, float ox, float oz, float x, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return false;
            double gx = (x - (double)ox) / 8.0;
            double gz = (z - (double)oz) / 8.0;
            if (Math.Abs(gx) > 1252 || Math.Abs(gz) > 1252) return false;
            int cx = (int)Math.Round(gx, MidpointRounding.ToEven);
            int cz = (int)Math.Round(gz, MidpointRounding.ToEven);

            // Any of the nine cells around the nearest cell counts, which gives a one-cell margin.
            for (int x0 = -1; x0 <= 1; x0++)
                for (int z0 = -1; z0 <= 1; z0++)
                    if (land.Contains(Key(cx + x0, cz + z0))) return true;
            return false;
        }
    }
}
