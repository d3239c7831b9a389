using System;
using UnityEngine;

namespace FenriRo.Features.Items.Contracts
{
    /// <summary>
    /// One prefab a mod hands to the registry through KyItems.Contribute.
    /// </summary>
    public sealed class KyContribution
    {
        /// <summary>a prototype the consuming mod has already built - the registry holds it, it does not create anything</summary>
        public GameObject Prefab;

        /// <summary>what sort of prefab it is</summary>
        public KyKind Kind;

        /// <summary>The recipe a game side registration may use.</summary>
        public KyRecipe Recipe;

        /// <summary>
        /// Send the contribution to the game side for registration; when the
        /// game side refuses it, the contribution is refused too. Default false.
        /// </summary>
        public bool RegisterInGame;

        /// <summary>
        /// Called by the registry once the contribution has been accepted.
        /// A thrown exception is caught: one mod's callback may not break
        /// another's.
        /// </summary>
        public Action<GameObject> OnRegistered;

        /// <summary>
        /// Shaped "&lt;modid&gt;:&lt;item&gt;", where &lt;modid&gt; is the mod GUID
        /// without its "com.velvemex." prefix.
        /// </summary>
        public string Id = "";

        /// <summary>the contributing mod's own GUID, not its display name</summary>
        public string ModGuid = "";

        /// <summary>the entry's name when set - the game's own name is used otherwise</summary>
        public string DisplayName = "";

        /// <summary>free tags kept on the entry</summary>
        public string[] Tags = new string[0];
    }
}
