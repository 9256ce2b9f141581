/*
 * Defines the interop layouts for console input records and wraps the Win32 conversions between
 * binary and string security descriptors. INPUT_RECORD overlays every event kind at the same
 * offset, so a caller checks EventType to know which member holds data. SecurityDescriptor turns a
 * failed conversion into Win32Exception carrying the last error code.
 */
using System;
using System.Runtime.InteropServices;

namespace conlib
{
	// http://www.pinvoke.net/default.aspx/kernel32/KEY_EVENT_RECORD.html
	[StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
	public struct KEY_EVENT_RECORD
	{
		/// <summary>
		/// Offsets mirror the native record: bKeyDown marshals as a 4-byte BOOL, so wRepeatCount
		/// starts at 4, UnicodeChar takes 2 bytes at 10 and dwControlKeyState sits at 12, giving 16
		/// bytes.
		/// </summary>
		[FieldOffset(0), MarshalAs(UnmanagedType.Bool)]
		public bool bKeyDown;
		[FieldOffset(4), MarshalAs(UnmanagedType.U2)]
		public ushort wRepeatCount;
		[FieldOffset(6), MarshalAs(UnmanagedType.U2)]
		public ushort wVirtualKeyCode;
		[FieldOffset(8), MarshalAs(UnmanagedType.U2)]
		public ushort wVirtualScanCode;
		[FieldOffset(10)]
		public char UnicodeChar;
		[FieldOffset(12), MarshalAs(UnmanagedType.U4)]
		public uint dwControlKeyState;

		/// <summary>
		/// Each modifier property masks dwControlKeyState, so 0x18 gives Ctrl true (0x18 &amp; 0xC
		/// is 0x8), Shift true (0x10) and Alt false (0x18 &amp; 0x3 is 0).
		/// </summary>
		public bool Alt { get { return (dwControlKeyState & 0x3) != 0; } }
		public bool Ctrl { get { return (dwControlKeyState & 0xC) != 0; } }
		public bool Shift  { get { return (dwControlKeyState & 0x10) != 0; } }
	}

	// http://www.pinvoke.net/default.aspx/UserDefinedStruct.WINDOW_BUFFER_SIZE_RECORD
	public struct WINDOW_BUFFER_SIZE_RECORD 
	{ 
		/// <summary>
		/// The new screen buffer size in character cells, as reported with a buffer-size event.
		/// </summary>
		public Coord dwSize;
		public WINDOW_BUFFER_SIZE_RECORD(short x, short y)
		{
			dwSize = new Coord { X = x, Y = y };
		}
	} 
	 
	// http://www.pinvoke.net/default.aspx/UserDefinedStruct.INPUT_RECORD
	[StructLayout(LayoutKind.Explicit)]
	public struct INPUT_RECORD 
	{
	   /// <summary>
	   /// EventType fills the first two bytes and bytes 2 and 3 are padding; every event member
	   /// starts at 4 and overlaps the others like a C union, so only the one matching EventType is
	   /// meaningful.
	   /// </summary>
	   [FieldOffset(0)] 
	   public ushort EventType; 
	 
	   [FieldOffset(4)] 
	   public KEY_EVENT_RECORD KeyEvent; 
	 
	   [FieldOffset(4)] 
	   public MOUSE_EVENT_RECORD MouseEvent; 
	 
	   [FieldOffset(4)] 
	   public WINDOW_BUFFER_SIZE_RECORD WindowBufferSizeEvent; 
	 
	   [FieldOffset(4)] 
	   public MENU_EVENT_RECORD MenuEvent; 
	 
	   [FieldOffset(4)] 
	   public FOCUS_EVENT_RECORD FocusEvent; 
	 
	   /// <summary>
	   /// Values to compare with EventType, for example EventType equal to KEY_EVENT means KeyEvent
	   /// holds the event.
	   /// </summary>
	   public static ushort KEY_EVENT = 0x0001; 
	   public static ushort MOUSE_EVENT = 0x0002; 
	   public static ushort WINDOW_BUFFER_SIZE_EVENT = 0x0004; 
	   public static ushort MENU_EVENT = 0x0008; 
	   public static ushort FOCUS_EVENT = 0x0010; 
	}

	// http://www.pinvoke.net/default.aspux/advapi32/ConvertSecurityDescriptorTo.html
	// http://www.pinvoke.net/default.aspux/advapi32/ConvertStringSecurityDescri.html
	internal class SecurityDescriptor
	{
		[Flags]
		private enum SecurityInformation : uint
		{
			OWNER_SECURITY_INFORMATION = 0x00000001,
			GROUP_SECURITY_INFORMATION = 0x00000002,
			DACL_SECURITY_INFORMATION = 0x00000004,
			SACL_SECURITY_INFORMATION = 0x00000008,
			PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000,
			PROTECTED_SACL_SECURITY_INFORMATION = 0x40000000,
			UNPROTECTED_DACL_SECURITY_INFORMATION = 0x20000000,
			UNPROTECTED_SACL_SECURITY_INFORMATION = 0x10000000,
		}

		[DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean ConvertSecurityDescriptorToStringSecurityDescriptor([In] Byte[] SecurityDescriptor, [In] Int32 RequestedStringSDRevision, [In] SecurityInformation SecurityInformation, out IntPtr StringSecurityDescriptor, out  Int32 StringSecurityDescriptorLen);

		[DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean ConvertStringSecurityDescriptorToSecurityDescriptor([In]String StringSecurityDescriptor, [In] UInt32 StringSDRevision, out IntPtr SecurityDescriptor, out Int32 SecurityDescriptorSize);

		/// <summary>
		/// Requests the owner, group, DACL and SACL parts in the string form; the system allocates
		/// the string behind the returned pointer and the caller then owns it.
		/// </summary>
		public static void ConvertSDtoStringSD(Byte[] securityDescriptor, out IntPtr stringSecurityDescriptorPtr,
		    out Int32 stringSecurityDescriptorSize)
		{
			var success = ConvertSecurityDescriptorToStringSecurityDescriptor(securityDescriptor, 1,
				SecurityInformation.OWNER_SECURITY_INFORMATION | SecurityInformation.GROUP_SECURITY_INFORMATION
				| SecurityInformation.DACL_SECURITY_INFORMATION | SecurityInformation.SACL_SECURITY_INFORMATION,
				   out stringSecurityDescriptorPtr, out stringSecurityDescriptorSize);
			if (!success)
			{
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// Builds a binary descriptor from its string form, handing back a system-allocated pointer
		/// and its byte size through the out parameters.
		/// </summary>
		public static void ConvertStringSDtoSD(String stringSecurityDescriptor,
		    out IntPtr securityDescriptorPtr, out int securityDescriptorSize)
		{
			var success = ConvertStringSecurityDescriptorToSecurityDescriptor(stringSecurityDescriptor, 1,
			    out securityDescriptorPtr, out securityDescriptorSize);
			if (!success)
			{
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}
}
