/*
 * Holds an immutable alert made of a title, body text and tone string, compared by value.
 */
namespace Solvedex.Desktop.ViewModels;

public sealed record SireCreditAlert(string Title, string Text, string Tone);
