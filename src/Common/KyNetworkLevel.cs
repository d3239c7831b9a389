namespace FenriRo.Common
{
    /// <summary>
    /// How much the other peers need the mod (the game's RequiredNetworkUpdate level; read by
    /// <see cref="FenriRo.Core.KyNetworkRules.ModRequired(System.Enum)"/>).
    /// </summary>
    public enum KyNetworkLevel
    {
        /// <summary>The other peers need not have the mod.</summary>
        None = 0,

        /// <summary>Every player must have the mod.</summary>
        Minimum = 1,

        /// <summary>The mod is announced, but a peer without it is not refused.</summary>
        Optional = 2
    }
}
