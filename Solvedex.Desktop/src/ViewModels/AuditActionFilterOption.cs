using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Auditing;
namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Representa una opción del selector de acciones en el filtro del log.
/// </summary>
public sealed record AuditActionFilterOption(string Code, string Label);
