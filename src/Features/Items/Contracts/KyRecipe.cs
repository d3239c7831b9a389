/*
 * Recipe data carried by a KyContribution; the station level and the amount both default to 1.
 */
using System;

namespace FenriRo.Features.Items.Contracts;

public sealed class KyRecipe
{
    public string CraftingStation = "";
    public int MinStationLevel = 1;
    public int Amount = 1;
    public KyResource[] Resources = Array.Empty<KyResource>();
}
