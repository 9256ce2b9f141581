/*
 * KeyMap binds a pair of modifiers and a key to an action, and LineEditor uses one to drive an
 * edit buffer from console key events. ReadLine starts a read and returns a task. Each later OnKey
 * either runs a bound action or inserts the typed character, then redraws the whole line on the
 * terminal from the position where the read began. Enter completes the task with the buffer's
 * display text and detaches the editor, so keys that arrive before the next ReadLine are refused.
 * _StartPos, _EndPos and _TermDirty let each redraw erase the range the previous one covered.
 */
namespace conlib
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Management.Automation.Language;
    using System.Threading.Tasks;
    using System.Diagnostics;

    public class KeyMap
    {
        /// <summary>
        /// Compares keys by value, so a tuple created at lookup time finds the entry stored by Add.
        /// </summary>
        class Comparer : IEqualityComparer<Tuple<ConsoleModifiers, ConsoleKey>>
        {
            public bool Equals(Tuple<ConsoleModifiers, ConsoleKey> x, Tuple<ConsoleModifiers, ConsoleKey> y)
            {
                return x.Item1 == y.Item1 && x.Item2 == y.Item2;
            }
            public int GetHashCode(Tuple<ConsoleModifiers, ConsoleKey> obj)
            {
                return obj.Item1.GetHashCode() ^ obj.Item2.GetHashCode();
            }
        }
        private Dictionary<Tuple<ConsoleModifiers, ConsoleKey>, Action> _Map = new Dictionary<Tuple<ConsoleModifiers, ConsoleKey>, Action>(new Comparer());
        /// <summary>
        /// Returns the map itself so that bindings can be chained. Binding the same pair of
        /// modifiers and key twice makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public KeyMap Add(ConsoleModifiers mod, ConsoleKey key, Action func)
        {
            _Map.Add(Tuple.Create(mod, key), func);
            return this;
        }
        /// <summary>
        /// Matches the exact set of modifiers, so a binding for Control alone does not match
        /// Control+Shift. When nothing is bound it returns false with no side effects, and the
        /// caller falls back to its own handling.
        /// </summary>
        public bool Invoke(ConsoleModifiers mod, ConsoleKey key)
        {
            Action func;
            if (!_Map.TryGetValue(Tuple.Create(mod,key), out func))
            {
                return false;
            }
            func();
            return true;
        }
    }

    /// <summary>
    /// The bindings are built once in the constructor and capture the _EditBuffer instance as it is
    /// at that moment, so that field must not be replaced later.
    /// </summary>
    class LineEditor : IKeyInputHandler
    {
        KeyMap _KeyMap = new KeyMap();
        EditBuffer _EditBuffer = new EditBuffer();
        /// <summary>
        /// _StartPos is where the read began, and _EndPos is the terminal cursor after the last
        /// redraw. _TermDirty tells whether that range holds drawn text that has to be erased.
        /// </summary>
        Coord _StartPos;
        Coord _EndPos;
        bool _TermDirty;

        /// <summary>
        /// Non-null only between ReadLine and the Enter that completes it. OnKey uses it as its
        /// reading flag.
        /// </summary>
        TaskCompletionSource<string> _TaskSource;
        ITextTerminal _TextTerm;

        public LineEditor(ITextTerminal term)
        {
            _TextTerm = term;
            _KeyMap.Add(ConsoleModifiers.Control, ConsoleKey.Z, _EditBuffer.PerformUndo)
                   .Add(ConsoleModifiers.Control, ConsoleKey.RightArrow, _EditBuffer.MoveWordRight)
                   .Add(ConsoleModifiers.Control, ConsoleKey.LeftArrow, _EditBuffer.MoveWordLeft)
                   .Add(ConsoleModifiers.Shift,   ConsoleKey.LeftArrow, _EditBuffer.SelectCharLeft)
                   .Add(ConsoleModifiers.Shift,   ConsoleKey.RightArrow, _EditBuffer.SelectCharRight)
                   .Add(ConsoleModifiers.Shift|ConsoleModifiers.Control, ConsoleKey.LeftArrow, _EditBuffer.SelectWordLeft)
                   .Add(ConsoleModifiers.Shift|ConsoleModifiers.Control, ConsoleKey.RightArrow,_EditBuffer.SelectWordRight)
                   .Add(ConsoleModifiers.Control, ConsoleKey.Y, CopyClipboard)
                   .Add(ConsoleModifiers.Control, ConsoleKey.Insert, CopyClipboard)
                   .Add(ConsoleModifiers.Control, ConsoleKey.X, CutClipboard)
                   .Add(ConsoleModifiers.Control, ConsoleKey.V, PasteClipboard)
                   .Add(0,                        ConsoleKey.Backspace, _EditBuffer.DeleteCharBefore)
                   .Add(0,                        ConsoleKey.Delete, () => {
                        // When there is a selection, Delete removes it instead of a single
                        // character. Backspace always goes straight to DeleteCharBefore.
                        if (_EditBuffer.HasSelection)
                        {
                            _EditBuffer.DeleteSelection();
                        }
                        else
                        {
                            _EditBuffer.DeleteCharAfter();
                        }
                   })
                   .Add(0,                        ConsoleKey.LeftArrow, _EditBuffer.MoveCursorLeft)
                   .Add(0,                        ConsoleKey.RightArrow, _EditBuffer.MoveCursorRight)
                   .Add(0,                        ConsoleKey.Escape, () => {
                        // Empties the buffer. OnKey then redraws, which erases the old text from
                        // the terminal.
                        Clear();
                   });
        }

        short TextColor { get; set; }

        short SelectionColor { get; set; }

        short PredictionTextColor { get; set; }

        /// <summary>
        /// Starts a fresh read: it empties the buffer and anchors drawing at the terminal's current
        /// cursor. Only one read is pending at a time. Calling this again before Enter replaces the
        /// task source, and the earlier task is left uncompleted.
        /// </summary>
        public Task<string> ReadLine()
        {
            _TaskSource = new TaskCompletionSource<string>();
            _EditBuffer.Clear(true);
            _StartPos = _TextTerm.CursorPos;
            _TermDirty = false;
            return _TaskSource.Task;
        }

        /// <summary>
        /// Returns false only when no read is pending. During a read every key is reported as
        /// handled, even one that matches no binding and carries no character.
        /// </summary>
        public bool OnKey(ConsoleKeyInfo keyRecord)
        {
            if (_TaskSource == null)
            {
                Trace.Write("Received key while not reading. Ignore\n");
                return false;
            }
            // Bindings take priority, so a bound key never inserts its character.
            var invoked = _KeyMap.Invoke(keyRecord.Modifiers, keyRecord.Key);
            if (!invoked)
            {
                // Enter is checked only after the map misses, and its modifiers are ignored, so
                // Shift+Enter also ends the line. This path returns without redrawing.
                if (keyRecord.Key == ConsoleKey.Enter)
                {
                    ProcessEnter();
                    return true;
                }
                // Keys without a character, such as function keys, change nothing but still
                // trigger a redraw.
                if (keyRecord.KeyChar != 0)
                {
                    _EditBuffer.InsertChar(keyRecord.KeyChar);
                }
            }
            UpdateTerminal();
            return true;
        }
        private void Clear()
        {
            _EditBuffer.Clear(true);
        }
        private void ProcessEnter()
        {
            // Moves to the start of the row below the last drawn text, but only if something was
            // drawn during this read. Otherwise the cursor stays where ReadLine found it.
            if (_TermDirty)
            {
                _TextTerm.CursorPos = new Coord(0, (short)(_EndPos.Y + 1));
            }
            // Cleared before SetResult so that later keys are ignored until the next ReadLine,
            // which the reader may start as soon as it has the result.
            var taskSource = _TaskSource;
            _TaskSource = null;
            taskSource.SetResult(_EditBuffer.DisplayText);
        }
        private void CopyClipboard()
        {
            // With no selection, nothing is copied and the clipboard keeps its contents.
            var range = _EditBuffer.GetSelection();
            if (String.IsNullOrEmpty(range))
            {
                return;
            }
            Clipboard.SetData(range);
        }
        private void CutClipboard()
        {
            var range = _EditBuffer.GetSelection();
            if (String.IsNullOrEmpty(range))
            {
                return;
            }
            Clipboard.SetData(range);
            // The text is deleted only after the clipboard holds it.
            _EditBuffer.DeleteSelection();
        }

        private void PasteClipboard()
        {
            var paste = Clipboard.GetData();
            _EditBuffer.InsertAtCursor(paste);
        }

        /// <summary>
        /// Redraws the whole line on every key. It erases the previous range, lays the text out
        /// from _StartPos, and then places the cursor.
        /// </summary>
        private void UpdateTerminal()
        {
            if (_TermDirty)
            {
                _TextTerm.ClearRange(_StartPos, _EndPos);
                _TermDirty = false;
            }

            _TextTerm.CursorPos = _StartPos;
            short textAttr = _TextTerm.TextColor;
            // The first row begins at the prompt column _StartPos.X and wrapped rows begin at
            // column 0, with no height limit. Characters without an attribute of their own take
            // the terminal's current text color.
            var layout = new TextLayout(_EditBuffer.DisplayText, x => textAttr, _StartPos.X, 0, _TextTerm.Width, -1);
            layout.Draw(_TextTerm.GetRenderTarget(), new Coord(0, _StartPos.Y));
            // Writing the text moves the terminal cursor past it. That position becomes _EndPos,
            // the end of the range that the next redraw erases.
            _TextTerm.Write(_EditBuffer.DisplayText);
            _EndPos = _TextTerm.CursorPos;
            // GetCharPosition measures from row 0, so the start row is added back. Its X already
            // includes the start column.
            var cursorPos = layout.GetCharPosition(_EditBuffer.Cursor);
            _TextTerm.CursorPos = new Coord(cursorPos.X, (short)(cursorPos.Y + _StartPos.Y));
            _TermDirty = true;
        }
    }
}
