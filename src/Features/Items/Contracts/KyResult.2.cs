namespace FenriRo.Features.Items.Contracts
{
    /// <summary>
    /// The answer of a registry call - never a bool alone, because 'Contribute
    /// returned false' would not say why: the prefab is already known, the
    /// id is malformed or the owner is not a VelveMex mod.
    /// </summary>
    public sealed class KyResult
    {
        public bool Accepted { get; private set; }

        /// <summary>The id the call handled (normalized; may be empty when there was none).</summary>
        public string Id { get; private set; }

        /// <summary>When rejected, the reason the mod sees - 'no prefab', 'the owner is not a VelveMex mod', 'the id namespace is not the owning mod'.</summary>
        public string Reason { get; private set; }

        private KyResult() { }

        /// <summary>
        /// An accepted result may still carry a reason, e.g. "listed already" when a legacy source
        /// had the prefab first.
        /// </summary>
        internal static KyResult Ok(string id, string reason = "")
        {
            return new KyResult { Accepted = true, Id = id ?? "", Reason = reason ?? "" };
        }

        internal static KyResult Rejected(string id, string reason)
        {
            return new KyResult { Accepted = false, Id = id ?? "", Reason = reason ?? "" };
        }

        /// <summary>e.g. "accepted ktent:ky_tent" / "rejected x: the owner is not a VelveMex mod (com.velvemex.*)"</summary>
        public override string ToString()
        {
            // The ": reason" part is left out when the reason is empty.
            return (Accepted ? "accepted " : "rejected ") + Id + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason);
        }
    }
}
