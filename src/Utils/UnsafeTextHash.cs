/*
 * Hashes a string into a 32-bit value. Each character's low byte and then its high byte is mixed
 * in with XOR followed by a multiply that wraps under unchecked. Null and empty strings both
 * return the starting value.
 */
namespace ElveZa.Utils
{
    internal static class UnsafeTextHash
    {
        internal static unsafe uint Compute(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 2166136261u;

            unchecked
            {
                uint hash = 2166136261u;

                fixed (char* source = value)
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        char ch = source[i];
                        hash = (hash ^ (byte)(ch & 0xFF)) * 16777619u;
                        hash = (hash ^ (byte)(ch >> 8)) * 16777619u;
                    }
                }

                return hash;
            }
        }
    }
}
