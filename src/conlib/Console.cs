/*
 * Wraps the Win32 console API used to drive a console screen: standard handles, screen buffers,
 * cell reads and writes, cursor, modes and raw input records. The standard input and output
 * handles are looked up once on first use and then shared by every caller through static fields.
 * Most wrappers turn a false result from the native call into an exception, but
 * SetConsoleWindowInfo returns the flag and ReadConsoleInput returns null instead. InitInputMode
 * is meant to run before input records are read, so typed keys are not echoed and buffer resizes
 * show up as input events.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;
using Microsoft.Win32.SafeHandles;

namespace conlib
{
    internal class Console
    {
		/// <summary>
		/// The well-known standard-handle identifiers -10 and -11 are kept as uint for
		/// GetStdHandle; unchecked wraps them, so -10 becomes 0xFFFFFFF6.
		/// </summary>
		private static uint StdInput = unchecked((uint)-10);
		private static uint StdOutput = unchecked((uint)-11);
		public static uint ENABLE_ECHO_INPUT = 0x0004;
		public static uint ENABLE_WINDOW_INPUT = 0x0008;

		/// <summary>
		/// Null until the matching property is first read, after which that property returns the
		/// stored handle.
		/// </summary>
		private static SafeFileHandle _Input = null;
		private static SafeFileHandle _Output = null;

		[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool SetConsoleActiveScreenBuffer(SafeFileHandle hConsoleOutput);
		[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool SetConsoleScreenBufferSize(SafeFileHandle hConsoleOutput, Coord size);
		[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool SetConsoleWindowInfo(SafeFileHandle hConsoleOutput, bool bAbsolute,
			[In] ref SmallRect lpConsoleWindow);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern SafeFileHandle GetStdHandle(uint handle);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetStdHandle(uint handle, SafeFileHandle val);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern SafeFileHandle CreateConsoleScreenBuffer(
			uint dwDesiredAccess, uint dwShareMode, ref SECURITY_ATTRIBUTES lpSecurityAttributes, uint dwFlags, IntPtr lpScreenBufferData);
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool GetConsoleScreenBufferInfo(SafeFileHandle hConsoleOutput,
		   out ConsoleScreenBufferInfo lpConsoleScreenBufferInfo);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool ReadConsoleOutputW(SafeFileHandle hConsoleOutput,
			[Out, MarshalAs(UnmanagedType.LPArray)] CharInfo[] lpBuffer,
			Coord dwBufferSize, Coord dwBufferCoord, ref SmallRect lpReadRegion);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool WriteConsoleOutputW(SafeFileHandle hConsoleOutput,
			[In, MarshalAs(UnmanagedType.LPArray)] CharInfo[] lpBuffer,
			Coord dwBufferSize, Coord dwBufferCoord, ref SmallRect lpWriteRegion);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetConsoleCursorPosition(SafeFileHandle hConsoleOutput, Coord dwCursorPosition);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetConsoleCursorInfo(SafeFileHandle hConsoleOutput, ref ConsoleCursorInfo lpConsoleCursorInfo);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetConsoleMode(SafeFileHandle hConsoleOutput, uint mode);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetConsoleMode(SafeFileHandle hConsoleOutput, out uint mode);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		private static extern bool ReadConsoleInput(
			 SafeFileHandle hConsoleInput,
			 [Out] INPUT_RECORD[] lpBuffer,
			 uint nLength,
			 out uint lpNumberOfEventsRead);

		/// <summary>
		/// Changes only two bits of the existing input mode: echo is cleared and window input is
		/// set, so buffer-size changes arrive as WINDOW_BUFFER_SIZE_EVENT records and all other
		/// mode bits stay as they were.
		/// </summary>
		public static void InitInputMode()
		{
			var handle = StdInputHandle;
			var cmode = GetConsoleMode(handle);
			cmode &= ~ENABLE_ECHO_INPUT;
			cmode |= ENABLE_WINDOW_INPUT;
			SetConsoleMode(handle, cmode);
		}

		public static void SetActiveBuffer(ScreenBuffer buffer)
		{
			if (!SetConsoleActiveScreenBuffer(buffer.Buffer))
			{
				throw new System.InvalidOperationException();
			}
		}

		/// <summary>
		/// The first read calls GetStdHandle and throws InvalidOperationException when the handle
		/// is invalid; later reads reuse _Input.
		/// </summary>
		public static SafeFileHandle StdInputHandle
		{
			get
			{
				if (_Input == null)
				{
					_Input = GetStdHandle(StdInput);
					if (_Input.IsInvalid) { throw new InvalidOperationException(); }
				}
				return _Input;
			}
		}

		public static SafeFileHandle StdOutputHandle
		{
			get
			{
				if (_Output == null)
				{
					_Output = GetStdHandle(StdOutput);
					if (_Output.IsInvalid) { throw new InvalidOperationException(); }
				}
				return _Output;
			}
			// Redirects the process's standard output to the given handle, throwing when the
			// system refuses.
			set
			{
				if (!SetStdHandle(StdOutput, value))
				{
					throw new System.InvalidOperationException();
				}
			}
		}

		public static ConsoleScreenBufferInfo GetConsoleScreenBufferInfo(SafeFileHandle hConsoleOutput)
		{
			var info = new ConsoleScreenBufferInfo();
			if (!GetConsoleScreenBufferInfo(hConsoleOutput, out info))
			{
				throw new System.NotSupportedException();
			}
			return info;
		}

		/// <summary>
		/// The buffer gets read and write access, can be shared for reading and writing, and its
		/// handle is inheritable by child processes; a zero security descriptor means default
		/// security, and an invalid result throws.
		/// </summary>
		public static SafeFileHandle CreateScreenBuffer()
		{
			var securityAttributes = new SECURITY_ATTRIBUTES();
			securityAttributes.nLength = Marshal.SizeOf(securityAttributes);
			securityAttributes.lpSecurityDescriptor = (IntPtr)0;
			securityAttributes.bInheritHandle = 1;
            const uint GENERIC_READ_WRITE = 0xC0000000; // GENERIC_READ(0x80000000) | GENERIC_WRITE(0x40000000)
            const uint FILE_SHARE_READ_WRITE = 0x00000003; // FILE_SHARE_READ(0x00000001) | FILE_SHARE_WRITE(0x00000002)
			var bufferHandle = CreateConsoleScreenBuffer(
				GENERIC_READ_WRITE, FILE_SHARE_READ_WRITE, ref securityAttributes, 1, IntPtr.Zero);
			if (bufferHandle.IsInvalid)
			{
				throw new System.InvalidOperationException();
			}

			return bufferHandle;
		}

		/// <summary>
		/// lpReadRegion is passed by value, so the native call adjusts only a local copy and the
		/// caller never sees the region actually read; any failure throws.
		/// </summary>
		public static void ReadOutput(SafeFileHandle hConsoleOutput, CharInfo[] lpBuffer,
			Coord dwBufferSize, Coord dwBufferCoord, SmallRect lpReadRegion)
		{
			if (!ReadConsoleOutputW(hConsoleOutput, lpBuffer, dwBufferSize, dwBufferCoord, ref lpReadRegion))
			{
				throw new System.InvalidOperationException();
			}
		}

		public static void WriteOutput(SafeFileHandle hConsoleOutput, CharInfo[] lpBuffer,
			Coord dwBufferSize, Coord dwBufferCoord, SmallRect lpWriteRegion)
		{
			if (!WriteConsoleOutputW(hConsoleOutput, lpBuffer, dwBufferSize, dwBufferCoord, ref lpWriteRegion))
			{
				throw new System.InvalidOperationException();
			}
		}

		public static uint GetConsoleMode(SafeFileHandle hConsoleOutput)
		{
			uint mode;
			GetConsoleMode(hConsoleOutput, out mode);
			return mode;
		}

		public static void SetBufferSize(SafeFileHandle hBuffer, Coord coord)
		{
			if (!SetConsoleScreenBufferSize(hBuffer, coord))
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// bAbsolute is true, so the rectangle gives absolute buffer coordinates for the window,
		/// not offsets from the current window; failure comes back as false, not as an exception.
		/// </summary>
		public static bool SetConsoleWindowInfo(SafeFileHandle hConsoleOutput, SmallRect lpConsoleWindow)
		{
			return SetConsoleWindowInfo(hConsoleOutput, true, ref lpConsoleWindow);
		}

		public static void SetCursorPosition(SafeFileHandle hConsoleOutput, Coord dwCursorPosition)
		{
			if (!SetConsoleCursorPosition(hConsoleOutput, dwCursorPosition))
			{
				throw new InvalidOperationException();
			}
		}

		public static ConsoleCursorInfo GetConsoleCursorInfo(SafeFileHandle hConsoleOutput)
		{
			ConsoleCursorInfo info = new ConsoleCursorInfo();
			if (!GetConsoleCursorInfo(hConsoleOutput, ref info))
			{
				throw new InvalidOperationException();
			}

			return info;
		}

		/// <summary>
		/// Asks for exactly one record through a one-element buffer, which the native call fills
		/// in; the method yields null when the call fails instead of throwing.
		/// </summary>
		public static INPUT_RECORD? ReadConsoleInput(SafeFileHandle hConsoleInput)
		{
			var buffers = new INPUT_RECORD[1];
			uint nRead = 0u;
			if (!ReadConsoleInput(hConsoleInput, buffers, 1u, out nRead))
			{
				return null;
			}
			else
			{
				return buffers[0];
			}
		}
    }
}
