/*
 * Adds a string extension that is true only when the text has a non-whitespace character.
 */
using System;

namespace Milerel.DataServices.Core.Utils
{
    public static class ExtensionMethods
    {
        public static bool IsNotNullAndNotEmpty(this string s)
        {
            return !string.IsNullOrEmpty(s) && s.Trim().Length > 0;
        }
    }
}
