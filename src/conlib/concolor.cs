/*
 * Supplies the threading, input and drawing parts of a Windows console UI. DispatchQueue and
 * InputQueue are both work queues: any thread can Post actions, and one thread runs them in FIFO
 * order. Stop only queues a shutdown action, so actions posted before it still run first.
 * InputQueue's loop also waits on the console input handle, so key-down events, buffer-resize
 * events and posted actions all run on one thread. ListView shows a list source in one or more
 * columns and moves a cursor and selection with keys. ScreenBuffer wraps a console screen buffer
 * handle, caches its buffer info and writes back what a RenderContext has drawn.
 */
using conlib;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
namespace conlib
{
    /// <summary>
    /// A managed semaphore counts posts while the queue holds the actions, and the lock guards only
    /// the queue.
    /// </summary>
    public class DispatchQueue : IDispatchQueue
    {
        /// <summary>
        /// Only the action that Stop posts sets this, so it is written on the thread that runs
        /// Process.
        /// </summary>
        private bool _Shutdown;

        /// <summary>
        /// Blocks the calling thread until Stop's action has run. Each wake drains the whole queue,
        /// so later wakes for actions already run find it empty and wait again. Actions run outside
        /// the lock, so other threads can Post while one is running.
        /// </summary>
        public void Process()
        {
            // Checked only after a drain ends, so actions queued behind the shutdown action in the
            // same drain still run.
            while (this._Shutdown == false)
            {
                _Signal.WaitOne();
                while (true)
                {
                    Action h = null;
                    lock (this)
                    {
                        if (_Queue.Count > 0)
                        {
                             h = _Queue.Dequeue();
                        }
                    }
                    if (h == null)
                        break;   
                    
                    h();
                }
            }

        }

        /// <summary>
        /// The action is enqueued before the release, so the woken loop always finds it; callable
        /// from any thread.
        /// </summary>
        public void Post(Action h)
        {
            lock (this)
            {
                _Queue.Enqueue(h);
            }
            _Signal.Release();
        }

        public void Stop()
        {
            this.Post(() => { this._Shutdown = true; });
        }


        /// <summary>
        /// The count starts at 0, so Process blocks until the first Post.
        /// </summary>
        private System.Threading.Semaphore _Signal = new System.Threading.Semaphore(0, Int32.MaxValue);

        private Queue<Action> _Queue = new Queue<Action>();

            

    }
    /// <summary>
    /// A mutable value type: Shift changes the instance it is called on, so calling it on a copy,
    /// such as a property's result, leaves the original unchanged.
    /// </summary>
    public struct Coord
    {
        public short X;
        public short Y;

        public Coord(short X, short Y)
        {
            this.X = X;
            this.Y = Y;
        }

        /// <summary>
        /// Compound assignment on shorts wraps silently in an unchecked context, e.g. X 32767
        /// shifted by 1 becomes -32768.
        /// </summary>
        public void Shift(short dx, short dy)
        {
            this.X += dx;
            this.Y += dy;
        }
    }
    /// <summary>
    /// Uses a kernel semaphore instead of a managed one so it can be waited on together with the
    /// console input handle in one WaitForMultipleObjects call.
    /// </summary>
    public class InputQueue : IDispatchQueue
    {

        [DllImport("kernel32.dll", EntryPoint = "CreateSemaphore", CharSet = CharSet.Unicode)]
        extern static Microsoft.Win32.SafeHandles.SafeWaitHandle CreateSemaphore(
            IntPtr lpMutexAttributes,
            int initCount,
            int maxCount,
            string lpName);

        [DllImport("kernel32.dll", EntryPoint = "ReleaseSemaphore", CharSet = CharSet.Unicode)]
        extern static Boolean ReleaseSemaphore(
            System.Runtime.InteropServices.SafeHandle hSemaphore,
            int lReleaseCount,
            IntPtr lpPreviousCount);

        [DllImport("kernel32.dll", EntryPoint = "WaitForMultipleObjects")]
        static extern uint WaitForMultipleObjects(
            uint nCount, IntPtr[] lpHandles, Boolean bWaitAll, uint dwMilliseconds);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
        static extern uint WaitForSingleObject(System.Runtime.InteropServices.SafeHandle handle, uint dwMilliseconds);

        
        System.Collections.Generic.Queue<Action> _Queue = new Queue<Action>();

        System.Runtime.InteropServices.SafeHandle _Signal;
        public InputQueue()
        {
            // Unnamed semaphore with initial count 0 and at most 32767 pending releases.
            _Signal = CreateSemaphore(IntPtr.Zero, 0, 32767, null);
        }

