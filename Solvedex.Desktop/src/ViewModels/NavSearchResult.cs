namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Par plano que emparejá la ruta breadcrumb fully-qualified (ej.
/// "Inicio > Contabilidad > Asientos") con el <see cref="NavItemViewModel"/>
/// que cae bajo ese path. Producido por la búsqueda en <c>MainViewModel.SearchFlat</c>
/// y consumido por el popup del rail para mostrar ascendencia + título del
/// ítem hoja (los intermedios se omiten — el breadcrumb los provee).
/// </summary>
public sealed record NavSearchResult(string Path, NavItemViewModel Item);
