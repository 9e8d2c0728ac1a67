/*
 * Converts between strings and byte arrays using one of five System.Text encodings selected by a
 * TextEncodingType value. Each public method maps that value through a chain of comparisons and
 * throws a plain Exception for any other value. The size-limited overload goes through a private
 * helper that shortens the text from the end until its encoded bytes fit, so the result is always
 * an encoding of a prefix of the text.
 */
using System;
using System.Text;

namespace Database.NET.Relational.ColumnFields
{
    static class StringFieldEncode
    {
        /// <summary>
        /// Encodes the whole string with no length limit; GetBytes adds no byte-order mark.
        /// </summary>
        public static byte[] GetBytes(TextEncodingType textEncodingType, string text)
        {
            if (textEncodingType == TextEncodingType.ASCII)
            {
                return Encoding.ASCII.GetBytes(text);
            }
            if (textEncodingType == TextEncodingType.Unicode)
            {
                return Encoding.Unicode.GetBytes(text);
            }
            if (textEncodingType == TextEncodingType.UTF32)
            {
                return Encoding.UTF32.GetBytes(text);
            }
            if (textEncodingType == TextEncodingType.UTF7)
            {
                return Encoding.UTF7.GetBytes(text);
            }
            if (textEncodingType == TextEncodingType.UTF8)
            {
                return Encoding.UTF8.GetBytes(text);
            }

            throw new Exception("Unknown");
        }

        /// <summary>
        /// Same dispatch as the overload above, but the output is capped at maxSize bytes by
        /// dropping characters from the end.
        /// </summary>
        public static byte[] GetBytes(TextEncodingType textEncodingType, int maxSize, string text)
        {
            if (textEncodingType == TextEncodingType.ASCII)
            {
                return GetBytes(text, maxSize, Encoding.ASCII);
            }
            if (textEncodingType == TextEncodingType.Unicode)
            {
                return GetBytes(text, maxSize, Encoding.Unicode);
            }
            if (textEncodingType == TextEncodingType.UTF32)
            {
                return GetBytes(text, maxSize, Encoding.UTF32);
            }
            if (textEncodingType == TextEncodingType.UTF7)
            {
                return GetBytes(text, maxSize, Encoding.UTF7);
            }
            if (textEncodingType == TextEncodingType.UTF8)
            {
                return GetBytes(text, maxSize, Encoding.UTF8);
            }

            throw new Exception("Unknown");
        }

        static byte[] GetBytes(string text, int maxArraySize, Encoding encoding)
        {
            // Null or empty text gives an empty array instead of reaching Substring.
            if (string.IsNullOrEmpty(text))
            {
                return new byte[0];
            }

            // Every listed encoding needs at least one byte per char, so more than maxArraySize
            // chars can never fit; this starting guess saves loop passes. For example, UTF8
            // "héllo" with 4 bytes starts at "héll", which is 5 bytes.
            var maxStrSize = Math.Min(text.Length, maxArraySize);
            var strByteSize = encoding.GetByteCount(text.Substring(0, maxStrSize));

            while (maxStrSize >= 0
                && strByteSize > maxArraySize)
            {
                // When the last two chars form a surrogate pair, both are removed together so that
                // a lone half is never encoded; otherwise one char is removed. In the example,
                // "héll" becomes "hél", which is 4 bytes, and the loop stops.
                maxStrSize -= maxStrSize > 1 && char.IsSurrogatePair(text[maxStrSize - 2], text[maxStrSize - 1]) ? 2 : 1;
                strByteSize = encoding.GetByteCount(text.Substring(0, maxStrSize));
            }

            // The chosen prefix is encoded once more, now with a byte count known to be within the
            // limit.
            return encoding.GetBytes(text.Substring(0, maxStrSize));
        }

        /// <summary>
        /// Decodes count bytes starting at index with the selected encoding; unknown types throw in
        /// the same way as the encoders.
        /// </summary>
        public static string GetString(TextEncodingType textEncodingType, byte[] bytes, int index, int count)
        {
            if (textEncodingType == TextEncodingType.ASCII)
            {
                return Encoding.ASCII.GetString(bytes, index, count);
            }
            if (textEncodingType == TextEncodingType.Unicode)
            {
                return Encoding.Unicode.GetString(bytes, index, count);
            }
            if (textEncodingType == TextEncodingType.UTF32)
            {
                return Encoding.UTF32.GetString(bytes, index, count);
            }
            if (textEncodingType == TextEncodingType.UTF7)
            {
                return Encoding.UTF7.GetString(bytes, index, count);
            }
            if (textEncodingType == TextEncodingType.UTF8)
            {
                return Encoding.UTF8.GetString(bytes, index, count);
            }

            throw new Exception("Unknown");
        }
    }
}
