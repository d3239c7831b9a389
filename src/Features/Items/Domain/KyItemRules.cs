/*
 * Validates contribution ids against the owning mod's GUID. A GUID counts as a user GUID only if
 * it starts with the prefix, ignoring case, and has text after it; the mod id is that remainder in
 * lowercase. ValidateId trims and lowercases the id. It then requires exactly one colon with text
 * on both sides, a namespace equal to the mod id, and an item part made only of a-z, 0-9, '_', '-'
 * and '.'. The first rule that fails supplies the reason.
 */
using System;
using FenriRo.Core;
using static FenriRo.Core.CoreLog;

namespace FenriRo.Features.Items.Domain;

internal static class KyItemRules
{
    internal const string GuidPrefix = "com.kydldev.";

    internal const string NoId = "no id";
    internal const string NoMod = "no owning mod GUID";
    internal const string NotUserMod = "the owner is not a FensaroDev mod (com.kydldev.*)";
    internal const string BadShape = "the id must look like '<modid>:<item>'";
    internal const string BadChars = "the item part may only use a-z, 0-9, '_', '-' and '.'";

    internal static bool IsUserGuid(string guid)
    {
        if (Due("KyItemRules.IsUserGuid")) Every("KyItemRules.IsUserGuid", 2, $"KyItemRules.IsUserGuid(guid={Shown(guid)})");
        // The GUID must be strictly longer than the prefix, so the bare prefix alone is not a user
        // GUID.
        var isUser = guid != null && guid.Length > GuidPrefix.Length && guid.StartsWith(GuidPrefix, StringComparison.OrdinalIgnoreCase);
        if (Due("KyItemRules.IsUserGuid:20")) Every("KyItemRules.IsUserGuid:20", 2, $"KyItemRules.IsUserGuid: returns {Shown(isUser)} (line 20)");
        return isUser;
    }

    internal static string ModId(string guid)
    {
        Every("KyItemRules.ModId:49", 2, "KyItemRules.ModId returns");
        // A GUID that is not a user GUID gives an empty mod id.
        return IsUserGuid(guid) ? guid.Substring(GuidPrefix.Length).ToLowerInvariant() : "";
    }

    internal static OperationResponse<string> ValidateId(string id, string modGuid)
    {
        if (IsOn()) Verbose($"KyItemRules.ValidateId(id={Shown(id)}, modGuid={Shown(modGuid)})");
        // Why returns null when the id passes; with the GUID "com.kydldev.mod", the id " Mod:Sword
        // " succeeds as "mod:sword".
        var validated = Why(id, modGuid) is { } reason
            ? OperationResponse<string>.Rejected(reason)
            : OperationResponse<string>.Success(id.Trim().ToLowerInvariant());
        if (IsOn()) Verbose($"KyItemRules.ValidateId: returns {Shown(validated)}");
        return validated;
    }

    private static string Why(string id, string modGuid)
    {
        string reason;
        if (string.IsNullOrEmpty(id)) reason = NoId;
        else if (string.IsNullOrEmpty(modGuid)) reason = NoMod;
        else if (!IsUserGuid(modGuid)) reason = NotUserMod;
        else reason = WhyIdIsBad(id.Trim().ToLowerInvariant(), modGuid);
        if (IsOn()) Verbose($"KyItemRules.Why: {Shown(reason)}");
        return reason;
    }

    private static string WhyIdIsBad(string lower, string modGuid)
    {
        var colon = lower.IndexOf(':');
        string reason = null;
        if (ShapeIsBad(lower, colon)) reason = BadShape;
        else
        {
            // ShapeIsBad has ruled out edge colons, so both parts are non-empty here.
            var modPart = lower.Substring(0, colon);
            var item = lower.Substring(colon + 1);
            var owner = ModId(modGuid);
            // Both sides are lowercase, so an id namespace in any case matches a GUID in any case.
            if (modPart != owner) reason = "the id namespace '" + modPart + "' is not the owning mod '" + owner + "'";
            else if (System.Linq.Enumerable.Any(item, ch => !GoodChar(ch))) reason = BadChars;
        }
        if (IsOn()) Verbose($"KyItemRules.WhyIdIsBad: {Shown(reason)}");
        return reason;
    }

    private static bool ShapeIsBad(string lower, int colon)
    {
        Every("KyItemRules.ShapeIsBad:134", 2, "KyItemRules.ShapeIsBad returns");
        // Rejects a missing colon (-1), a leading colon, a trailing colon, and any second colon,
        // so "mod:a:b" fails.
        return colon <= 0 || colon == lower.Length - 1 || lower.IndexOf(':', colon + 1) >= 0;
    }

    private static bool GoodChar(char ch)
    {
        Every("KyItemRules.GoodChar:139", 2, "KyItemRules.GoodChar returns");
        // Uppercase letters cannot reach this check because the id is already lowercased; spaces
        // and other symbols in the item part fail.
        return (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-' || ch == '.';
    }
}
