/*
 * Wrappers that expose prediction text through conlib.IPredictionItem: one forwards an oracle
 * item's CompletionText, and the other holds a fixed string.
 */
namespace garbedor.PredictionResult
{
	internal class PredictionItem : conlib.IPredictionItem
	{
		oracle.PredictionItem _Item;

		internal PredictionItem(oracle.PredictionItem item)
		{
			this._Item = item;
		}

		string conlib.IPredictionItem.Text
		{
			get
			{ 
				return _Item.CompletionText; 
			}
		}
	}

    internal class HeadItem : conlib.IPredictionItem
    {
        private string _Text;

        internal HeadItem(string s)
        {
            _Text = s;
        }

        string conlib.IPredictionItem.Text
        {
            get { return _Text; }
        }
    }
}
