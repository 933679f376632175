/*
 * Provides shared argument checks for the domain constructors. Each check throws on invalid input
 * and otherwise returns the value, with Name returning it trimmed.
 */
using System.Runtime.CompilerServices;

namespace Valberex.Domain;

internal static class Guard
{
    /// <summary>
    /// When no name is passed, CallerArgumentExpression fills in the caller's argument text, so
    /// errors name the real parameter.
    /// </summary>
    internal static Guid Id(Guid value, [CallerArgumentExpression("value")] string? parameterName = null)
    {
        if (value == Guid.Empty) throw new ArgumentException("An ID cannot be empty.", parameterName);
        return value;
    }

    /// <summary>
    /// Checks for blankness before trimming, so callers always get a non-empty trimmed string.
    /// </summary>
    internal static string Name(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }

    internal static Element Element(Element value, [CallerArgumentExpression("value")] string? parameterName = null)
    {
        if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(parameterName, value, "Unknown element.");
        return value;
    }

    /// <summary>
    /// Rejects zero as well as negatives, unlike NonNegative, which accepts zero.
    /// </summary>
    internal static int Positive(int value, [CallerArgumentExpression("value")] string? parameterName = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value, parameterName);
        return value;
    }

    internal static long Positive(long value, string parameterName)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value, parameterName);
        return value;
    }

    internal static int NonNegative(int value, string parameterName)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value, parameterName);
        return value;
    }

    internal static long NonNegative(long value, string parameterName)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value, parameterName);
        return value;
    }
}
