using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenriRo.Features.Items.Contracts;

/// <summary>
/// The game end of <see cref="KyItems"/>: where contributions are registered and when the game's
/// item and piece lists are ready. <see cref="FenriRo.Integrations.Valheim.ValheimItems"/> is the one in use.
/// </summary>
internal interface IKyGameSide
{
    /// <summary>Installs the hook that calls refresh (with the reason) whenever the game's lists change; true when hooked.</summary>
    bool Hook(Action<string> refresh);

    /// <summary>The build category of the contributed pieces; null until it exists.</summary>
    Piece.PieceCategory? Category { get; }

    /// <summary>The piece prefabs the game lists under that category.</summary>
    IEnumerable<GameObject> PiecesIn(Piece.PieceCategory category);

    /// <summary>Registers one accepted contribution under its id.</summary>
    KyResult Register(KyContribution contribution, string id);
}
