using System;
using System.Collections.Generic;
using System.Linq;

namespace conlib
{
    /// <summary>
    /// Input edit buffer. Maintain history of items.
    /// Doesn't do color or formatting (yet). The buffer works around async completion system. The completion
    /// providers will always have previous state of edit buffer and will return completions as results.
    /// Results must be filtered according to current text. DisplayText shows current text to user
    /// and UserText shows text from completion results.
    /// </summary>
    class EditBuffer
    {
        string _UserText = "";
        string _DisplayText = "";
        int _nCursor;
        /// <summary>
        /// Length of the prefix of _UserText that is confirmed to match _DisplayText; edits past it
        /// rebuild the user text from the display text.
        /// </summary>
        int _nCommit = 0;
        /// <summary>
        /// Set when the display text no longer contains the user text in order, so the next edit
        /// takes the display text as the new user text.
        /// </summary>
        bool _ForceCommit = false;

        Stack<UndoEntry> _UndoStack = new Stack<UndoEntry>();

        int _nSelectionStart = -1;
        int _nSelectionEnd = -1;
        // The value of cursor for where we last did select, we cannot select same location twice
        int _nSelectCursor;

        public void Clear(bool eraseUndo = true)
        {
            _UserText = "";
            _DisplayText = "";
            _nCursor = 0;
            _nCommit = 0;
            _ForceCommit = false;
            ResetSelection();
            if (eraseUndo)
            {
                ClearUndo();
            }
        }

        /// <summary>
        /// Internal display text. Don't use it for completion.
        /// </summary>
        public string DisplayText
        { 
            get 
            {
                return _DisplayText;
            }
            set 
            {
                // Saved before the change so undo brings back the text as it was before a
                // completion was picked.
                SaveUndo();
                _DisplayText = value;
                _ForceCommit = false;
                // Recomputes the commit point against the new display text and may set the
                // force-commit flag.
                UpdateDisplayText();
            }
        }
        /// <summary>
        /// Check user text for completions.
        /// </summary>
        public string UserText
        {
            get { return _UserText; }
            set
            {
                _UserText = value;
                // Display text and user text agree after this, so no suggested tail is shown.
                _DisplayText = _UserText;
                _nCommit = _UserText.Length;
                _nCursor = _UserText.Length;
            }
        }

        /// <summary>
        /// Get/set cursor position.
        /// </summary>
        public int Cursor
        {
            get { return _nCursor; }
            set { _nCursor = value; }
        }
        /// <summary>
        /// True if there is a visual selection.
        /// </summary>
        public bool HasSelection
        {
            get { return _nSelectionStart != -1; }
        }
        /// <summary>
        /// First index of selection related to display text
        /// </summary>
        public int SelectionStart
        {
            get { return _nSelectionStart; } 
        }
        /// <summary>
        /// Last index of select related to display text
        /// </summary>
        public int SelectionEnd
        {
            get { return _nSelectionEnd; }
        }

        public event Action OnUserTextChanged;

        /// <summary>
        /// Delete character before the cursor.
        /// </summary>
        public void DeleteCharBefore()
        {
            if (_nCursor > 0)
            {
                UpdateUserText(_nCursor - 1, 1, "", false);
                _nCursor--;
            }
        }

        /// <summary>
        /// Delete character after cursor.
        /// </summary>
        public void DeleteCharAfter()
        {
            if (_nCursor >= _DisplayText.Length)
            {
                return;
            }
            UpdateUserText(_nCursor, 1, "", false);
        }

        /// <summary>
        /// Delete selection if any
        /// </summary>
        public void DeleteSelection()
        {
            if (!HasSelection)
            {
                return;
            }
            // Selection end is inclusive, as in GetSelection. The cursor goes to where the
            // selection began, inside the shortened text.
            int nStart = _nSelectionStart;
            UpdateUserText(nStart, _nSelectionEnd - nStart + 1, "", true);
            _nCursor = nStart;
        }

        /// <summary>
        /// Move the cursor one char to the left.
        /// </summary>
        public void MoveCursorLeft()
        {
            MoveCursorLeft(ResetSelection);
        }

        private void MoveCursorLeft(Action func)
        {
            if (_nCursor > 0)
            {
                _nCursor--;
            }
            if (func != null)
            {
                func();
            }
        }

        /// <summary>
        /// Move the cursor one char to the right.
        /// </summary>
        public void MoveCursorRight()
        {
            MoveCursorRight(ResetSelection);
        }
        private void MoveCursorRight(Action func)
        {
            if (_nCursor < _DisplayText.Length)
            {
                _nCursor++;
            }
            if (func != null)
            {
                func();
            }
        }

