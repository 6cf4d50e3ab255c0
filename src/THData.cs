using System;

namespace WelveRex
{
    /// <summary>
    /// Helpers for reading values out of data strings.
    /// </summary>
    static class THData
    {
        /// <summary>
        /// Reads the next unsigned decimal number in text from position on, skipping anything that
        /// is not a digit before it (commas, line breaks, spaces), and leaves position just after
        /// its last digit. Returns false, with value 0, when no digit is left.
        /// </summary>
        internal static bool NextUInt32(string text, ref int position, out uint value)
        {
            value = 0;

            while (position < text.Length && (text[position] < '0' || text[position] > '9'))
            {
                position++;
            }

            if (position >= text.Length)
            {
                return false;
            }

            while (position < text.Length && text[position] >= '0' && text[position] <= '9')
            {
                value = unchecked(value * 10 + (uint)(text[position] - '0'));
                position++;
            }

            return true;
        }
    }
}
