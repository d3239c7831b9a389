using UnityEngine;

namespace FenriRo.Integrations.Valheim
{
    /// <summary>Game time is Unity's Time.time, which is monotonic.</summary>
    public sealed class GameClock : FenriRo.Core.IClock
    {
        public float Now
        {
            get
            {
                // Scaled time: it stands still while Time.timeScale is zero.
                return Time.time;
            }
        }
    }
}
