/*
 * Outcome of a contribution, built only through Ok or Rejected, which both replace a null id or
 * reason with an empty string. An accepted result may still carry a reason such as "listed
 * already". ToString gives, for example, "rejected mod:sword: no prefab".
 */
using FenriRo.Common;

namespace FenriRo.Features.Items.Contracts;

public sealed class KyResult
{
    private KyResult()
    {
        ModLog.Every("KyResult.KyResult:11", 2, "KyResult.KyResult");
    }

    public bool Accepted { get; private set; }

    public string Id { get; private set; }

    public string Reason { get; private set; }

    internal static KyResult Ok(string id, string reason = "")
    {
        ModLog.Every("KyResult.Ok:23", 2, "KyResult.Ok returns");
        return new KyResult { Accepted = true, Id = id ?? "", Reason = reason ?? "" };
    }

    internal static KyResult Rejected(string id, string reason)
    {
        ModLog.Every("KyResult.Rejected:28", 2, "KyResult.Rejected returns");
        return new KyResult { Accepted = false, Id = id ?? "", Reason = reason ?? "" };
    }

    public override string ToString()
    {
        ModLog.Every("KyResult.ToString:34", 2, "KyResult.ToString returns");
        // An empty reason drops the colon, as in "accepted mod:sword".
        return (Accepted ? "accepted " : "rejected ") + Id +
               (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason);
    }
}
