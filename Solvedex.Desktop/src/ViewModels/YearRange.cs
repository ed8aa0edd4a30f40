/*
 * Immutable value-type pair of From and To years, compared by value.
 */
using System.Windows;

namespace Solvedex.Desktop.ViewModels;

public readonly record struct YearRange(int From, int To);
