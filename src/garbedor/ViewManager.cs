/*
 * Owns the console screens and the windows drawn on them, and sends keys to those windows. The UI
 * screen holds a TerminalWindow with the output scrollback above a PromptWindow; a CommanderWindow
 * is created the first time Ctrl+M is pressed. While the script host runs an external program,
 * output moves to a separate screen buffer, and the text shown there is appended to the scrollback
 * when the view switches back. Work coming from host events or buffer resizes is posted to the
 * InputQueue, so window state is changed and painted on the queue's thread. Painting is coalesced:
 * InvalidateWindow marks the view dirty and the posted paint renders only the rows spanned by
 * visible windows.
 */
using conlib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace garbedor
{
    public class ViewManager: IWindowManager, IKeyInputHandler
    {
        public enum ScreenId
        {
            UIScreen = 0,
            ExtenalScreen = 1,
        }
        List<Window> _Windows = new List<Window>();
        InputQueue _Queue;
        Coord _OriginalScreenSize;
        Coord _WindowSize;
        ScreenBuffer _UIScreen;
        /// <summary>
        /// Has 9999 rows so the external program's output can be read back in full when the UI
        /// screen returns.
        /// </summary>
        ScreenBuffer _ExternalAppScreen;
        MemoryTextTerminal _TextTerm;
        MemoryTextTerminal _PromptTerm;
        ZHost _Host;

        PromptWindow _Input;
        TerminalWindow _Term;
        bool _ViewDirty;

        CommanderWindow _Commander;

        ScreenId _ScreenId;

        public ViewManager(InputQueue q)
        {
            _Queue = q;
            conlib.Console.InitInputMode();

            // The resize arrives as an event and is posted back onto the queue, so the windows are
            // resized on the same thread that paints them.
            _Queue.OnChangeBufferSize += (bufferSize) =>
            {
                Post(() =>
                {
                    ResizeBuffer(bufferSize);
                });
            };

            ConsoleScreenBufferInfo info = conlib.Console.GetConsoleScreenBufferInfo(conlib.Console.StdOutputHandle);
            // Window size in character cells, one more than the srWindow width and height in each
            // dimension.
            _WindowSize = new Coord((short)(info.srWindow.W + 1), (short)(info.srWindow.H + 1));

            _UIScreen = new ScreenBuffer((int)_WindowSize.X, (int)_WindowSize.Y);
            _ExternalAppScreen = new ScreenBuffer((int)_WindowSize.X, 9999);
            _TextTerm = new MemoryTextTerminal(_WindowSize.X, 100000) {TextColor = StockObjects.Attr(ConsoleColor.Gray, ConsoleColor.Black) };
            _PromptTerm = new MemoryTextTerminal(_WindowSize.X, 100) { TextColor = StockObjects.Attr(ConsoleColor.Cyan, ConsoleColor.DarkBlue) };

            conlib.Console.SetActiveBuffer(_UIScreen);

            // The terminal ends five rows above the UI window bottom and the prompt covers from
            // there to bottom + 1; with a bottom of 29 the terminal ends at row 24 and the prompt
            // spans rows 24 to 30.
            _Term = new TerminalWindow(this,
                 new SmallRect()
                 {
                     Left = 0,
                     Top = 0,
                     W = _WindowSize.X,
                     Bottom = (short)(_UIScreen.Window.Bottom - 5)
                 },
                _TextTerm);

            _Input = new PromptWindow(this,
                new SmallRect
                {
                    Left = 0,
                    Top = (short)(_UIScreen.Window.Bottom - 5),
                    Right = _WindowSize.X,
                    Bottom = (short)(_UIScreen.Window.Bottom + 1)
                });
            _Input.Edit.OnEditCompleted += () =>
                {
                    // Echoes the entered line into the scrollback, then runs the edit's
                    // DisplayText with the current directory, the typed UserText and the history
                    // index; Clear comes last because every value above is read from the edit.
                    _TextTerm.WriteLine(_Input.Edit.Content);
                    _Input.Edit.ShowPrediction = false;
                    _Host.Execute(_Input.Edit.DisplayText, new ZHostCommandContext() {
                        TargetDir = Environment.CurrentDirectory,
                        UserText = _Input.Edit.UserText,
                        HistoryIndex = _Input.Edit.HistoryIndex
                    });
                    _Input.Edit.Clear();
                };

            _Windows.Add(_Term);
            _Windows.Add(_Input);
        }

        private void ResizeBuffer(Coord bufferSize)
        {
            ConsoleScreenBufferInfo info = conlib.Console.GetConsoleScreenBufferInfo(_UIScreen.Buffer);
            _WindowSize = new Coord((short)(info.srWindow.W + 1), (short)(info.srWindow.H + 1));

            _UIScreen.ScreenSize = new Coord(_WindowSize.X, _WindowSize.Y);
            _ExternalAppScreen.ScreenSize = new Coord(_WindowSize.X, 9999);
            _TextTerm.SetBufferWidth(_WindowSize.X);
            _PromptTerm.SetBufferWidth(_WindowSize.X);
            
            foreach (var wnd in this._Windows)
            {
                // Only the width follows the console; each window keeps its current height.
                wnd.Resize(_WindowSize.X, wnd.WindowRect.H);
            }
            InvalidateWindow(null);
        }

        public void Post(Action action)
        {
            _Queue.Post(action);
        }

        public void SetScriptHost(ZHost host, CommandHistory history, InputPrediction pred)
        {
            _Host = host;
            _Input.Edit.History = history.Provider;
            _Input.Edit.InputPrediction = pred;

            // Called for each new prompt: shows the prompt text, puts the EOF marker back, hides
            // the terminal caret, focuses the edit and, if the commander exists, moves it to the
            // current directory.
            host.OnDisplayPrompt += (val) =>
            {
                Post(() =>
                {
                    if (_Commander != null)
                    {
                        _Commander.Navigate(Environment.CurrentDirectory);
                    }
                    _Input.Edit.Prompt = val;
                    InvalidateWindow(null);
                    _Term.DisplayEOF = true;
                    _Term.ShowCaret = false;
                    _Input.Edit.Focus = true;
                });
            };

            // Before a command runs, the terminal starts a new bookmarked block and shows the
            // caret in place of the EOF marker, and the edit gives up focus.
            host.OnBeforeExecute += () =>
            {

                Post(() =>
                {
                    _Term.StartNewBlock();
                    _Term.DisplayEOF = false;
                    _Term.ShowCaret = true;
                    _Input.Edit.Focus = false;
                });
            };

            // Switches on the queue thread, which paints, while the caller waits, so the program
            // starts on its own screen; input is paused before switching so keys reach the
            // external program, and resumed before switching back.
            host.OnExecuteApp += (exec) =>
            {
                var switched = new System.Threading.ManualResetEventSlim();
                Post(() =>
                {
                    if (exec)
                    {
                        _Queue.PauseInput();
                        SetScreen(ScreenId.ExtenalScreen);
                    }
                    else
                    {
                        _Queue.ResumeInput();
                        SetScreen(ScreenId.UIScreen);
                    }
                    switched.Set();
                });
                // Blocks the host's thread until the queue has run the posted switch.
                switched.Wait();
            };
        }

        void SetScreen(ScreenId id)
        {
            // Switching to the screen already active does nothing, so the external content is not
            // appended twice.
            if (_ScreenId == id)
            {
                return;
            }

            if (id == ScreenId.UIScreen)
            {
                SwitchUIScreen();
            }
            else
            {
                SwitchExternalScreen();
            }
            _ScreenId = id;
            // Runs after the switch, so when returning to the UI the bookmark falls after the
            // lines just appended from the external screen.
            _Term.StartNewBlock();
        }

        public Coord WindowSize
        {
            get { return _WindowSize; }
        }

        public conlib.ITextTerminal TextTerm
        {
            get { return _TextTerm; }
        }

        public conlib.ITextTerminal PromptTerm
        {
            get { return _PromptTerm; }
        }

        public void InvalidateWindow(Window invWnd)
        {
            // Every call sets the flag, but the first posted paint to run clears it, so later
            // paints already in the queue return without drawing.
            _ViewDirty = true;
            // Post one event only. other events received while stack hasnt been dispatched
            // are discarded
            _Queue.Post(() =>
            {
                // No painting while the external program's screen is active; returning to the UI
                // screen calls StartNewBlock, which repaints through the terminal window.
                if (_ViewDirty == false || _ScreenId == ScreenId.ExtenalScreen) return;
                var rect = UpdateLayout();
                // Only rows from the highest top to the lowest bottom of the visible windows are
                // rendered.
                var ctx = _UIScreen.StartRender(rect.Item1, rect.Item2);
                foreach (var wnd in _Windows)
                {
                    if (wnd.Visible == false) continue;
                    wnd.OnPaint(ctx);
                    _ViewDirty = false;
                }
                _UIScreen.EndRender(ctx, false);
            }
            );
        }

        public bool OnKey(ConsoleKeyInfo key)
        {
            if (key.Modifiers.HasFlag(ConsoleModifiers.Control) && key.Key == ConsoleKey.M)
            {
                if (_Commander == null)
                {
                    // Created hidden on first use and toggled right after, so the first Ctrl+M
                    // shows it in the top half of the screen.
                    _Commander = new CommanderWindow(this, new SmallRect(0, 0, _WindowSize.X, (short)(_UIScreen.Window.Bottom / 2)), _Host, _TextTerm)
                    {
                        Visible = false,
                        InputPrediction = _Input.Edit.InputPrediction,
                    };

                    _Commander.OnFocusDirectoryChanged += () =>
                    {
                        // Only a directory that differs from the current one, compared
                        // case-sensitively, is passed on to the host.
                        if (string.Compare(_Commander.FocusDirectory, Environment.CurrentDirectory) == 0)
                        {
                            return;
                        }
                        _Host.ChangeDirectory(_Commander.FocusDirectory);
                    };

                    // Added after the terminal and prompt, so it is painted last and drawn over
                    // them.
                    _Windows.Add(_Commander);
                }

                _Commander.Visible = !_Commander.Visible;

                InvalidateWindow(_Commander);
                return true;
            }

            // Order of dispatch: the commander gets keys first while visible, then the terminal's
            // scroll keys, then the prompt edit.
            if (this.HandleCommanderKey(key))
            {
                return true;
            }

            if (_Term.OnKey(key))
            {
                return true;
            }

            return _Input.Edit.OnKey(key);
        }

        bool HandleCommanderKey(ConsoleKeyInfo key)
        {
            if (_Commander != null && _Commander.Visible)
            {
                // Enter with typed text is left for the edit, so the command runs even while the
                // commander is open.
                if (key.Key == ConsoleKey.Enter && _Input.Edit.UserText.Length > 0)
                {
                    return false;
                }

                if (_Commander.OnKey(key))
                {
                    return true;
                }

                // Escape hides the commander only when the commander itself did not use the key.
                if (key.Key == ConsoleKey.Escape)
                {
                    _Commander.Visible = false;
                    InvalidateWindow(_Commander);
                    return true;
                }
            }

            return false;
        }

        void SwitchUIScreen()
        {
            var lines = _ExternalAppScreen.ReadContent();
            // Copies what the external program left on its screen into the scrollback before the
            // UI buffer becomes active again.
            _TextTerm.Append(lines);

            conlib.Console.SetActiveBuffer(_UIScreen);
            conlib.Console.StdOutputHandle = _UIScreen.Buffer;
        }

        void SwitchExternalScreen()
        {
            _ExternalAppScreen.Clear();
            var srcInfo = conlib.Console.GetConsoleScreenBufferInfo(_UIScreen.Buffer);
            // The external screen takes the UI buffer's window rectangle, so the program starts
            // with the same visible area.
            conlib.Console.SetConsoleWindowInfo(_ExternalAppScreen.Buffer, srcInfo.srWindow);

            conlib.Console.SetActiveBuffer(_ExternalAppScreen);
            conlib.Console.StdOutputHandle = _ExternalAppScreen.Buffer;
        }

        Tuple<int, int> UpdateLayout()
        {
            // With no visible window the result stays (int.MaxValue, 0), since top starts at the
            // maximum and bottom at zero.
            int top = int.MaxValue;
            int bottom = 0;
            foreach (var wnd in _Windows)
            {
                if (wnd.Visible == false) continue;
                wnd.UpdateLayout();
                top = Math.Min(top, wnd.WindowRect.Top);
                bottom = Math.Max(bottom, wnd.WindowRect.Bottom);
            }

            // we need as many lines as UI window takes
            if (bottom > _UIScreen.Window.Bottom + 1)
            {
                // Scrolls the UI window down by the overflow; a bottom of 32 against a window
                // bottom of 29 scrolls by 3 rows.
                _UIScreen.ScrollWindow(bottom - _UIScreen.Window.Bottom);
            }

            return new Tuple<int,int>(top, bottom);
        }
    }
}
