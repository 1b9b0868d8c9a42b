/*
 * Checks the parent account form in a fixed order and stops at the first failure. Create mode
 * checks name, email shape, password length, matching confirmation and accepted terms. Sign-in
 * mode only needs a non-blank email and a non-empty password.
 */
namespace SolleTor.Keeper.Windows
{
    /// <summary>
    /// Pure validation for the in-app parent account form.
    /// </summary>
    public static class KeeperParentAccountFormValidation
    {
        public const string PasswordPolicyHint = "Password needs 8 or more characters.";

        /// <summary>
        /// Returns a human-readable first missing requirement, or null when the form may submit.
        /// </summary>
        public static string? FirstMissingRequirement(
            bool createMode,
            string name,
            string email,
            string password,
            string confirmation,
            bool acceptTerms)
        {
            if (createMode)
            {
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

                if (!acceptTerms)
                {
                    return "Accept the SolleTor terms and privacy policy.";
                }

                return null;
            }

            // Sign-in mode skips the email shape check and the password policy.
            if (string.IsNullOrWhiteSpace(email))
            {
                return "Enter the email you signed up with.";
            }

            if (!string.IsNullOrEmpty(password))
            {
                return null;
            }

            return "Enter your password.";
        }

        public static bool LooksLikeEmail(string? value)
        {
            var text = value ?? string.Empty;
            var at = text.IndexOf('@');
            if (at <= 0)
            {
                return false;
            }

            if (text.IndexOf('@', at + 1) >= 0 || text.Any(char.IsWhiteSpace))
            {
                return false;
            }

            var dot = text.IndexOf('.', at);
            return dot > at + 1 && dot < text.Length - 1;
        }

        public static bool MeetsPasswordPolicy(string? password)
        {
            // Counts Unicode scalar values, so an emoji stored as two UTF-16 chars counts once. A
            // null password counts as zero.
            return (password ?? string.Empty).EnumerateRunes().Count() >= 8;
        }
    }
}
