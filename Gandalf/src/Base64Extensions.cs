/*
 * Decodes a Base64 string into text by reading the decoded bytes as UTF-8.
 */
using System;

namespace Gandalf
{
    public static class Base64Extensions
    {
        public static String DecodeFrom64(this string encoded64String)
        {
            // Convert.FromBase64String throws FormatException on malformed input and
            // ArgumentNullException on null.
            byte[] data = Convert.FromBase64String(encoded64String);
            string decodedString = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            return decodedString;
        }
    }
}
