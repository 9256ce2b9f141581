/*
 * Base for console windows. It keeps the owning window manager, a window rectangle relative to its
 * owner and a client rectangle at the origin with the same size, and it forwards posting and
 * repaint requests to the manager. Subclasses override the paint, key, move and size hooks, and
 * Move and Resize call those hooks after updating the rectangles.
 */
using System;

namespace conlib
{
    /// <summary>
    /// Logical window
    /// </summary>
    public abstract class Window : IKeyInputHandler
    {
        IWindowManager _Man;
        /// <summary>
        /// Window rect relative to the window owner
        /// </summary>
        protected SmallRect _rcWindow;

        // Internal - for convenience, should mirror window rect size.
        protected SmallRect _rcClient;

        Window _Parent;

        protected Window(IWindowManager man, SmallRect rect)
        {
            _Man = man;
            _rcWindow = rect;
            _rcClient = new SmallRect(0, 0, rect.W, rect.H);
        }

        public void Post(Action h)
        {
            _Man.Post(h);
        }

        public void Repaint()
        {
            _Man.InvalidateWindow(this);
        }
        public SmallRect WindowRect
        {
            get { return _rcWindow; }
        }
        public SmallRect ClientRect
        {
            get { return _rcClient; }
        }

        public void Move(int x, int y)
        {
            // Only the window rectangle moves; the client rectangle stays at the origin.
            _rcWindow.Move((short)x, (short)y);
            OnMove();
        }

        public void Resize(int w, int h)
        {
            // Both rectangles are resized together so the client size keeps matching the window
            // size; the position is unchanged.
            _rcClient.Resize((short)w, (short)h);
            _rcWindow.Resize((short)w, (short)h);
            OnSizeChanged();
        }

        public abstract void OnPaint(RenderContext ctx);
        public virtual void OnGotFocus() { }
        public virtual void OnLostFocus() { }
        /// <summary>
        /// Returns false by default, meaning the key was not handled.
        /// </summary>
        public virtual bool OnKey(ConsoleKeyInfo keyRecord) { return false; }
        public virtual void OnMove() { }
        public virtual void OnSizeChanged() { }

        public virtual void UpdateLayout() { }

        public Window Parent
        {
            get { return _Parent; }
        }
        public IWindowManager WinMan
        {
            get { return _Man; }
        }

        public bool Visible
        {
            get { return _Visible; }
            set { _Visible = value; }
        }

        bool _Visible = true;
    }
}
