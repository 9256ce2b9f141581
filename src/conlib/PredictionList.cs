/*
 * Adapts prediction items to the list view. Each item is wrapped as a list entry that shows its
 * text. Each entry is laid out in one of four colors, chosen by its selection and cursor state.
 */
namespace conlib
{
    using System.Collections.Generic;

    class PredictionListItem : IListItem
    {
        IPredictionItem _Item;

        public PredictionListItem(IPredictionItem item)
        {
            _Item = item;
        }

        public string Text
        {
            get
            {
                return _Item.Text;
            }
        }

        /// <summary>
        /// Always reports unselected and ignores assignment, so entries made by PredictionList
        /// never take the selection colors.
        /// </summary>
        public bool Selected
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
    }

    class PredictionList : CachedListSource<IPredictionItem>
    {
        public PredictionList(IEnumerator<IPredictionItem> en)
            : base(en, x => new PredictionListItem(x))
        {
        }
        public short SelectionCursorColor;
        public short SelectionTextColor;
        public short CursorColor;
        public short TextColor;
        public override ITextLayout CreateLayout(IListItem item, bool cursor, int boundWidth, int boundHeight)
        {
            short attrs = 0;
            if (item.Selected)
            {
                attrs = cursor ? SelectionCursorColor : SelectionTextColor;
            }
            else
            {
                attrs = cursor ? CursorColor : TextColor;
            }
            // One attribute covers the whole text, which is laid out from the origin within the
            // given bounds.
            return TextLayoutFactory.Create(item.Text, _ => attrs, 0, 0, boundWidth, boundHeight);
        }
    }
}
