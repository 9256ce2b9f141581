/*
 * Moves Unicode text between a string and the Windows clipboard through global memory handles.
 * Both methods open the clipboard with no owner window and close it before returning, so each call
 * is one complete clipboard session.
 */
using System;
using System.Runtime.InteropServices;

namespace conlib
{
	internal static class Clipboard
	{
		private static uint CF_TEXT = 1;
		private static uint CF_UNICODETEXT = 13;
		private static uint GMEM_FIXED = 0x0000;
		private static uint GMEM_MOVEABLE = 0x0002;

		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern IntPtr GlobalAlloc(uint uFlags, uint dwBytes);
		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern UIntPtr GlobalSize(IntPtr hMem);
		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern IntPtr GlobalLock(IntPtr hMem);
		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern bool GlobalUnlock(IntPtr hMem);
		[DllImport("user32.dll", ExactSpelling = true)]
		private static extern bool OpenClipboard(IntPtr hWndNewOwner);
		[DllImport("user32.dll", ExactSpelling = true)]
		private static extern bool CloseClipboard();
		[DllImport("user32.dll", ExactSpelling = true)]
		private static extern bool EmptyClipboard();
		[DllImport("user32.dll", ExactSpelling = true)]
		private static extern IntPtr GetClipboardData(uint uFormat);
		[DllImport("user32.dll", ExactSpelling = true)]
		private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

		/// <summary>
		/// GlobalSize reports bytes, halved into UTF-16 chars, and that block can be longer than
		/// the text, so the copy is cut at the first NUL; a 12-byte block holding "abc" then three
		/// NULs gives 6 chars, len 3 and "abc".
		/// </summary>
		public static string GetData()
		{
			OpenClipboard(IntPtr.Zero);
			IntPtr pdata = GetClipboardData(CF_UNICODETEXT);
			// Without Unicode text on the clipboard there is nothing to paste.
			if (pdata == IntPtr.Zero)
			{
				CloseClipboard();
				return "";
			}
			UIntPtr datalen = GlobalSize(pdata);
			IntPtr pstring = GlobalLock(pdata);
			var data = new char[(int)(uint)datalen / 2];
			Marshal.Copy(pstring, data, 0, (int)(uint)datalen / 2);
			GlobalUnlock(pdata);
			CloseClipboard();

			int len = 0;
			for (len = 0; len < data.Length; ++len)
			{
				if (data[len] == '\0') { break; }
			}

			return new String(data, 0, len);
		}

		public static void SetData(string s)
		{
			// Nothing is allocated while another program holds the clipboard open. The other
			// formats of the old contents are dropped, so no program pastes them.
			if (!OpenClipboard(IntPtr.Zero))
			{
				return;
			}
			EmptyClipboard();
			var data = s.ToCharArray();
			var end = new[] { '\0' };
			// The block holds every char plus a two-byte terminator, so "hi" gets 6 bytes with the
			// NUL written at byte offset 4; the clipboard requires a moveable block, and once
			// SetClipboardData succeeds the system owns it.
			IntPtr ptr = GlobalAlloc(GMEM_MOVEABLE, (uint)((data.Length + 1) * 2));
			IntPtr str = GlobalLock(ptr);
			Marshal.Copy(data, 0, str, s.Length);
			Marshal.Copy(end, 0, str + data.Length * 2, 1);
			GlobalUnlock(ptr);
			SetClipboardData(CF_UNICODETEXT, ptr);
			CloseClipboard();
		}
	}
}
