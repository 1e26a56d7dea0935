// Stand-in for the framework's string extension methods that the components call.
namespace System;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? str)
    {
        return string.IsNullOrEmpty(str);
    }

    /// <summary>Adds <paramref name="c"/> to the end of the string only when it is missing.</summary>
    public static string EnsureEndsWith(this string str, char c)
    {
        return str.EndsWith(c) ? str : str + c;
    }
}
