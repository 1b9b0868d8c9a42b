/*
 * Checks the parent sign-in or sign-up fields in a fixed order and returns the message for the
 * first rule that fails, or null when all pass. Sign-in only needs a non-blank email and a
 * non-empty password. Creation checks the name, email shape, password policy, exact confirmation
 * and terms acceptance in turn.
 */
using System.Text;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Pure validation for the parent account panel on the main
/// window: the first missing requirement as plain text, or
/// <em>null</em> when the form is complete.
/// </summary>
public static class KeeperParentAccountFormValidation
{
    public const string PasswordPolicyHint = "Password needs 8 or more characters, with a capital letter, a number, and a symbol.";

    public static string? FirstMissingRequirement(
        bool createMode,
        string? name,
        string? email,
        string? password,
        string? confirmation,
        bool acceptTerms)
    {
        if (!createMode)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return "Enter the email you signed up with.";
            }

            // IsNullOrEmpty rather than whitespace, so a password made only of spaces passes here.
            return string.IsNullOrEmpty(password) ? "Enter your password." : null;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return "Enter your name.";
        }

        if (!LooksLikeEmail(email))
        {
            return "Enter a valid email address.";
        }

        if (!MeetsPasswordPolicy(password))
        {
            return PasswordPolicyHint;
        }

        if (!string.Equals(confirmation, password, StringComparison.Ordinal))
        {
            return "The two passwords do not match.";
        }

        // Account creation agrees to the terms in the same
        // step; the flag is ignored for the sign-in tab.
        return acceptTerms ? null : "Accept the SolleTor terms and privacy policy.";
    }

    public static bool LooksLikeEmail(string? value)
    {
        var text = value ?? string.Empty;
        var at = text.IndexOf('@');
        if (at <= 0 || text.IndexOf('@', at + 1) >= 0 || text.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var dot = text.IndexOf('.', at);
        return dot > at + 1 && dot < text.Length - 1;
    }

    public static bool MeetsPasswordPolicy(string? password)
    {
        // Counting runes means a surrogate pair counts once toward the 8.
        var runes = (password ?? string.Empty).EnumerateRunes().ToArray();
        return runes.Length >= 8
            && runes.Any(Rune.IsUpper)
            && runes.Any(Rune.IsNumber)
            && runes.Any(IsSymbol);
    }

    private static bool IsSymbol(Rune rune)
    {
        // Punctuation such as '!' or '_' counts as a symbol.
        return !Rune.IsLetter(rune)
            && !Rune.IsNumber(rune)
            && !Rune.IsWhiteSpace(rune)
            && Rune.GetUnicodeCategory(rune) != System.Globalization.UnicodeCategory.Control;
    }
}
