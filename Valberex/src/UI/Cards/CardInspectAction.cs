/*
 * Immutable record pairing a label and callback with an optional hint and a provider of an
 * unavailability reason.
 */
using System;

namespace Valberex.UI.Cards;

public sealed record CardInspectAction(
    string Text,
    Action Execute,
    Func<string>? UnavailableReason = null,
    string Hint = "")
{
    public string Text { get; init; } = Text;

    public Action Execute { get; init; } = Execute;

    /// <summary>
    /// A delegate, so the reason text is built only when called; it defaults to null.
    /// </summary>
    public Func<string>? UnavailableReason { get; init; } = UnavailableReason;

    public string Hint { get; init; } = Hint;
}
