/*
 * Wraps a ListView as a window that shows prediction results. The child fills the window and works
 * in coordinates relative to it: painting narrows the draw rectangle to the window and restores it
 * afterward. Resizes, layout and keys are passed straight to the child. Assigning PredictionResult
 * rebuilds the child's list source with the window's current colors.
 */
namespace conlib
{
    using System;
    using System.Collections.Generic;

    class PredictionWindow : Window
    {
        IEnumerable<IPredictionItem> _PredictionResult;
        ListView _Child;

        public short CursorColor;
        public short SelectionTextColor;
        public short SelectionCursorColor;

        public PredictionWindow(IWindowManager wm, SmallRect rect)
            : base(wm, rect)
        {
            // Placed at the origin because OnPaint shifts drawing to the window's rectangle.
            _Child = new ListView(wm, new SmallRect { Left = 0, Top = 0, W = rect.W, H = rect.H });
        }

        public IListSource Source { get { return _Child.Source; } }
        public string CurrentItem { get { return _Child.CurrentItem; } }
        public int CurrentItemIndex { get { return _Child.CurrentItemIndex; } }
        public short TextColor { get { return _Child.TextColor; } set { _Child.TextColor = value; } }

        public override void OnSizeChanged()
        {
            _Child.Resize(_rcWindow.W, _rcWindow.H);
        }

        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            return _Child.OnKey(keyRecord);
        }

        public override void OnPaint(RenderContext ctx)
        {
            // PushState and PopState keep the narrowed draw rectangle from carrying over into
            // later painting.
            ctx.PushState();
            ctx.SetDrawRect(_rcWindow);
            _Child.OnPaint(ctx);
            ctx.PopState();
        }

        public override void UpdateLayout()
        {
            _Child.UpdateLayout();
        }

        public IEnumerable<IPredictionItem> PredictionResult
        {
            get
            {
                return _PredictionResult;
            }
            // The colors are copied when the result is assigned, so changing them later does not
            // restyle the current list. The value must not be null, because its enumerator is
            // taken at once.
            set
            {
                _PredictionResult = value;
                _Child.Source = new PredictionList(_PredictionResult.GetEnumerator())
                {
                    TextColor = TextColor,
                    CursorColor = CursorColor,
                    SelectionCursorColor = SelectionCursorColor,
                    SelectionTextColor = SelectionTextColor
                };
            }
        }

        public event Action OnItemSelected
        {
            // Subscriptions go to the child's selection event. Synchronized locks the window
            // instance around add and remove.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _Child.OnSelectionChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _Child.OnSelectionChanged -= value;
            }
        }
    }
}
