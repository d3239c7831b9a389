using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Integrations.Valheim
{
    /// <summary>
    /// The game's clock: Time.time, the seconds of THIS session — the countdowns
    /// follow it, so they freeze while the game is frozen.
    /// </summary>
    internal sealed class GameClock : IClock
    {
        /// <summary>
        /// Time.time is scaled game time, so countdowns stop while the time scale is zero.
        /// </summary>
        public float Now { get { return Time.time; } }
    }
}
