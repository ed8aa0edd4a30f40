using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una opción de la lista "Factura origen" del ítem: el comprobante destino
/// que el ítem puede llevar (<see cref="IgvAgentTargetDoc"/>), o un marcador
/// "(elige la factura)" cuando <see cref="Doc"/> es <c>null</c>.
/// </summary>
public sealed record IgvAgentDocOption(IgvAgentTargetDoc? Doc)
{
    /// <summary>Texto a mostrar en el combo.</summary>
    public string Label => Doc?.Label ?? "(elige la factura)";
}

/// <summary>
/// Fila editable del diálogo "Llevar SUNAT" (contexto agente). El operador
/// decide, por detalle de una nota débito, marcar "Llevar" y elegir el
/// comprobante destino (<see cref="Doc"/>).
/// </summary>
public sealed partial class IgvAgentLlevarItem(IgvAgentRow source) : ObservableObject
{
    /// <summary>Detalle de origen (el detalle de la ND que se va a llevar).</summary>
    public IgvAgentRow Source { get; } = source;

    // Campos planos expuestos para el DataGrid (no-editables).
    public string Tipo => Source.Tipo;
    /// <summary>
    /// These pass-throughs raise no PropertyChanged, so the grid shows the values Source has when
    /// it binds and won't see later changes.
    /// </summary>
    public string Comprobante => Source.Comprobante;
    public string FechaTexto => Source.FechaTexto;
    public string Agente => Source.Agente;
    public string Ruc => Source.Ruc;
    public string ImporteTexto => Source.ImporteTexto;

    /// <summary>Opciones del combo "Factura origen" del ítem.</summary>
    public ObservableCollection<IgvAgentDocOption> DocOptions { get; } = new();

    /// <summary>Si el operador marcó el ítem para llevarlo a SUNAT.</summary>
    [ObservableProperty] private bool llevar = true;

    /// <summary>Estado mostrado en la columna "Estado" del diálogo (texto libre).</summary>
    [ObservableProperty] private string estado = string.Empty;

    /// <summary>Nota del ítem editable por línea.</summary>
    [ObservableProperty] private string docNota = string.Empty;

    /// <summary>Comprobante destino elegido para este detalle.</summary>
    [ObservableProperty] private IgvAgentDocOption? doc;

    /// <summary>
    /// <c>true</c> cuando el ítem ya fue llevado (con éxito) en la sesión
    /// del diálogo.
    /// </summary>
    [ObservableProperty] private bool listo;

    /// <summary>
    /// Callback que el diálogo anfitrión cablea para enterarse de que
    /// cambió la marca o el comprobante de un ítem.
    /// </summary>
    public Action<IgvAgentLlevarItem>? Changed { get; set; }

    /// <summary>
    /// The generated setter only gets here when the new option differs from the old one, and
    /// records compare Doc by value. Reselecting an equal option does not notify the host. This
    /// runs before PropertyChanged for Doc is raised.
    /// </summary>
    partial void OnDocChanged(IgvAgentDocOption? value) => Changed?.Invoke(this);

    /// <summary>
    /// The initial true comes from the field initializer and never triggers this. Changes to
    /// Estado, DocNota or Listo do not reach the host either, so its summary only follows Llevar
    /// and Doc.
    /// </summary>
    partial void OnLlevarChanged(bool value) => Changed?.Invoke(this);
}
