/*
 * Declares a positional record that carries three strings: a document, a name and a detail.
 */
using System.Data.Common;
using Solvedex.Application.Integrations;
using Solvedex.Application.Parties;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Record equality compares all three strings by value.
/// </summary>
public sealed record SscoEntry(string Document, string Name, string Detail);
