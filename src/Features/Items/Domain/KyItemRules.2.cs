using System;
using FenriRo.Core;

namespace FenriRo.Features.Items.Domain
{
    /// <summary>
    /// The registry's own rules for a contribution id: shape, namespace and
    /// charset. Kept free of Unity and BepInEx so the pure tests can cover
    /// id-validation as data.
    /// </summary>
    internal static class KyItemRules
    {
        // the mod-GUID prefix a VelveMex mod must use; the ownership check and
        // the id namespace rule both read it.
        internal const string GuidPrefix = "com.velvemex.";

        internal const string NoId = "no id";
        internal const string NoMod = "no owning mod GUID";
        internal const string NotUserMod = "the owner is not a VelveMex mod (com.velvemex.*)";
        internal const string BadShape = "the id must look like '<modid>:<item>'";
        internal const string BadChars = "the item part may only use a-z, 0-9, '_', '-' and '.'";

        // true for a GUID that carries the prefix and something after it.
        internal static bool IsUserGuid(string guid)
        {
            // The bare prefix with nothing after it is not a VelveMex GUID, because there would be
            // no mod id left.
            return guid != null
                && guid.Length > GuidPrefix.Length
                && guid.StartsWith(GuidPrefix, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ModId(string guid)
        {
            // For example "com.velvemex.KTent" gives "ktent"; any other GUID gives an empty
            // string.
            return IsUserGuid(guid) ? guid.Substring(GuidPrefix.Length).ToLowerInvariant() : "";
        }

        // success carries the normalized (trimmed, lowercased) id; a named
        // rejection the reason a consumer sees.
        internal static OperationResponse<string> ValidateId(string id, string modGuid)
        {
            if (string.IsNullOrEmpty(id))
            {
                return OperationResponse<string>.Rejected(NoId);
            }
            if (string.IsNullOrEmpty(modGuid))
            {
                return OperationResponse<string>.Rejected(NoMod);
            }
            if (!IsUserGuid(modGuid))
            {
                return OperationResponse<string>.Rejected(NotUserMod);
            }
            // The id is trimmed and lowercased before its shape is checked, so " KTent:Ky_Tent "
            // is treated as "ktent:ky_tent".
            string lowered = id.Trim().ToLowerInvariant();
            int colon = lowered.IndexOf(':');
            // Rejects a missing colon, an empty namespace (":x"), an empty item part ("x:") and
            // more than one colon ("a:b:c").
            if (colon <= 0 || colon == lowered.Length - 1 || lowered.IndexOf(':', colon + 1) >= 0)
            {
                return OperationResponse<string>.Rejected(BadShape);
            }
            string ns = lowered.Substring(0, colon);
            string item = lowered.Substring(colon + 1);
            string modId = ModId(modGuid);
            // The namespace must equal the GUID without its prefix: the GUID "com.velvemex.ktent"
            // accepts "ktent:..." only.
            if (ns != modId)
            {
                return OperationResponse<string>.Rejected("the id namespace '" + ns + "' is not the owning mod '" + modId + "'");
            }
            // Uppercase letters cannot reach this check because the id was lowered; spaces inside
            // the id are refused here.
            foreach (char ch in item)
            {
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-' || ch == '.';
                if (!ok)
                {
                    return OperationResponse<string>.Rejected(BadChars);
                }
            }
            return OperationResponse<string>.Success(lowered, "");
        }
    }
}