        /// <summary>
        /// Move the cursor left to the beginning of the word.
        /// </summary>
        public void MoveWordLeft()
        {
            MoveWordLeft(ResetSelection);
        }

        /// <summary>
        /// Move the cursor left to the beginning of the word.
        /// </summary>
        private void MoveWordLeft(Action func)
        {
            // At the start of the line or on an empty line the cursor stays put and the selection
            // callback is not run.
            if (_nCursor == 0 || _DisplayText.Length == 0)
            {
                return;
            }

            // Clamped because the cursor may sit one past the last character.
            int i = Math.Min(_nCursor, _DisplayText.Length - 1);
            if (_DisplayText[i] == ' ')
            {
                // On a space: skip back over spaces, then to the space before that word, landing
                // on the word's first letter.
                int nSpace = _DisplayText.Find(i, true, c => c != ' ');
                nSpace = _DisplayText.Find(nSpace, true, c => c == ' ');
                _nCursor = nSpace >= 0 ? nSpace + 1 : 0;
            }
            else if (i > 0 && _DisplayText[i - 1] == ' ')
            {
                int jj = _DisplayText.Find(i - 1, true, c => c != ' ');
                jj = _DisplayText.Find(jj, true, c => c == ' ');
                _nCursor = jj >= 0 ? jj + 1 : 0;
            }
            else
            {
                // Inside a word: go to the character after the nearest space to the left, or to 0.
                int jj = _DisplayText.Find(i-1, true, c => c == ' ');
                _nCursor = jj >= 0 ? jj + 1 : 0;
            }

            if (func != null)
            {
                func();
            }
        }

        /// <summary>
        /// Move right to the beginning of next word.
        /// </summary>
        public void MoveWordRight()
        {
            MoveWordRight(ResetSelection);
        }

        private void MoveWordRight(Action func)
        {
            // At the end of the line or on an empty line the cursor stays put and the selection
            // callback is not run.
            if (_nCursor == _DisplayText.Length || _DisplayText.Length == 0)
            {
                return;
            }

            int i = Math.Min(_nCursor, _DisplayText.Length - 1);
            if (_DisplayText[i] == ' ')
            {
                int nSpace = _DisplayText.Find(i, false, c => c != ' ');
                _nCursor = nSpace >= 0 ? nSpace : _DisplayText.Length;
            }
            else
            {
                // Skip to the end of the word, then over the spaces; with no later word the cursor
                // goes to the end of the line.
                int jj = _DisplayText.Find(i, false, c => c == ' ');
                jj = _DisplayText.Find(jj, false, c => c != ' ');
                _nCursor = jj >= 0 ? jj : _DisplayText.Length;
            }

            if (func != null)
            {
                func();
            }
        }

        /// <summary>
        /// Insert characer at cursor.
        /// </summary>
        public void InsertChar(char c)
        {
            UpdateUserText(_nCursor, 0, c.ToString(), false);
            _nCursor++;
        }

        /// <summary>
        /// Perform last undo.
        /// </summary>
        public void PerformUndo()
        {
            if (_UndoStack.Count == 0)
            {
                return;
            }

            // Restores text and cursor; the commit point follows the restored user text, so the
            // next edit does not take the display text for new data. The selection is dropped, as
            // it may lie past the restored text.
            var ue = _UndoStack.Pop();
            _UserText = ue.UserText;
            _DisplayText = ue.DisplayText;
            _nCursor = ue.Cursor;
            _nCommit = _UserText.Length;
            ResetSelection();
        }
        /// <summary>
        /// Clear undo data stack.
        /// </summary>
        public void ClearUndo()
        {
            _UndoStack.Clear();
        }

        /// <summary>
        /// Select by one character left
        /// </summary>
        public void SelectCharLeft()
        {
            // Left moves first and right moves after, so the selection covers the character the
            // cursor passes over in both directions.
            MoveCursorLeft(null);
            UpdateSelectionOnMove(-1);
        }
        /// <summary>
        /// Select by one character right
        /// </summary>
        public void SelectCharRight()
        {
            UpdateSelectionOnMove(1);
            MoveCursorRight(null);
        }

        /// <summary>
        /// Select to beginning of previous word, including startup whitespaces
        /// </summary>
        public void SelectWordLeft()
        {
            int nFrom = _nCursor;
            MoveWordLeft(() => SelectPassedOver(nFrom));
        }

        /// <summary>
        /// Same as SelectWordLeft but go right
        /// </summary>
        public void SelectWordRight()
        {
            int nFrom = _nCursor;
            MoveWordRight(() => SelectPassedOver(nFrom));
        }

