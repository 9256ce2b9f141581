/*
 * Builds console character attributes from two colors and gives names to the attributes used for
 * each kind of text.
 */
namespace conlib
{
    using System;

    public class StockObjects
    {
        /// <summary>
        /// The foreground goes in the low four bits and the background in the next four. For
        /// example, Yellow (14) on DarkMagenta (5) gives 14 + 5*16 = 94.
        /// </summary>
        public static short Attr(ConsoleColor front, ConsoleColor back)
        {
            return (short)((int)front + ((int)back << 4));
        }

        public static short NormalText      { get { return Attr(ConsoleColor.DarkGray, ConsoleColor.Black); } }
        public static short EOLText         { get { return Attr(ConsoleColor.DarkRed, ConsoleColor.Black); } }
        public static short ListCursor      { get { return Attr(ConsoleColor.White, ConsoleColor.DarkMagenta); } }
        public static short BorderColor     { get { return 0; } }
        public static short FileText        { get { return 0; } }
        public static short DirText         { get { return Attr(ConsoleColor.White, ConsoleColor.DarkMagenta); } }
        public static short SelectedText    { get { return Attr(ConsoleColor.Yellow, ConsoleColor.DarkMagenta); } }
        public static short HighlightedText { get { return 0; } }
        public static short PredictionText  { get { return Attr(ConsoleColor.Blue, ConsoleColor.DarkBlue); } }
        public static short PredictionCursor { get { return Attr(ConsoleColor.Black, ConsoleColor.Cyan); } }
    }
}
