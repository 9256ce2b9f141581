/*
 * Linear searches over a CharInfo array that return the index of the first or last element
 * matching the predicate, or -1 when none does.
 */
using System;

namespace conlib
{
	public static class ArrayExt
	{
		public static int FindIndex(this CharInfo[] arr, Func<CharInfo, bool> func)
		{
			for (var i = 0; i < arr.Length; i++)
			{
				if (func(arr[i])) { return i; }
			}
			return -1;
		}

		public static int FindLastIndex(this CharInfo[] arr, Func<CharInfo, bool> func)
		{
			for (var i = arr.Length; i > 0; --i)
			{
				if (func(arr[i - 1])) { return i - 1; }
			}
			return -1;
		}
	}
}
