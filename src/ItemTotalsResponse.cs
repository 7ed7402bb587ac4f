using System.Collections.Generic;

namespace ChestAPI
{
    /// <summary>
    /// Response shape for item totals.
    /// </summary>
    public class ItemTotalsResponse
    {
        /// <summary>
        /// Describes the chests the totals were computed over.
        /// </summary>
        public ResultMeta Meta;
        public List<ItemTotal> Items;
    }
}
