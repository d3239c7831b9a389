namespace FenriRo.Features.Items.Contracts
{
    /// <summary>
    /// One recipe component: an item and the amount the recipe needs.
    /// </summary>
    public sealed class KyResource
    {
        /// <summary>the item prefab name (never the display name - translations would change it)</summary>
        public string Item = "";
        /// <summary>the amount the recipe needs</summary>
        public int Amount = 1;
        /// <summary>the amount each further level adds</summary>
        public int AmountPerLevel;
        /// <summary>construction recipe: recover the component when the piece is removed</summary>
        public bool Recover = true;

        public KyResource() { }

        /// <summary>
        /// A null item name becomes empty; the amount is stored as given, without any range check.
        /// </summary>
        public KyResource(string item, int amount)
        {
            Item = item ?? "";
            Amount = amount;
        }
    }
}
