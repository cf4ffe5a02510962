/*
 * Checks an address against a regex: allowed local characters, an @, a domain, a dot, and two or
 * more letters.
 */
using System.Text.RegularExpressions;

namespace PelriVik.Utilities
{
    static class EmailValidation
    {
        public const string VALID_EMAIL_EXPRESSION = @"^[A-Za-z0-9\._%+'-]+@[A-Za-z0-9\.'-]+\.[A-Za-z]{2,}$";

        public static bool IsValidEmailAddress(string emailAddress)
        {
            var emailRegex = new Regex(VALID_EMAIL_EXPRESSION);
            return emailRegex.IsMatch(emailAddress);
        }
    }
}
