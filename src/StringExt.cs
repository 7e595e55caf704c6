internal static class StringExt
{
    /// <summary>
    /// Cuts the text to at most maxLength characters; a shorter text stays as it is.
    /// </summary>
    public static string Truncate(this string value, int maxLength)
    {
        return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
