/*
 * Single-line console input editor built on EditBuffer. Key presses first go through a KeyMap of
 * buffer, clipboard and history actions; unbound keys either drive the prediction list or history,
 * or are typed in as characters. Each edit the buffer reports starts a new cancellable prediction
 * query while predictions are on, and its results are posted back to the window manager and shown
 * in a PredictionWindow under the edited text. UpdateLayout has to run before OnPaint, because it
 * builds the prompt and edit layouts that painting draws and places the prediction window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace conlib
{
    public class EditWindow : Window
    {
        /// <summary>
        /// Height in rows of the prediction window when it is first created; UpdateLayout later
        /// stretches it to the client height left under the text.
        /// </summary>
        const int _PredictionHeight = 5;

        public short TextColor = StockObjects.NormalText;
        public short SelectionColor = StockObjects.SelectedText;
        public short PredictionTextColor = StockObjects.NormalText;
        public short PredictionCursorColor = StockObjects.ListCursor;

        KeyMap _KeyMap = new KeyMap();

        /// <summary>
        /// Query state shared by UpdatePrediction and its continuations: callers set the query
        /// source, and the task and cancel source belong to the query in flight and are replaced by
        /// each new one.
        /// </summary>
        public IInputPredictionQuery _InputPrediction;
        public Task<IEnumerable<IPredictionItem>> _InputPredictionTask;
        public CancellationTokenSource _InputPredictionCancelSource;

        IHistoryProvider _History;

        string _Prompt = "";
        EditBuffer _EditBuffer = new EditBuffer();
        ITextLayout _PromptLayout;
        ITextLayout _EditLayout;
        PredictionWindow _Prediction;

        bool _Focus = true;
        // -1 is the edit value, otherwise, it's an examined index
        int _HistoryIndex = -1;
        bool _ShowPrediction = true;

        public EditWindow(IWindowManager wm, SmallRect rect) :
            base(wm, rect)
        {
            // These bindings are checked before any other key handling in OnKey. Ctrl+Y and
            // Ctrl+Insert both copy, and Ctrl+E steps back through history the way Up does when no
            // prediction list is open.
            _KeyMap
                .Add(ConsoleModifiers.Control, ConsoleKey.Z, _EditBuffer.PerformUndo)
                .Add(ConsoleModifiers.Control, ConsoleKey.RightArrow, _EditBuffer.MoveWordRight)
                .Add(ConsoleModifiers.Control, ConsoleKey.LeftArrow, _EditBuffer.MoveWordLeft)
                .Add(ConsoleModifiers.Shift, ConsoleKey.LeftArrow, _EditBuffer.SelectCharLeft)
                .Add(ConsoleModifiers.Shift, ConsoleKey.RightArrow, _EditBuffer.SelectCharRight)
                .Add(ConsoleModifiers.Shift | ConsoleModifiers.Control, ConsoleKey.LeftArrow, _EditBuffer.SelectWordLeft)
                .Add(ConsoleModifiers.Shift | ConsoleModifiers.Control, ConsoleKey.RightArrow, _EditBuffer.SelectWordRight)
                .Add(ConsoleModifiers.Control, ConsoleKey.Y, CopyClipboard)
                .Add(ConsoleModifiers.Control, ConsoleKey.Insert, CopyClipboard)
                .Add(ConsoleModifiers.Control, ConsoleKey.X, CutClipboard)
                .Add(ConsoleModifiers.Control, ConsoleKey.V, PasteClipboard)
                .Add(ConsoleModifiers.Control, ConsoleKey.E, PreviousHistory) // ctrl+e
                .Add(ConsoleModifiers.Control, ConsoleKey.P, () => ShowPrediction = !ShowPrediction) // ctrl+p
                .Add(0, ConsoleKey.Backspace, _EditBuffer.DeleteCharBefore)
                .Add(0, ConsoleKey.Delete, () => {
                    if (_EditBuffer.HasSelection)
                    {
                        _EditBuffer.DeleteSelection();
                    }
                    else
                    {
                        _EditBuffer.DeleteCharAfter();
                    }})
                .Add(0, ConsoleKey.LeftArrow, _EditBuffer.MoveCursorLeft)
                .Add(0, ConsoleKey.RightArrow, _EditBuffer.MoveCursorRight)
                .Add(0, ConsoleKey.Enter, ProcessEnter)
                .Add(0, ConsoleKey.Tab, () => {
                    // Tab accepts the completion on display. Making the display text the user text
                    // puts the commit point and cursor at its end, and that setter does not raise
                    // OnUserTextChanged, so no new query starts.
                    if (_ShowPrediction)
                    {
                        _EditBuffer.UserText = _EditBuffer.DisplayText;
                    }
                    })
                .Add(0, ConsoleKey.Escape, () => {
                    // With a prediction list open, Escape closes it and turns predictions off by
                    // setting the field directly, so nothing is queried again. The display text
                    // falls back to what the user typed, which saves an undo step. With no list
                    // open, Escape clears the whole input.
                    if (_Prediction != null)
                    {
                        _Prediction = null; _ShowPrediction = false;
                        _EditBuffer.DisplayText = _EditBuffer.UserText;
                    }
                    else
                    {
                        Clear();
                    }
                    })
                ;

            // Raised by buffer edits such as typing, deleting and pasting, but not by undo or by
            // assigning UserText or DisplayText. It queries predictions again, then drops the
            // history position once the text differs from the loaded entry, so the next Up or Down
            // starts again from an end of the history.
            _EditBuffer.OnUserTextChanged += () => {
                UpdatePrediction(_EditBuffer.UserText);
                // Loading an entry sets UserText, which does not raise this event. The index
                // therefore survives until the first real edit, and an edit that leaves the text
                // equal to the entry keeps it.
                if (_HistoryIndex != -1 && _EditBuffer.UserText != _History[_HistoryIndex])
                {
                    // Edit buffer was edited.
                    Trace.WriteLine("Entry set from history was edited. Reset index");
                    _HistoryIndex = -1;
                }
                if (OnUserTextChanged != null) { OnUserTextChanged();}
            };
        }

        public string Prompt
        {
            get { return _Prompt; }
            // Dropping the prompt layout makes the next UpdateLayout rebuild it from the new
            // prompt.
            set { _Prompt = value; _PromptLayout = null; Repaint();} 
        }

        public string DisplayText
        {
            get
            {
                return _EditBuffer.DisplayText;
            }
        }

        public string UserText
        {
            get
            {
                return _EditBuffer.UserText;
            }
        }

        /// <summary>
        /// The prompt followed by the display text, including any completion shown past what the
        /// user typed.
        /// </summary>
        public string Content
        {
            get
            {
                return _Prompt + _EditBuffer.DisplayText;
            }
        }

        public bool ShowPrediction
        {
            get { return _ShowPrediction; }
            // Turning predictions on queries at once with the current user text; turning them off
            // drops the list, but a query already running is not cancelled.
            set { _ShowPrediction = value;
            if (_ShowPrediction)
            {
                UpdatePrediction(_EditBuffer.UserText);
            }
            else
            {
                _Prediction = null;
                Repaint();
            }
            }
        }

        public IInputPredictionQuery InputPrediction
        {
            get { return _InputPrediction; }
            set { _InputPrediction = value; }
        }

        public IHistoryProvider History
        {
            get { return _History; }
            set { _History = value; }
        }

        public int HistoryIndex
        {
            get { return _HistoryIndex; }
        }

        public bool Focus
        {
            get { return _Focus; }
            set { _Focus = value; }
        }

        /// <summary>
        /// Also wipes the undo history. Setting ShowPrediction cancels any query in flight, and
        /// because the user text is now empty it also drops the list.
        /// </summary>
        public void Clear()
        {
            _EditBuffer.Clear(true);
            _HistoryIndex = -1;
            ShowPrediction = true;
        }

        public event Action OnEditCompleted;
        public event Action OnUserTextChanged;

        /// <summary>
        /// Always reports the key as handled and repaints. Up and Down go to the prediction list
        /// while one exists and to history otherwise; Ctrl+U dumps a prediction query; any other
        /// unbound key that carries a character, such as a shifted letter, is inserted at the
        /// cursor.
        /// </summary>
        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            bool bHandled = _KeyMap.Invoke(keyRecord.Modifiers, keyRecord.Key);

            if (!bHandled)
            {
                if (keyRecord.Modifiers == 0 &&
                    keyRecord.Key == ConsoleKey.UpArrow)
                {
                    if (_Prediction != null)
                    {
                        _Prediction.OnKey(keyRecord);
                    }
                    else
                    {
                        PreviousHistory();
                    }
                }
                else if (keyRecord.Modifiers == 0 &&
                    keyRecord.Key == ConsoleKey.DownArrow)
                {
                    if (_Prediction != null)
                    {
                        _Prediction.OnKey(keyRecord);
                    }
                    else
                    {
                        NextHistory();
                    }
                }
                else if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Control) && keyRecord.Key == ConsoleKey.U)
                {
                    DumpPrediction(_EditBuffer.UserText);
                }
                else if (keyRecord.KeyChar != 0)
                {
                    _EditBuffer.InsertChar(keyRecord.KeyChar);
                }
            }

            Repaint();

            return true;
        }

        public override void UpdateLayout()
        {
            // The prompt layout is cached until Prompt changes, while the edit layout is rebuilt
            // on every pass because text, mask and selection may have changed.
            if( _PromptLayout == null ) 
            {
                _PromptLayout = TextLayoutFactory.Create(_Prompt, x => TextColor, 0, 0, _rcClient.W);
            }
            var coord = _PromptLayout.Measure();
            int nPredictionTop;
            if (_EditBuffer.DisplayText != null)
            {
                bool hasSelection = _EditBuffer.SelectionStart != -1;
                // The mask marks the display characters that the user text matches in order,
                // ignoring case, so typed letters get TextColor and completed ones
                // PredictionTextColor. Example: user "ls" in display "List" marks indices 0 and 2.
                var mask = StringDiffMask.Generate(_EditBuffer.DisplayText, _EditBuffer.UserText);
                _EditLayout = TextLayoutFactory.Create(_EditBuffer.DisplayText, x =>
                {
                    var c0 = mask[x] ? TextColor : PredictionTextColor;
                    if (!hasSelection)
                        return c0;
                    // Selection bounds are inclusive, so the character at SelectionEnd is still
                    // drawn in the selection color, and that color overrides the mask color.
                    if (x < _EditBuffer.SelectionStart || x > _EditBuffer.SelectionEnd)
                    {
                        return c0;
                    }
                    return SelectionColor;
                },
                coord.X, coord.Y, _rcClient.W);
                var bounds = _EditLayout.Measure();
                // The prediction window starts one row below the last row of the edit text.
                nPredictionTop = bounds.Y + 1;
            }
            else
            {
                nPredictionTop = coord.Y + 1;
            }
            if (_ShowPrediction && _Prediction != null )
            {
                _Prediction.Move(_Prediction.WindowRect.Left, nPredictionTop);
                // The list keeps its own left edge and width and fills the client height left
                // below the text.
                _Prediction.Resize(_Prediction.WindowRect.W, _rcClient.H - nPredictionTop);
            }
            // Applies the current width and client height again, which runs OnSizeChanged.
            Resize(_rcWindow.W, _rcClient.H);
            if (_Prediction != null)
            {
                _Prediction.UpdateLayout();
            }
        }

        public override void OnSizeChanged()
        {
            base.OnSizeChanged();
        }

        public override void OnPaint(RenderContext ctx)
        {
            ctx.PushState();
            ctx.SetDrawRect(_rcWindow);
            ctx.FillRect(_rcClient, TextColor);
            // The coordinate returned by drawing the prompt is the base from which the buffer's
            // cursor offset is turned into a screen position.
            var coord = _PromptLayout.Draw(ctx);
            if (_EditBuffer.DisplayText != null)
            {
                _EditLayout.Draw(ctx);
            }
            if (_ShowPrediction && _Prediction != null)
            {
                _Prediction.OnPaint(ctx);
            }
            // Only a focused editor moves the console cursor.
            if (_Focus)
            {
                ctx.CursorPos = ctx.CoordFromOffset(coord, _EditBuffer.Cursor);
            }
            ctx.PopState();
        }

        void CopyClipboard()
        {
            // GetSelection gives null when there is no selection; then, as with an empty span,
            // nothing is copied.
            string s = _EditBuffer.GetSelection();
            if (string.IsNullOrEmpty(s))
            {
                return;
            }
            Clipboard.SetData(s);
        }

        void CutClipboard()
        {
            CopyClipboard();
            // DeleteSelection does nothing without a selection, so cutting with nothing selected
            // leaves the text as it is.
            _EditBuffer.DeleteSelection();
        }

        void PasteClipboard()
        {
            var s = Clipboard.GetData();
            // InsertAtCursor saves an undo entry first, so one Ctrl+Z removes the whole paste, and
            // the cursor ends up after the pasted text.
            _EditBuffer.InsertAtCursor(s);
        }

        /// <summary>
        /// Set input to previous history item.
        /// </summary>
        void PreviousHistory()
        {
            if (_History == null)
                return;
            
            // First press
            if (_HistoryIndex == -1)
            {
                if (_History.Count == 0)
                    return;
                _HistoryIndex = _History.Count - 1;
            }
            else
            {
                // Stepping back past index 0 wraps to the last entry. Example with three entries:
                // successive presses give 2, 1, 0, 2.
                _HistoryIndex--;
                _HistoryIndex = _HistoryIndex < 0 ? _History.Count - 1 : _HistoryIndex;
            }
            // Setting UserText moves the cursor and commit point to the end and raises no change
            // event, so no prediction query runs for the loaded entry.
            _EditBuffer.UserText = _History[_HistoryIndex];
        }
        /// <summary>
        /// Next history item, same rules as prev history.
        /// </summary>
        void NextHistory()
        {
            if (_History == null)
                return;
            
            // First press
            if (_HistoryIndex == -1)
            {
                if (_History.Count == 0)
                    return;

                _HistoryIndex = 0;
            }
            else
            {
                _HistoryIndex++;
                // Stepping forward past the last entry wraps to 0. Example with three entries:
                // successive presses give 0, 1, 2, 0.
                _HistoryIndex = _HistoryIndex >= _History.Count ? 0 : _HistoryIndex;
            }
            _EditBuffer.UserText = _History[_HistoryIndex];
        }

        void ProcessEnter()
        {
            // The event is deferred through the window manager instead of being raised inside key
            // handling, and the buffer is not cleared here.
            Post(() => { if (OnEditCompleted != null) { OnEditCompleted(); } });
        }

        void UpdatePrediction(string text)
        {
            if (!_ShowPrediction)
            {
                return;
            }
            // Only the newest query may show results, so the previous one is cancelled and
            // forgotten first, even when the new text is empty.
            if (_InputPredictionCancelSource != null)
            {
                _InputPredictionCancelSource.Cancel();
                _InputPredictionTask = null;
                _InputPredictionCancelSource = null;
            }
            // Empty user text gets no query and no list.
            if (text.Length == 0)
            {
                _Prediction = null;
                Repaint();
                return;
            }
            var cancel = _InputPredictionCancelSource = new CancellationTokenSource();
            // The query source must be set by now, because every non-empty edit with predictions
            // on goes through here.
            _InputPredictionTask = _InputPrediction.Query(text, _InputPredictionCancelSource.Token);
            _InputPredictionTask.ContinueWith((result) =>
            {
                // The continuation runs off the UI thread and checks its own query's token;
                // the posted action checks it again, as a cancel may come in between.
                if (cancel.IsCancellationRequested || result.Result == null)
                {
                    return;
                }
                // The window and the query fields are changed only on the window manager's
                // thread.
                WinMan.Post(() => {
                    // Turning predictions off does not cancel a query, so this check keeps a late
                    // result from bringing the list back.
                    if (!_ShowPrediction || cancel.IsCancellationRequested)
                    {
                        return;
                    }
                    _InputPredictionTask = null;
                    if (result != null)
                    {
                        if (_Prediction == null)
                        {
                            // The list is created once and reused for later results until
                            // something sets it back to null; it gets its real place and height in
                            // the next UpdateLayout.
                            _Prediction = new PredictionWindow(WinMan, new SmallRect(2, 0, (short)(_rcWindow.W - 4), (short)_PredictionHeight))
                            { TextColor = PredictionTextColor, CursorColor = PredictionCursorColor };
                            // Choosing an item replaces only the display text and saves an undo
                            // step. The user text stays as typed, so Tab is needed to accept the
                            // item.
                            _Prediction.OnItemSelected += () =>
                            {
                                var source = (CachedListSource<IPredictionItem>)_Prediction.Source;
                                _EditBuffer.DisplayText = source.GetCachedItem(_Prediction.CurrentItemIndex).Text;
                                Repaint();
                            };
                        }
                        // The list is aligned with the prompt's end column at row 0 until
                        // UpdateLayout moves it below the text.
                        _Prediction.Move(_PromptLayout.Measure().X, 0);
                        _Prediction.PredictionResult = result.Result;
                    }
                    else
                    {
                        _Prediction = null;
                    }

                    Repaint();
                });
            });
        }

        /// <summary>
        /// Bound to Ctrl+U: this runs a query with the extra flag set and ignores its result; its
        /// token source is local and is never cancelled.
        /// </summary>
        void DumpPrediction(string text)
        {
            if (text.Length == 0)
            {
                return;
            }
            var cancel = new CancellationTokenSource();
            _InputPrediction.Query(text, cancel.Token, true);
        }
    }
}
