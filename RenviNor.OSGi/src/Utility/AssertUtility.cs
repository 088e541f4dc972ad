/*
 * Argument guards. ArgumentHasText throws ArgumentException for null, empty or whitespace-only
 * text, and NotNull throws ArgumentNullException naming the argument.
 */
using System;

namespace RenviNor.OSGi.Utility
{
    public static class AssertUtility
    {
        public static void ArgumentHasText(string text, string message)
        {
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
            {
                throw new ArgumentException(message);
            }
        }

        public static void NotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
