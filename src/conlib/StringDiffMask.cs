using System;

namespace conlib
{
    /// <summary>
    /// Compare string for case insensative difference and return boolean mask
    /// </summary>
    public static class StringDiffMask
    {
        /// <summary>
        /// Marks which characters of a1 match a2's characters in order, ignoring case. Example: a1
        /// "Get-Item", a2 "gi" marks positions 0 and 4. The mask has a1's length and stops at the
        /// first unmatched character.
        /// </summary>
        public static bool[] Generate(string a1, string a2)
        {
            var mask = new bool[a1.Length];
            int i = 0;
            int j = 0;
            // j moves past each match, so a repeated character matches the next occurrence.
            for (i = 0; i < a2.Length; i++, j++)
            {
                for (; j < a1.Length; j++)
                {
                    if (Char.ToLower(a2[i]) == Char.ToLower(a1[j]))
                    {
                        mask[j] = true;
                        break;
                    }
                }
                if (j == a1.Length)
                {
                    break; // No match
                }
            }
            return mask;
        }
    }
}
