/*
 * One ingredient of a KyRecipe, which defaults to one recoverable unit with no per-level amount.
 */
using FenriRo.Common;

namespace FenriRo.Features.Items.Contracts;

public sealed class KyResource
{
    public string Item = "";
    public int Amount = 1;
    public int AmountPerLevel;
    public bool Recover = true;

    public KyResource()
    {
        ModLog.Every("KyResource.KyResource:20", 2, "KyResource.KyResource");
    }

    public KyResource(string item, int amount)
    {
        ModLog.Every("KyResource.KyResource:25", 2, "KyResource.KyResource");
        // A null item name becomes an empty string.
        Item = item ?? "";
        Amount = amount;
    }
}
