namespace garbedor.oracle
{
    public class PredictionItem
    {
        //
        // Summary:
        //     Retrieves the text that should be used to replace the word to be completed.
        public string CompletionText;

        //
        // Summary:
        //     Retrieves the probability of the current item as the correct completion.
        public double Probability;

        /// <summary>
        /// Only code in this assembly can create items, so predictions come from the oracle side.
        /// </summary>
        internal PredictionItem()
        {
        }
    }
}
