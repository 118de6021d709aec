/*
 * Adds a string.Replace overload that finds matches with a given StringComparison and copies the
 * text between matches into a StringBuilder.
 */
using System;
using System.Text;

namespace Grasp.ServiceLibrary.Tools
{
    public static class StringExtensions
    {
        /// <summary>string.Replace with a comparison, which net48 lacks.</summary>
        public static string Replace(this string text, string oldValue, string newValue, StringComparison comparisonType)
        {
            StringBuilder sb = new StringBuilder();
            int start = 0, found;
            while ((found = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                sb.Append(text, start, found - start).Append(newValue);
                // The search resumes after each match, so replacing "ab" with "abab" in "ab" gives
                // "abab" and does not rescan the inserted text.
                start = found + oldValue.Length;
            }
            return sb.Append(text, start, text.Length - start).ToString();
        }
    }
}
