/*
 * Shows two file list panels side by side, only one of which has focus at a time. Tab moves focus
 * between them, and F2, F5, F6 and F8 turn the focused panel's selected items into PowerShell
 * text. That text is echoed to the text terminal and run as a host task. Copy and move take the
 * other panel's directory as their destination. OnFocusDirectoryChanged fires whenever focus
 * changes and whenever the focused panel changes directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using conlib;
using System.Runtime.InteropServices;

namespace garbedor
{
    public class CommanderWindow : Window
    {
         //-------------------------------
         // <EVENTS>
         //
         public event Action OnFocusDirectoryChanged;

         public event Action<string> OnExecuteCommand;
         //
         // </EVENTS>
         //-------------------------------

        public CommanderWindow(conlib.IWindowManager wm, SmallRect rect, ZHost host, MemoryTextTerminal textTerm)
            : base(wm, rect)
        {
            _Host = host;
            _TextTerm = textTerm;

            // Each panel gets half the width, rounded down. For example, with W = 80 the left
            // panel spans columns 0 to 39 and the right panel starts at column 40.
            _Left = new FileListWindow(wm, new SmallRect(0, 0, (short)(rect.W / 2), rect.H));
            _Left.Dir = Environment.CurrentDirectory;
            _Left.OnDirChanged += () =>
                                  {
                                      // Only a directory change in the focused panel is reported,
                                      // so navigation in the background panel raises nothing.
                                      if (_Focus == _Left)
                                      {
                                          if (OnFocusDirectoryChanged != null)
                                            OnFocusDirectoryChanged();
                                      }
                                  };

            _Right = new FileListWindow(wm, new SmallRect((short)(rect.W / 2), 0, (short)(rect.W / 2), rect.H));
            _Right.Dir = Environment.CurrentDirectory;
            _Right.OnDirChanged += () =>
            {
                if (_Focus == _Right)
                    if (OnFocusDirectoryChanged != null)
                        OnFocusDirectoryChanged();
            };

            // SetFocus also raises OnFocusDirectoryChanged, but no outside handler can be attached
            // while the constructor runs, so this first call notifies nobody.
            SetFocus(_Left);
        }

        public override void OnPaint(RenderContext ctx)
        {
            ctx.PushState();

            ctx.SetDrawRect(_rcWindow);

            _Left.OnPaint(ctx);
            _Right.OnPaint(ctx);

            ctx.PopState();
        }

        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            if (keyRecord.Key == System.ConsoleKey.Tab)
            {
                SetFocus( (_Focus == _Left) ? _Right : _Left );
                return true;
            }

            // PowerCommander keybindings
            if (keyRecord.Key == System.ConsoleKey.F2) { ExecuteList(); return true; }
            if (keyRecord.Key == System.ConsoleKey.F5) { ExecuteCopy(); return true; }
            if (keyRecord.Key == System.ConsoleKey.F6) { ExecuteMove(); return true; }
            if (keyRecord.Key == System.ConsoleKey.F8) { ExecuteDelete(); return true; }

            // Keys not handled above go to the focused panel, and its result tells the caller
            // whether the key was consumed.
            return _Focus.OnKey(keyRecord);
        }

        public override void UpdateLayout()
        {
            _Left.UpdateLayout();
            _Right.UpdateLayout();

            base.UpdateLayout();
        }

        /// <summary>
        /// Predictions for the panels' filter boxes.
        /// </summary>
        public IInputPredictionQuery InputPrediction
        {
            set { _Left.InputPrediction = value; _Right.InputPrediction = value; }
        }

        public string FocusDirectory
        {
            get
            {
                return _Focus.Dir;
            }
        }

        public void Navigate(string dir)
        {
            _Focus.Navigate(dir);
        }

        /// <summary>
        /// The old panel loses its focus flag before the new one gets it, then the window repaints
        /// and listeners are told. A null on either side is tolerated.
        /// </summary>
        private void SetFocus(FileListWindow focus)
        {
            if (_Focus != null)
                _Focus.Focus = false;

            _Focus = focus;

            if (_Focus != null)
                _Focus.Focus = true;

            Repaint();

            if (OnFocusDirectoryChanged != null)
                OnFocusDirectoryChanged();
        }

        //--------------------------------
        // PowerCommander Keybinding
        //--------------------------------

        private void ExecuteList()
        {
            var srcItems = _Focus.SelectedItems;

            ExecuteFileCommand(srcItems, null);
        }

        private void ExecuteCopy()
        {
            var srcItems = _Focus.SelectedItems;

            // The quoted destination has its braces doubled because the result is used again as a
            // format string in ExecuteFileCommand, while {{0}} survives as the {0} placeholder for
            // the source. For example, a destination of C:\a{b} becomes 'C:\a{{b}}' here and reads
            // 'C:\a{b}' after the second Format.
            ExecuteFileCommand(srcItems, string.Format("Copy-Item -Path {{0}} -Dest {0} -Recurse -Verbose", QuoteArgument(Other.Dir).Replace("{", "{{").Replace("}", "}}")));
        }

        private void ExecuteMove()
        {
            var srcItems = _Focus.SelectedItems;

            ExecuteFileCommand(srcItems, string.Format("Move-Item -Path {{0}} -Dest {0} -Verbose", QuoteArgument(Other.Dir).Replace("{", "{{").Replace("}", "}}")));
        }

        private void ExecuteDelete()
        {
            var srcItems = _Focus.SelectedItems;

            // -Confirm makes PowerShell ask before anything is removed.
            ExecuteFileCommand(srcItems, "Remove-Item -Path {0} -Recurse -Confirm -Verbose");
        }
        
        private void ExecuteFileCommand(IEnumerable<FileItem> srcItems, string commandFormat)
        {
            var nrItems = srcItems.Count();
            var itemList = string.Join(",", srcItems.Select((item) => QuoteArgument(item.Name)));

            // With no selection, nothing is written to the terminal and no task is created.
            if (nrItems == 0)
                return;

            // A null format only stores the quoted names in $zz and runs nothing else.
            if (commandFormat == null)
            {
                var miniscript = "$zz = @(" + itemList + ")";
                _TextTerm.WriteLine(miniscript);

                var task = _Host.CreateTask(miniscript);
                _Host.Execute(task);
                return;
            }

            // For example, with focused directory C:\x, one item a.txt and the copy format, the
            // command becomes: Copy-Item -Path (Join-Path 'C:\x' 'a.txt') -Dest 'D:\y' -Recurse
            // -Verbose.
            if (nrItems == 1)
            {
                // For a single item, the placeholder becomes an expression that joins the focused
                // directory with that one name.
                var command = string.Format(commandFormat, string.Format("(Join-Path {0} {1})", QuoteArgument(_Focus.Dir), itemList));
                _TextTerm.WriteLine(command);

                var task = _Host.CreateTask(command);
                _Host.Execute(task);
            }
            else
            {
                // For several items, the first line stores the names in $zz and the second pipes
                // them. The placeholder becomes the script block {Join-Path 'C:\x' $_}, which
                // PowerShell evaluates once for each piped name to build its -Path.
                var miniscript = new string[2];
                miniscript[0] = "$zz = @(" + itemList + ")";
                miniscript[1] = "$zz | " + string.Format(commandFormat,  string.Format("{{Join-Path {0} $_}}", QuoteArgument(_Focus.Dir)));

                _TextTerm.WriteLine(miniscript[0]);
                _TextTerm.WriteLine(miniscript[1]);

                // make this one task, so we have an undo/redo
                var task = _Host.CreateTask(miniscript);
                _Host.Execute(task);
            }
        }

        // Wraps a value as a literal PowerShell string, so it is never evaluated as code
        private static string QuoteArgument(string value)
        {
            // Single quotes are doubled inside the literal, so O'Brien becomes 'O''Brien', and
            // null becomes ''.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        private FileListWindow Other
        {
            get
            {
                return (_Focus == _Left) ? _Right : _Left;
            }
        }


        private ZHost _Host;
        private MemoryTextTerminal _TextTerm;

        FileListWindow _Focus;
        FileListWindow _Left;
        FileListWindow _Right;
    }
}