        /// <summary>
        /// When false, Run waits only on the semaphore and leaves console input events unread in
        /// the input buffer until input resumes.
        /// </summary>
        private bool _ListenInput = true;

        private bool _Shutdown = false;

        private IKeyInputHandler _Focus;
        public IKeyInputHandler Focus
        {
            get
            {
                return this._Focus;
            }
            set
            {
                this._Focus = value;
            }
        }

        /// <summary>
        /// On Run's thread the flag changes at once; from other threads the change is posted, so
        /// only Run's thread writes it and it applies at the next wait.
        /// </summary>
        public void PauseInput()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == _ThreadId)
            {
                this._ListenInput = false;
            }
            else
            {
                Post((Action)(() => { _ListenInput = false; }));
            }
        }

        public void ResumeInput()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == _ThreadId)
            {
                this._ListenInput = true;
            }
            else
            {
                Post(() => { _ListenInput = true; });
            }
        }

        /// <summary>
        /// Stays 0 until Run records the loop thread.
        /// </summary>
        private int _ThreadId;

        /// <summary>
        /// Blocks the calling thread as the UI loop until Stop's action runs. Focus handlers,
        /// resize subscribers and posted actions all run here, one at a time.
        /// </summary>
        public void Run()
        {
            _ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Order matters: the semaphore is index 0, so it stays in the wait when the count
            // drops to 1. WaitForMultipleObjects reports the lowest signaled index, so posted
            // actions are served before pending input.
            var signals = new IntPtr[]
                {
                    _Signal.DangerousGetHandle(),
                    Console.StdInputHandle.DangerousGetHandle(),
                };

            while (this._Shutdown == false)
            {
                uint count = (this._ListenInput) ? (uint)2 : 1;

                // UInt32.MaxValue is INFINITE. The result is 0 for the semaphore and 1 for input;
                // any other result matches neither branch and the loop waits again.
                uint r = InputQueue.WaitForMultipleObjects(count, signals, false, UInt32.MaxValue);

                if (r == 1)
                {
                    // Null means no record was read, and the event is skipped.
                    INPUT_RECORD? ir = Console.ReadConsoleInput(Console.StdInputHandle);
                    if (ir != null)
                    {
                        if (ir.Value.EventType == INPUT_RECORD.KEY_EVENT)
                        {
                            // Key-up events are dropped. Key-downs reach the handler only when
                            // Focus is set, with the virtual-key code cast straight to ConsoleKey.
                            if (ir.Value.KeyEvent.bKeyDown)
                            {
                                if (_Focus != null)
                                {
                                    var r1 = new ConsoleKeyInfo(ir.Value.KeyEvent.UnicodeChar, (ConsoleKey)(int)ir.Value.KeyEvent.wVirtualKeyCode,
                                        ir.Value.KeyEvent.Shift, ir.Value.KeyEvent.Alt, ir.Value.KeyEvent.Ctrl);
                                    _Focus.OnKey(r1);
                                }
                            }
                        }
                        else
                        {
                            // Event types other than key and buffer-size events are ignored.
                            if (ir.Value.EventType == INPUT_RECORD.WINDOW_BUFFER_SIZE_EVENT)
                            {
                                if (this.OnChangeBufferSize != null)
                                {
                                    this.OnChangeBufferSize(ir.Value.WindowBufferSizeEvent.dwSize);
                                }
                            }
                        }
                    }

                }

                // One wait consumes one release, but this drain runs every queued action, so
                // surplus releases later produce empty drains.
                if (r == 0)
                {
                    while (true)
                    {
                        Action h = null;
                        lock (this)
                        {
                            if (_Queue.Count > 0)
                            {
                                h = _Queue.Dequeue();
                            }
                        }
                        if (h == null)
                            break;   

                        h();
                    }
                }
            }
        }

        /// <summary>
        /// Raised on Run's thread with the new buffer size in character cells.
        /// </summary>
        public event Action<Coord> OnChangeBufferSize;


        /// <summary>
        /// Same enqueue-then-release order as DispatchQueue.Post, so Run never wakes before the
        /// action is queued.
        /// </summary>
        public void Post(Action h)
        {
            lock (this)
            {
                _Queue.Enqueue(h);
            }
            ReleaseSemaphore(_Signal,1, IntPtr.Zero);
            
        }


        public void Stop()
        {
            this.Post(() => { this._Shutdown = true; });
        }
    }


    /// <summary>
    /// Lays items out column-major: each column holds client-height rows. _nCurrentItem is the
    /// cursor index and _nFirstVisibleItem the top-left item, while _cVisibleItems and _ColumnWidth
    /// come from UpdateLayout.
    /// </summary>
    class ListView : Window
    {
        public short TextColor = StockObjects.NormalText;

        public ListView(IWindowManager wm, SmallRect rect)
            : base(wm, rect)
        {
        }

        public string CurrentItem
        {
            get { return _Source.GetItem(_nCurrentItem).Text; }
        }

        public int CurrentItemIndex
        {
            get { return this._nCurrentItem; }
        }

        public bool CursorVisible
        {
            get
            {
                return this._CursorVisible;
            }
            set
            {
                this._CursorVisible = value;
            }
        }

        private bool _CursorVisible = true;

        private IListSource _Source;

        private bool _MultiSelect;

        /// <summary>
        /// Cursor and scroll reset to 0 immediately. The notification and repaint are deferred
        /// through Post, and OnSelectionChanged fires only if the new source has an item 0.
        /// </summary>
        public virtual IListSource Source
        {
            get
            {
                return this._Source;
            }
            set
            {
                this._Source = value;
                _nCurrentItem = 0;
                _nFirstVisibleItem = 0;
                Post(() =>
                    {
                        if (this._Source.GetItem(0) != null)
                        {
                            if (this.OnSelectionChanged != null)
                            {
                                this.OnSelectionChanged();
                            }
                        }
                        Repaint();
                    });
            }
        }

        public event Action OnSelectionChanged;


        public int Columns
        {
            get
            {
                return this._cColumns;
            }
            set
            {
                this._cColumns = value;
            }
        }

        /// <summary>
        /// Works on a candidate index n, moves _nFirstVisibleItem to keep n visible, then commits
        /// n. Unhandled keys return false with nothing changed. Handled keys fire
        /// OnSelectionChanged even when n equals the old index, e.g. UpArrow on item 0.
        /// </summary>
        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            bool fChanged = false;
            bool fRepaint = false;
            int n = this._nCurrentItem;

            switch (keyRecord.Key)
            {
                case ConsoleKey.DownArrow:
                    // At the last item n stays put; when n steps just past the visible range, the
                    // view scrolls by one item.
                    n += (this._Source.GetItem(_nCurrentItem + 1) == null) ? 0 : 1;
                    if (n >= _nFirstVisibleItem + _cVisibleItems)
                        _nFirstVisibleItem++;
                    fRepaint = true;
                    fChanged = true;
                    break;
                case ConsoleKey.UpArrow:
                    // Clamped at 0; moving above the view makes n the first visible item.
                    n--;
                    n = Math.Max(0, n);
                    if (n < _nFirstVisibleItem)
                        _nFirstVisibleItem = n;
                    fRepaint = true;
                    fChanged = true;

                    break;

                case ConsoleKey.LeftArrow:
                    if (_cColumns > 1)
                    {
                        // This moves back one column's worth of rows (the client height), clamped
                        // to item 0; the view scrolls back by as many items.
                        n = _rcClient.H < _nCurrentItem ? _nCurrentItem - _rcClient.H : 0;
                        if (n < _nFirstVisibleItem)
                        {
                            // Example with client height 10: current 25 and first 20 give n 15,
                            // and first becomes 20 - 10 = 10.
                            this._nFirstVisibleItem = _nFirstVisibleItem - (_nCurrentItem - n);
                            this._nFirstVisibleItem = Math.Max(0, this._nFirstVisibleItem);
                        }
                        fRepaint = true;
                        fChanged = true;
                    }
                    break;

                case ConsoleKey.RightArrow:
                    if (_cColumns > 1)
                    {
                        // Example with client height 10, current 3 and items 0 to 7: n starts at
                        // 13 and the loop below walks it back to 7.
                        n = _nCurrentItem + _rcClient.H;
                        // Past the last item the cursor stops on the last one.
                        while (n > _nCurrentItem && this._Source.GetItem(n) == null)
                            n--;
                        // The view scrolls by the distance actually moved, 4 in the example above.
                        if (n >= _nFirstVisibleItem + _cVisibleItems)
                            _nFirstVisibleItem = _nFirstVisibleItem + n - _nCurrentItem;
                        fRepaint = true;
                        fChanged = true;
                    }
                    break;

                case ConsoleKey.Home:
                    n = 0;
                    this._nFirstVisibleItem = 0;
                    fRepaint = true;
                    fChanged = true;
                    break;


            }
            if (!fChanged)
                return false;

            // With Shift held, the selection of each item the cursor leaves is toggled rather
            // than set: moving down, from the lower index up to, but not including, the higher;
            // moving up, the other way. Passing over the same items again flips them back.
            if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Shift))
            {
                // Example: Down from 3 to 4 toggles only item 3; Up from 5 to 3 sets nUp to 1 and
                // toggles items 4 and 5.
                int n1 = Math.Min(n, this._nCurrentItem);
                int n2 = Math.Max(n, this._nCurrentItem);
                int nUp = n < this._nCurrentItem ? 1 : 0;

                for (int i = n1 + nUp; i < n2 + nUp; i++)
                {
                    IListItem item = this._Source.GetItem(i);
                    if (item != null)
                    {
                        item.Selected = !item.Selected;
                    }
                }
            }
            
            this._nCurrentItem = n;

            if (this.OnSelectionChanged != null)
            {
                this.OnSelectionChanged();
            }

            if (fRepaint)
            {
                this.Repaint();
            }

            return true;
        }

        /// <summary>
        /// Clears the client rectangle to TextColor, then draws one-line layouts of _ColumnWidth
        /// from _nFirstVisibleItem down each column and across. Only the current item is
        /// highlighted, and only while CursorVisible is true. Drawing stops at the end of the
        /// source or when the last column fills.
        /// </summary>
        public override void OnPaint(RenderContext ctx)
        {

            if (_Source == null)
                return;

            ctx.PushState();
            ctx.SetDrawRect(_rcWindow);
            ctx.FillRect(this._rcClient, this.TextColor);
            int n = 0;
            int y, x;
            y = 0;
            x = 0;
            int row = 0;
            int column = 0;
            while (true)
            {
                IListItem item = this._Source.GetItem(this._nFirstVisibleItem + n);

                if (item == null)
                    break;

                var lo = _Source.CreateLayout(item, _CursorVisible && ((_nFirstVisibleItem + n) == _nCurrentItem), _ColumnWidth, 1);
                lo.Draw(ctx, new Coord((short)x, (short)y));


                y++;
                row++;

                // The wrap compares row with the client rectangle's Bottom. The next column starts
                // _ColumnWidth + 1 to the right, leaving one separator cell.
                if (row >= _rcClient.Bottom)
                {
                    row = 0;
                    column++;
                    if (column >= this._cColumns)
                    {
                        break;
                    }
                    x += _ColumnWidth + 1;
                    y = 0;
                }
                n++;
            }
            ctx.PopState();
        }

        /// <summary>
        /// The Columns setter doesn't recompute these; OnKey's scroll checks and OnPaint use the
        /// values cached here. Example: width 80 with 3 columns gives (80 - 3 + 1) / 3 = 26, and
        /// three columns of 26 plus two separators fill 80.
        /// </summary>
        public override void UpdateLayout()
        {
            this._cVisibleItems = _rcClient.H * _cColumns;
            this._ColumnWidth = (_rcClient.W - _cColumns + 1) / _cColumns;
        }

        private int _ColumnWidth = 0;

        private int _cVisibleItems = 0;
        private int _cColumns = 1;

        private int _nFirstVisibleItem = 0;

        private int _nCurrentItem = 0;

        private short _TextColor = StockObjects.NormalText;
        private short _CursorColor = StockObjects.ListCursor;

    }


    /// <summary>
    /// _Csbi is refreshed only in the constructors, the ScreenSize setter and ScrollWindow.
    /// ScreenSize, Window, CharAttributes, Clear and ReadContent therefore use the last refresh,
    /// while CursorPos asks the console each time.
    /// </summary>
    public class ScreenBuffer
    {
        public ScreenBuffer(Microsoft.Win32.SafeHandles.SafeFileHandle screenBuffer)
        {
            this._Buffer = screenBuffer;
            _Csbi = Console.GetConsoleScreenBufferInfo(this._Buffer);

        }

        public ScreenBuffer(int screenWidth, int screenHeight)
        {
            this._Buffer = Console.CreateScreenBuffer();
            Console.SetBufferSize(this._Buffer, new Coord((short)screenWidth, (short)screenHeight));
            this._Csbi = Console.GetConsoleScreenBufferInfo(this._Buffer);
        }


        /// <summary>
        /// Writes a '\0' NormalText cell to every cell of the cached size in one call, then moves
        /// the cursor to the origin.
        /// </summary>
        public void Clear()
        {
            int n = this._Csbi.dwSize.X * this._Csbi.dwSize.Y;
            CharInfo[] buffer = new CharInfo[n];
            for (int i = 0; i < n; i++)
            {
                buffer[i].Char.UnicodeChar = '\0';
                buffer[i].Attributes = StockObjects.NormalText;
            }
            Console.WriteOutput(this._Buffer, buffer, this._Csbi.dwSize, new Coord(),
                new SmallRect() { Left = 0, Top = 0, W = this._Csbi.dwSize.X, H = this._Csbi.dwSize.Y });

            Console.SetCursorPosition(this._Buffer, new Coord(0, 0));
        }


        /// <summary>
        /// Reads at most the first 100 rows. Because nReadSize never exceeds 100, the loop makes a
        /// single ReadOutput call starting at row 0. Returns rows up to the last one holding a
        /// character other than '\0' or space, e.g. blank rows 0 and 1, text on 2 and blank 3 give
        /// 3 lines.
        /// </summary>
        public List<CharInfo[]> ReadContent()
        {
            int n = this._Csbi.dwSize.X * this._Csbi.dwSize.Y;
            CharInfo[] buffer = new CharInfo[n];
            for (int i = 0; i < n; i++)
            {
                buffer[i].Char.UnicodeChar = '\0';
                buffer[i].Attributes = StockObjects.NormalText;
            }
            int nReadSize = Math.Min(_Csbi.dwSize.Y, (short)100);
            int n1 = 0;

            while (n1 < nReadSize)
            {
                var nRead = Math.Min(100, nReadSize - n1);
                Console.ReadOutput(this._Buffer, buffer, new Coord(_Csbi.dwSize.X, (short)nRead),
                    new Coord(),
                    new SmallRect() { Left = 0, Top = 0, W = this._Csbi.dwSize.X, H = (short)nRead });
                n1 += nRead;
            }
            {
                List<CharInfo[]> rgLine = new List<CharInfo[]>();
                for (int i = 0, j = 0; i < nReadSize; i++)
                {
                    int k;
                    for (k = 0; k < _Csbi.dwSize.X; k++)
                    {
                        char ch = buffer[j + k].Char.UnicodeChar;
                        if (ch != '\0' && ch != ' ')
                            break;
                    }
                    j += _Csbi.dwSize.X;
                    // A non-blank row adds every row not yet added up to and including it, keeping
                    // the blank rows before it; each row gets its own array.
                    if (k < _Csbi.dwSize.X)
                    {
                        for (var l = rgLine.Count; l <= i; l++)
                        {
                            CharInfo[] rgLine1 = new CharInfo[_Csbi.dwSize.X];
                            Array.Copy(buffer, l * _Csbi.dwSize.X, rgLine1, 0, _Csbi.dwSize.X);
                            rgLine.Add(rgLine1);
                        }
                    }

                }
                return rgLine;
            }
        }

        public virtual RenderContext StartRender(int top, int bottom)
        {
            // The context's width comes from the cached buffer size.
            RenderContext ctx = new RenderContext(this, top, bottom, this._Csbi.dwSize.X);
            return ctx;
        }

        public virtual void EndRender(RenderContext r, bool updateBack = false)
        {
            // The context's cursor is relative to its Top, so Top is added back to get the buffer
            // row.
            r.WriteConsole(_Buffer);
            Console.SetCursorPosition(this._Buffer, new Coord { X = r.CursorPos.X, Y = (short)(r.CursorPos.Y + r.Top) });
        }


        internal void ScrollWindow(int dy)
        {
            // Refreshed first so the shift starts from the current window position, not a stale
            // one; positive dy moves the window down.
            _Csbi = Console.GetConsoleScreenBufferInfo(this._Buffer);
            _Csbi.srWindow.Shift(0, (short)dy);
            Console.SetConsoleWindowInfo(this._Buffer, _Csbi.srWindow);
        }


        public Coord CursorPos
        {
            get
            {
                // Queried live instead of read from the cache.
                return Console.GetConsoleScreenBufferInfo(this._Buffer).dwCursorPosition;
            }
            set
            {
                Console.SetCursorPosition(this._Buffer, value);
            }
        }

        public Coord ScreenSize
        {
            get
            {
                return this._Csbi.dwSize;
            }
            set
            {
                Console.SetBufferSize(this._Buffer, value);
                // Reread so the cached size matches what the console applied.
                this._Csbi = Console.GetConsoleScreenBufferInfo(this._Buffer);
            }
        }

        public SmallRect Window
        {
            get
            {
                return this._Csbi.srWindow;
            }
        }

        public ushort CharAttributes
        {
            get
            {
                return this._Csbi.wAttributes;
            }
        }

        protected Microsoft.Win32.SafeHandles.SafeFileHandle _Buffer;

        protected ConsoleScreenBufferInfo _Csbi = new ConsoleScreenBufferInfo();

        internal Microsoft.Win32.SafeHandles.SafeFileHandle Buffer
        {
            get { return this._Buffer; }
        }
    }
}
