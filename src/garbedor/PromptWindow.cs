/*
 * Shows the command prompt as a window whose top row is a double-line separator and whose other
 * rows hold an EditWindow. Keys, layout updates and size changes are passed straight to that edit
 * control, and painting draws the edit content and then the separator in the edit's text color.
 * The constructor also sets the cyan-on-dark-blue text, selection and prediction colors.
 */
using System;
using conlib;

namespace garbedor
{
    public class PromptWindow : Window
    {
        public EditWindow Edit;

        public PromptWindow(IWindowManager wm, SmallRect rect): base(wm, rect)
        {
            // The edit starts at row 1 and is one row shorter than the window, leaving row 0 for
            // the separator; a 6-row prompt gives a 5-row edit area.
            Edit = new EditWindow(wm, new SmallRect()
            {
                Left = 0,
                Top = 1,
                W = rect.W,
                H = (short)(rect.H - 1)
            });

            Edit.TextColor = StockObjects.Attr(ConsoleColor.Cyan, ConsoleColor.DarkBlue);
            Edit.SelectionColor = StockObjects.Attr(ConsoleColor.Black, ConsoleColor.DarkCyan);
            Edit.PredictionTextColor = StockObjects.Attr(ConsoleColor.Gray, ConsoleColor.DarkBlue);
            Edit.PredictionCursorColor = StockObjects.Attr(ConsoleColor.Black, ConsoleColor.DarkCyan);
        }


        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            return Edit.OnKey(keyRecord);
        }

        public override void UpdateLayout()
        {
            Edit.UpdateLayout();
        }

        public override void OnSizeChanged()
        {
            base.OnSizeChanged();

            // Keeps the same one-row offset after a resize, so the separator row is never covered
            // by the edit.
            Edit.Resize(_rcClient.W, (short)(_rcClient.H - 1));
        }

        public override void OnPaint(RenderContext ctx)
        {
            ctx.PushState();
            ctx.SetDrawRect(_rcWindow);

            Edit.OnPaint(ctx);
            ctx.DrawLine("═", new Coord(0, 0), new Coord(_rcClient.Right, 0), Edit.TextColor);

            ctx.PopState();
        }
    }
}
