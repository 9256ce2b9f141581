/*
 * Walks a string one logical unit at a time, classing each unit as a plain character, a line break
 * (CR LF counts as one), a lone carriage return, a tab, or an ESC [ ... m attribute sequence whose
 * number becomes Attributes. Callers loop on ReadNext and read Type, Value, Attributes and Index
 * after each true result.
 */
using System;
using System.Collections.Generic;

namespace conlib
{
    class EscapeStringReader
    {
        string _Data;
        int _Pos;

        public enum CharType
        {
            Char,
            NewLine,
            CarriageReturn,
            Tab,
            Escape,
        }

        public EscapeStringReader(string s)
        {
            _Data = s;
            _Pos = 0;
        }

        public bool IsEnd
        {
            get { return _Pos == _Data.Length; }
        }

        public bool ReadNext()
        {
            if (_Pos == _Data.Length)
            {
                return false;
            }

            char next = ReadChar();
            switch (next)
            {
                case '\r':
                    // CR LF is consumed as one NewLine, and Index then points at the LF.
                    if (PeekChar() == '\n')
                    {
                        _Pos++;
                        _Type = CharType.NewLine;
                    }
                    else
                    {
                        _Type = CharType.CarriageReturn;
                    }
                    break;
                case '\n':
                    _Type = CharType.NewLine;
                    break;
                case '\t':
                    _Type = CharType.Tab;
                    break;
                case (char)27:
                    // [
                    if (PeekChar() == '[')
                    {
                        // The bracket is skipped here and ReadEscape consumes the rest through its
                        // final character.
                        _Pos++;
                        ReadEscape();
                        _Type = CharType.Escape;
                    }
                    break;
                default:
                    _Type = CharType.Char;
                    // Value is set only for plain characters; other types leave it as it was.
                    _Value = next;
                    break;
            }
            return true;
        }

        public int Index
        {
            // The position of the last character consumed, which for a multi-character unit is its
            // end.
            get { return _Pos - 1; }
        }
        CharType _Type;
        short _Attrs;
        char _Value;

        public CharType Type { get { return _Type; } }
        public char Value { get { return _Value; } }
        public short Attributes { get { return _Attrs; } }

        char ReadChar()
        {
            if (_Pos == _Data.Length)
            {
                // Reading past the end gives a NUL, which ReadEscape treats as a stop character.
                return '\0';
            }

            char c = _Data[_Pos];
            _Pos++;
            return c;
        }

        char PeekChar()
        {
            if (_Pos == _Data.Length)
            {
                return '\0';
            }
            return _Data[_Pos];
        }

        void ReadEscape()
        {
            List<string> n = new List<string>();
            string s = "";
            char c;
            while (true)
            {
                c = ReadChar();
                if (Char.IsWhiteSpace(c))
                {
                    continue;
                }
                else if (c == ';')
                {
                    n.Add(s);
                    s = "";
                }
                else if (c == 'm')
                {
                    _Attrs = 0;
                    // Only the digits after the last semicolon are parsed; earlier groups
                    // collected in n are dropped. Example: ESC [1;32m sets Attributes to 32. An
                    // empty group or one beyond the Int16 range gives 0.
                    Int16.TryParse(s, out _Attrs);
                    n.Clear();
                    break;
                }
                else if (Char.IsDigit(c))
                {
                    s += c;
                }
                else
                {
                    // Any other character is consumed and ends the sequence without changing
                    // Attributes.
                    break;
                }
            }
        }
    }
}
