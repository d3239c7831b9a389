namespace FenriRo.Features.Items.Contracts;

/// <summary>
/// What a contributed prefab is: an item (crafted and carried), a piece (built with the Hammer) or
/// a material (listed on the Materials tab).
/// </summary>
public enum KyKind
{
    Item,
    Piece,
    Material
}
