/*
 * Declares value types for passing console data to native code. CharInfo uses explicit offsets to
 * pack a character union and a 16-bit attribute. The other structs hold cursor, screen buffer,
 * focus, menu, mouse and security attribute fields as plain sequential members.
 */
using System;
using System.Runtime.InteropServices;

namespace conlib
{
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    public struct CharInfo
    {
        [FieldOffset(0)] public CharUnion Char;
        /// <summary>
        /// Offset 2 sits right after the two-byte UTF-16 char at offset 0, so the character and its
        /// attribute fill four bytes with no gap.
        /// </summary>
        [FieldOffset(2)] public short Attributes;
    }

    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    public struct CharUnion
    {
        [FieldOffset(0)] public char UnicodeChar;
    }

    public struct ConsoleCursorInfo
    {
        public uint dwSize;
        public int bVisible;
    }

    public struct ConsoleScreenBufferInfo
    {
        public Coord dwSize;
        public Coord dwCursorPosition;
        public ushort wAttributes;
        public SmallRect srWindow;
        public Coord dwMaximumWindowSize;
    }

    public struct FOCUS_EVENT_RECORD
    {
        public uint bSetFocus;
    }
    public struct MENU_EVENT_RECORD
    {
        public uint dwCommandId;
    }
    public struct MOUSE_EVENT_RECORD
    {
        public Coord dwMousePosition;
        public uint dwButtonState;
        public uint dwControlKeyState;
        public uint dwEventFlags;
    }
    public struct SECURITY_ATTRIBUTES
    {
        public Int32 nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }
}
