namespace FenriRo.Features.Items.Contracts
{
    /// <summary>The recipe a consuming mod brings with the contribution.</summary>
    public sealed class KyRecipe
    {
        public string CraftingStation = "";
        /// <summary>
        /// Defaults of 1 give a one-item recipe at the first station level when nothing is set.
        /// </summary>
        public int MinStationLevel = 1;
        public int Amount = 1;
        public KyResource[] Resources = new KyResource[0];
    }
}
