internal static class Module1
{
    internal static ushort[] encodedChars;
    internal static int[] offsets;
    internal static string[] cache;

    internal static string GetString(int index)
    {
        string text;
        int start;
        int length;
        char[] chars;
        int position;

        text = cache[index];
        if (text != null)
        {
            return text;
        }

        start = offsets[index];
        // offsets needs one entry past the last index; equal neighbouring offsets give an empty
        // string.
        length = (offsets[index + 1] - start);
        chars = new char[length];
        position = 0;
        while (position < length)
        {
            // The mask comes from the absolute position in encodedChars, not the position within
            // this string.
            chars[position] = (char)(encodedChars[start + position] ^ (ushort)((((start + position) * -1640531535) + 642173037) >>> 7));
            position = (position + 1);
        }
        text = new string(chars);
        cache[index] = text;

        return text;
    }
}
