/*
 * Two string helpers. Find scans from idx in either direction for the first character a predicate
 * accepts, and Replace splices a substring in by position.
 */
namespace conlib
{
    public static class MyStringExt
    {
        public delegate bool Compare(char c);
        /// <summary>
        /// Returns -1 for an empty string, for idx -1, and when nothing matches. For example, a
        /// reverse search for ' ' in "ab c" starting at 3 returns 2.
        /// </summary>
        public static int Find(this string s, int idx, bool reverse, Compare cmp)
        {
            if (s.Length == 0 || idx == -1)
            {
                return -1;
            }
            if (!reverse)
            {
                for (var i = idx; i < s.Length; i++)
                {
                    if (cmp(s[i]))
                    {
                        return i;
                    }
                }
                return -1;
            }
            for (var i = idx; i >= 0; i--)
            {
                if (cmp(s[i]))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// For example, "hello".Replace(1, 3, "X") gives "hXo".
        /// </summary>
        public static string Replace(this string s, int start, int length, string replace)
        {
            var left = s.Substring(0, start);
            var right = s.Substring(start + length);
            return left + replace + right;
        }
    }
}
