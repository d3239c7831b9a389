/*
 * Data a mod hands to KyItems.Contribute, which needs a non-null Prefab and an id that
 * KyItemRules.ValidateId accepts.
 */
using System;
using UnityEngine;

namespace FenriRo.Features.Items.Contracts;

public sealed class KyContribution
{
    public string Id = "";
    public string ModGuid = "";
    public GameObject Prefab;
    public KyKind Kind;
    public string DisplayName = "";
    public string[] Tags = Array.Empty<string>();
    public KyRecipe Recipe;
    public bool RegisterInGame;
    public Action<GameObject> OnRegistered;
}
