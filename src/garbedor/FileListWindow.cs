/*
 * Shows one directory as a bordered, three-column list of entries and lets the user enter folders
 * and narrow the listing with a name filter. OpenDirectory enumerates the folder with the current
 * wildcard, puts a '..' entry first and hands the sequence to a FileList. The FileList picks
 * colors for each entry and exposes the selected ones. Key input first goes to the Enter and
 * Ctrl+F handling, then to the filter box while it has focus, and otherwise to the list view.
 * Setting Dir posts the open to run later, while Navigate and Enter open the folder at once.
 */
using conlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace garbedor
{
    public class FileItem : IListItem
    {
        public FileAttributes Attributes;
        public DateTime CreationTime;
        public string Name;
        private bool _Selected;

        public string Text
        {
            get
            { return this.Name; }
        }

        public bool Selected
        {
            get { return _Selected; }
            set { _Selected = value; }
        }
    }
    
    /// <summary>
    /// List source over FileItem that colors each entry by its state; the identity projection
    /// passes items through unchanged.
    /// </summary>
    class FileList : CachedListSource<FileItem>
    {
        public short SelectedTextColor;
        public short CursorColor;
        public short TextColor;

        public FileList(IEnumerator<FileItem> en)
            : base(en, (x) => x)
        {
        }

        public override ITextLayout CreateLayout(IListItem item, bool cursor, int boundWidth, int boundHeight)
        {
            short attrs = (short)0;
            // Selection takes priority over cursor and entry type, so a selected entry keeps the
            // selected color even under the cursor.
            if (item.Selected)
            {
                attrs = this.SelectedTextColor;
            }
            else
            {
                FileItem fitem = (FileItem)item;
                if (fitem.Attributes.HasFlag(FileAttributes.Directory))
                {
                    // Folders use their own fixed colors rather than the configurable ones.
                    attrs = !cursor ? StockObjects.Attr(ConsoleColor.White, ConsoleColor.DarkBlue) : StockObjects.Attr(ConsoleColor.White, ConsoleColor.DarkCyan);
                }
                else
                {
                    attrs = !cursor ? this.TextColor : this.CursorColor;
                }
            }

            // The same attribute is applied to every character of the name.
            return TextLayoutFactory.Create(item.Text, (x) => attrs, 0, 0, boundWidth, boundHeight);
        }

        public IEnumerable<FileItem> SelectedItems
        {
            get
            {
                // Filters _Data on each item's Selected flag, lazily, every time the result is
                // enumerated.
                return this._Data.Where(x => x.Selected);
            }
        }
    }

    public class FileListWindow : Window
    {
        /// <summary>
        /// Border characters run clockwise from the top-left corner, alternating between corners
        /// and edges.
        /// </summary>
        static char[] _Border = new char[]{ '╔', '═', '╗', '║', '╝', '═', '╚', '║' };
        static short _TextColor = StockObjects.Attr(ConsoleColor.Cyan, ConsoleColor.DarkBlue);
        static short _CursorColor = StockObjects.Attr(ConsoleColor.Black, ConsoleColor.DarkCyan);
        static short _SelectedTextColor = StockObjects.Attr(ConsoleColor.Yellow, ConsoleColor.DarkBlue);

        /// <summary>
        /// Wildcard passed to the directory enumeration; it stays in force when the directory
        /// changes.
        /// </summary>
        string _Filter = "*";
        string _Dir;
        ListView _ListWindow;
        EditWindow _FilterWindow = null;
        public IInputPredictionQuery InputPrediction;

        public FileListWindow(IWindowManager wm, SmallRect rect)
            : base(wm, rect)
        {
            // The list sits inside the border, one cell in from each side, which is why width and
            // height are reduced by 2.
            this._ListWindow = new ListView(wm, new SmallRect(1, 1, (short)(rect.W - 2), (short)(rect.H - 2)));
            this._ListWindow.Columns = 3;
            this._ListWindow.CursorVisible = false;
            this._ListWindow.TextColor = _TextColor;
        }

        public string Dir
        {
            get
            {
                return _Dir;
            }
            set
            {
                // The open runs later through Post, so reading Dir right after setting it can
                // still return the old folder.
                Post(
                    new Action(() => {
                        OpenDirectory(value);
                    }));
            }
        }

        public IEnumerable<FileItem> SelectedItems
        {
            get
            {
                return ((FileList)_ListWindow.Source).SelectedItems;
            }
        }

        public override void OnPaint(RenderContext ctx)
        {
            ctx.PushState();
            ctx.SetDrawRect(_rcWindow);

            ctx.DrawRect(_Border, _rcClient, StockObjects.Attr(ConsoleColor.Cyan, ConsoleColor.DarkBlue));

            // The folder title starts at column 2 of the top border line, is 8 cells narrower than
            // the client area, and is highlighted while the window has focus.
            var ti = new TextLayout(_Dir, (x) => { return this.Focus ? _CursorColor : _TextColor; }, 0, 0, (short)(_rcClient.W - 8), 0);
            ti.Draw(ctx, new Coord(2, 0));

            // The child views draw after the border into the same context, and the filter box
            // draws last.
            this._ListWindow.OnPaint(ctx);
            if (_FilterWindow != null)
                _FilterWindow.OnPaint(ctx);
            ctx.PopState();
        }

        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            if (keyRecord.Key == ConsoleKey.Enter)
            {
                var source = (CachedListSource<FileItem>)(this._ListWindow.Source);
                var fileItem = source.GetCachedItem(this._ListWindow.CurrentItemIndex);
                // Plain files are ignored, though Enter is still reported as handled; '..'
                // resolves to the parent through GetFullPath.
                if (fileItem.Attributes.HasFlag(FileAttributes.Directory))
                {
                    this.OpenDirectory(Path.GetFullPath(Path.Combine(_Dir, fileItem.Name)));
                }
                return true;
            }
            else if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Control) && keyRecord.Key == ConsoleKey.F)
            {
                // Ctrl+F toggles the box: the first press creates it on the bottom line and hooks
                // each user edit to refilter, and the second press drops it while leaving the last
                // filter in place.
                if (this._FilterWindow == null)
                {
                    _FilterWindow = new EditWindow(this.WinMan, new SmallRect(1, (short)(this._rcClient.H - 1), (short)(this._rcClient.W - 2), 1)) { InputPrediction = InputPrediction };
                    _FilterWindow.OnUserTextChanged += () => UpdateFilter(_FilterWindow.DisplayText);
                }
                else
                    _FilterWindow = null;

                return true;
            }

            if (_FilterWindow != null)
            {
                // Navigation keys take focus out of the box and fall through to the list, so the
                // user can browse while a filter is shown.
                if (keyRecord.Key == ConsoleKey.UpArrow ||
                    keyRecord.Key == ConsoleKey.DownArrow ||
                    keyRecord.Key == ConsoleKey.LeftArrow ||
                    keyRecord.Key == ConsoleKey.RightArrow ||
                    keyRecord.Key == ConsoleKey.End ||
                    keyRecord.Key == ConsoleKey.Home ||
                    keyRecord.Key == ConsoleKey.PageDown ||
                    keyRecord.Key == ConsoleKey.PageUp)
                {
                    this._FilterWindow.Focus = false;
                }

                if (_FilterWindow.Focus)
                {
                    return _FilterWindow.OnKey(keyRecord);
                }
            }

            // Keys not handled above go to the list view, and so does every key while the filter
            // box lacks focus.
            return this._ListWindow.OnKey(keyRecord);
        }

        public override void UpdateLayout()
        {
            _ListWindow.UpdateLayout();
            if (_FilterWindow != null)
                _FilterWindow.UpdateLayout();
        }

        public event Action OnDirChanged;

        bool _Focus = false;
        /// <summary>
        /// Focus also toggles the list cursor, so only the focused pane shows one.
        /// </summary>
        public bool Focus
        {
            set
            {
                _ListWindow.CursorVisible = value;
                _Focus = value;
            }
            get
            {
                return _Focus;
            }
        }

        public void Navigate(string dir)
        {
            // The case-insensitive comparison avoids reloading the same folder when its path
            // differs only in case.
            if (String.Compare(_Dir, dir, true) != 0)
            {
                this.OpenDirectory(dir);
            }
        }

        private void UpdateFilter(string filter)
        {
            // Names that contain the text; an empty box lists everything. No name holds a path
            // separator, which the listing would take for a folder: such text leaves the list.
            if (filter.IndexOf(Path.DirectorySeparatorChar) >= 0 || filter.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
                return;
            // Typing txt gives *txt*, which matches names that contain txt.
            _Filter = "*" + filter + "*";
            OpenDirectory(_Dir);
        }

        private void OpenDirectory(string dir)
        {
            _Dir = dir;

            var fsOel = new DirectoryInfo(_Dir);

            // Enumeration is lazy, so the folder is read as the list pulls entries rather than
            // here.
            var items = fsOel.EnumerateFileSystemInfos(_Filter, SearchOption.TopDirectoryOnly);
            var itemList = new List<FileItem>();
            // '..' is added by hand so the list always offers a way up, even when the filter hides
            // every entry.
            itemList.Add(new FileItem { Name = "..", Attributes = FileAttributes.Directory });
            var fileList = itemList.Concat(items.Select(x => new FileItem { Name = x.Name, CreationTime = x.CreationTime, Attributes = x.Attributes }));
            var en = fileList.GetEnumerator();
            // A new FileList is built on each open, so selections held on the old items are gone.
            this._ListWindow.Source = new FileList(en) { TextColor = StockObjects.Attr(ConsoleColor.Cyan, ConsoleColor.DarkBlue), CursorColor = StockObjects.Attr(ConsoleColor.Black, ConsoleColor.DarkCyan), SelectedTextColor = StockObjects.Attr(ConsoleColor.Yellow, ConsoleColor.DarkBlue) };
            // Listeners are called after the new source is in place, so they already see the new
            // Dir.
            if (OnDirChanged != null)
                OnDirChanged();
        }
    }
}