        /// <summary>
        /// Selects what the cursor passed over since nFrom one character at a time, so a word
        /// move selects exactly as the character moves do.
        /// </summary>
        void SelectPassedOver(int nFrom)
        {
            int nTo = _nCursor;
            _nCursor = nFrom;
            while (_nCursor > nTo)
            {
                SelectCharLeft();
            }
            while (_nCursor < nTo)
            {
                SelectCharRight();
            }
        }

        /// <summary>
        /// Reset selection.
        /// </summary>
        void ResetSelection()
        {
            _nSelectionStart = _nSelectionEnd = -1;
            _nSelectCursor = -1;
        }

        /// <summary>
        /// Insert string at cursor.
        /// </summary>
        public void InsertAtCursor(string s)
        {
            UpdateUserText(_nCursor, 0, s, true);
            _nCursor += s.Length;
        }
        /// <summary>
        /// Return the selection. Null if there is no selection.
        /// </summary>
        public string GetSelection()
        {
            if (_nSelectionStart == -1)
                return null;
            // Selection end is inclusive here: start 2, end 4 gives three characters.
            string s = DisplayText.Substring(_nSelectionStart, _nSelectionEnd - _nSelectionStart + 1);
            return s;
        }

        /// <summary>
        /// Replace some text in the user text field. This will effectively reset the display text and 
        /// completion should query again.
        /// </summary>
        void UpdateUserText(int start, int length, string replace, bool saveUndo)
        {
            // Length before the edit; a shorter result means text was removed and the suggested
            // tail is dropped.
            int len = _UserText.Length;
            if (_ForceCommit)
            {
                SaveUndo();
                // Take the display text up to the edited range as the new user text, keeping
                // accepted completion text.
                _UserText = _DisplayText.Substring(0, start + length);
                _ForceCommit = false;
            }
            else if (start + length > _nCommit || _nCommit > _UserText.Length)
            {
                // We have entirely new data (user or completion provider)
                SaveUndo();
                _UserText = _DisplayText.Substring(0, start + length);
            }
            else if (saveUndo)
            {
                SaveUndo();
            }
            // Replace here is the string extension taking start, length and replacement text.
            _UserText = _UserText.Replace(start, length, replace);
            _nCommit = _UserText.Length;
            ResetSelection();

            // Keep the suggested tail only while the display text still starts with the new user
            // text, ignoring case.
            if (len > _UserText.Length || !_DisplayText.StartsWith(
                _UserText, StringComparison.OrdinalIgnoreCase))
            {
                _DisplayText = _UserText;
            }

            if (OnUserTextChanged != null)
            {
                OnUserTextChanged();
            }
        }

        void UpdateSelectionOnMove(int dir)
        {
            // A move that left the cursor in place does not change the selection again.
            if (_nSelectCursor == _nCursor)
            {
                return;
            }
            if (_nSelectionStart == -1)
            {
                // Begin selection
                _nSelectionStart = _nCursor;
                _nSelectionEnd = _nCursor;
            }
            else if (_nCursor > _nSelectionEnd)
            {
                _nSelectionEnd = _nCursor;
            }
            else if (_nCursor < _nSelectionStart)
            {
                _nSelectionStart = _nCursor;
            }
            else if (dir > 0)
            {
                _nSelectionStart = _nCursor;
            }
            else
            {
                // End is inclusive, so it sits one before the cursor; clamped so it never goes
                // below 0.
                _nSelectionEnd = Math.Max(0, _nCursor - 1);
            }
            _nSelectCursor = _nCursor;
        }

        /// <summary>
        /// Matches user text characters in order, ignoring case, inside the display text. Example:
        /// user "gc" in display "Get-Child" matches G at 0 and C at 4, so the commit point is 5,
        /// just past the last match.
        /// </summary>
        void UpdateDisplayText()
        {
            int i;
            int j = 0;
            // j moves past each match, so each user character takes its own display character.
            for (i = 0; i < _UserText.Length; i++, j++)
            {
                for (; j < _DisplayText.Length; j++)
                {
                    if (Char.ToLower(_UserText[i]) == Char.ToLower(_DisplayText[j]))
                    {
                        break;
                    }
                }
                if( j == _DisplayText.Length)
                {
                    _ForceCommit = true;
                    break; // No match, force commit.
                }
            }
            // On a miss j equals the display length, so the whole display text counts as
            // committed.
            _nCommit = j;
        }

        void SaveUndo()
        {
            _UndoStack.Push(new UndoEntry { Cursor = _nCursor, DisplayText = _DisplayText, UserText = _UserText });
        }

        class UndoEntry
        {
            public string UserText;
            public string DisplayText;
            public int Cursor;
        }
    }
}
