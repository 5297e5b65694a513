/*
 * Canonicalizes account identifiers to trimmed lowercase text and rejects any outside a fixed
 * length and character set; TryNormalize turns the throwing check into a boolean result.
 */
namespace EnvOptimizer.Core.Models;

public static class AccountKey
{
    public static string Normalize(string account)
    {
        // Null becomes empty and then fails the length check; "  Admin.01 " becomes "admin.01".
        var normalized = (account ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length is < 4 or > 64)
        {
            throw new ArgumentException("account must be 4-64 ASCII characters");
        }

        foreach (var ch in normalized)
        {
            if (!((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '-' or '.' or '_'))
            {
                throw new ArgumentException("account contains illegal characters");
            }
        }

        return normalized;
    }

    public static bool TryNormalize(string account, out string normalized)
    {
        try
        {
            normalized = Normalize(account);
            return true;
        }
        catch (ArgumentException)
        {
            normalized = string.Empty;
            return false;
        }
    }
}
