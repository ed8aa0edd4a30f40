using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

// Guía de usuario del programa: se lee del manifiesto guia.json que viene
// en la instalación (Docs/Guia).
// Cada tema del manifiesto es un botón independiente: al entrar en un tema
// sólo se ven sus propias diapositivas, sin títulos de sección ni un índice
// de otros temas. El único título por encima de los temas son los módulos del
// listado.

/// <summary>Un tema de la guía: nombre de botón, título y diapositivas propias.</summary>
public sealed class GuiaTema : ObservableObject
{
    public GuiaTema(GuiaModuloDto modulo, GuiaTemaDto dto, bool primeroDelModulo,
        string carpeta, double ancho, double alto)
    {
        // Módulo al que pertenece el tema: sólo se antepone como etiqueta
        // al tema que lo abre, para situarlo sin repetirlo en cada botón.
        ModuloTitulo = modulo.Titulo;
        ModuloResumen = modulo.Resumen;
        ModuloIcono = modulo.Icono;
        PrimeroDelModulo = primeroDelModulo;

        Titulo = dto.Titulo;
        Resumen = dto.Resumen;
        Diapositivas = dto.Diapositivas
            .Select((d, i) => new GuiaDiapositiva(this, i, d, carpeta, ancho, alto))
            .ToList();
    }

    /// <summary>Módulo de contenidos al que pertenece el tema.</summary>
    public string ModuloTitulo { get; }
    public string ModuloResumen { get; }
    public string ModuloIcono { get; }
    public bool PrimeroDelModulo { get; }

    public string Titulo { get; }
    public string Resumen { get; }

    public IReadOnlyList<GuiaDiapositiva> Diapositivas { get; }
}

/// <summary>Una diapositiva, con su numeración dentro del tema.</summary>
public sealed class GuiaDiapositiva
{
    // La imagen pesa bastante: se lee la primera vez que se pide y se mantiene.
    private ImageSource? _imagen;
    private bool _imagenLeida;

    public GuiaDiapositiva(GuiaTema tema, int indice, GuiaDiapositivaDto dto,
        string carpeta, double ancho, double alto)
    {
        Tema = tema;
        Indice = indice;
        Titulo = dto.Titulo;
        Texto = dto.Texto;
        Consejo = string.IsNullOrWhiteSpace(dto.Consejo) ? null : dto.Consejo;
        // Image paths in the manifest use '/'. They are converted so Path.Combine builds a native
        // path under the guide folder.
        RutaImagen = Path.Combine(carpeta, dto.Imagen.Replace('/', Path.DirectorySeparatorChar));
        // Steps are sorted by Numero so Pasos.Count equals the last number when numbers run 1..n,
        // which the Paso range depends on.
        Pasos = dto.Pasos.OrderBy(p => p.Numero).Select(p => new GuiaPaso(p, ancho, alto)).ToList();
    }

    public GuiaTema Tema { get; }
    public int Indice { get; }
    public string Titulo { get; }
    public string Texto { get; }
    public string? Consejo { get; }
    public string RutaImagen { get; }
    public IReadOnlyList<GuiaPaso> Pasos { get; }

    /// <summary>
    /// Indice is zero-based, so it is shown one-based.
    /// </summary>
    public string NumeroTexto => (Indice + 1).ToString();

    public ImageSource? Imagen
    {
        get
        {
            if (_imagenLeida) return _imagen;
            // The flag is set before trying, so a missing or unreadable image is attempted only
            // once and then stays null without logging again.
            _imagenLeida = true;
            try
            {
                if (!File.Exists(RutaImagen)) return null;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards. Freeze makes the bitmap read-only and usable from any thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(RutaImagen, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                _imagen = bitmap;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Guía: no se pudo leer la imagen {Ruta}", RutaImagen);
            }
            return _imagen;
        }
    }
}

public sealed partial class GuiaViewModel : ObservableObject
{
    public GuiaViewModel()
    {
        // La guía vive junto al programa (Docs/Guia). Si falta o no se lee, la
        // ventana lo indica.
        var carpeta = Path.Combine(AppContext.BaseDirectory, "Docs", "Guia");
        var ruta = Path.Combine(carpeta, "guia.json");

        try
        {
            if (!File.Exists(ruta))
            {
                Error = "No se encontró la guía (" + ruta + "). Vuelve a instalar o actualizar Solvedex.";
                return;
            }

            var json = File.ReadAllText(ruta);
            // Property names match regardless of case. A JSON null becomes an empty manifest,
            // which ends in the "no topics" message.
            var archivo = JsonSerializer.Deserialize<GuiaArchivo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? new GuiaArchivo();

            AnchoImagen = archivo.AnchoImagen;
            AltoImagen = archivo.AltoImagen;

            // Cada tema del manifiesto se monta en su propia lista: el listado
            // lista los temas (botones) sin títulos de sección, y al entrar en
            // uno sólo se ven sus diapositivas.
            foreach (var modulo in archivo.Modulos)
            {
                var primero = true;
                foreach (var tema in modulo.Temas)
                {
                    // Topics without slides are dropped because navigation indexes Diapositivas[0]
                    // and [^1] without checks. primero is only cleared by a topic that is kept, so
                    // the module label goes on the first visible topic.
                    if (tema.Diapositivas.Count == 0) continue;
                    Temas.Add(new GuiaTema(modulo, tema, primero, carpeta, AnchoImagen, AltoImagen));
                    primero = false;
                }
            }

            if (Temas.Count == 0) Error = "La guía no tiene temas todavía.";
            else TemaSeleccionado = Temas[0];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Guía: no se pudo leer {Ruta}", ruta);
            Error = "No se pudo leer la guía: " + ex.Message;
        }
    }

    public ObservableCollection<GuiaTema> Temas { get; } = new();

    /// <summary>Lienzo de las capturas: todas las imágenes tienen el mismo tamaño.</summary>
    public double AnchoImagen { get; private set; } = 1440;
    public double AltoImagen { get; private set; } = 860;

    [ObservableProperty] private string _error = string.Empty;

    /// <summary>
    /// Tema cuyas diapositivas se ven ahora. Al entrar en un tema sólo se ve
    /// él: ni título de sección ni sumario de otros temas. Cambiar de tema
    /// desde las diapositivas también lo actualiza.
    /// </summary>
    [ObservableProperty] private GuiaTema? _temaSeleccionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PosicionTexto), nameof(PasoTexto),
        nameof(PasoActualTexto), nameof(PasoActual), nameof(PasoEtiqueta),
        nameof(PuedeAnterior), nameof(PuedeSiguiente), nameof(SiguienteTexto))]
    private GuiaDiapositiva? _diapositiva;

    // 0 = la imagen entera; 1..n = sólo los marcadores 1..paso.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasoTexto), nameof(PasoActualTexto),
        nameof(PasoActual), nameof(PasoEtiqueta), nameof(PuedeAnterior),
        nameof(PuedeSiguiente), nameof(SiguienteTexto))]
    private int _paso;

    [ObservableProperty] private bool _pasoAPaso = true;

    private bool _moviendo;

    public string PosicionTexto => Diapositiva == null
        ? string.Empty
        : $"Diapositiva {Diapositiva.Indice + 1} de {Diapositiva.Tema.Diapositivas.Count}";

    public string PasoTexto => Diapositiva == null || Diapositiva.Pasos.Count == 0
        ? string.Empty
        : Paso == 0 ? $"{Diapositiva.Pasos.Count} pasos" : $"Paso {Paso} de {Diapositiva.Pasos.Count}";

    /// <summary>Paso cuyo texto se está leyendo (null si se ven todos).</summary>
    public GuiaPaso? PasoActual => Diapositiva?.Pasos.FirstOrDefault(p => p.Numero == Paso);

    /// <summary>Cabecera del paso: «PASO 2 DE 4  ·  PESTAÑA DE UNIDAD LOGÍSTICA».</summary>
    public string PasoEtiqueta
    {
        get
        {
            var paso = PasoActual;
            if (paso == null || Diapositiva == null) return "TODOS LOS PASOS";
            // The label is upper-cased with invariant rules so the result does not depend on the
            // user's culture.
            return $"PASO {paso.Numero} DE {Diapositiva.Pasos.Count}  ·  {paso.Etiqueta.ToUpperInvariant()}";
        }
    }

    public string PasoActualTexto
    {
        get
        {
            if (Diapositiva == null) return string.Empty;
            // Steps are matched by Numero, not by position. If no step has the number in Paso, as
            // with Paso 0, the hint text is shown instead.
            var texto = Diapositiva.Pasos.FirstOrDefault(p => p.Numero == Paso)?.Texto;
            if (texto != null) return texto;
            return Diapositiva.Pasos.Count > 0
                ? "Los pasos están marcados en la imagen: haz clic en un número para leer cada uno."
                : string.Empty;
        }
    }

    public string SiguienteTexto => Diapositiva != null && PasoAPaso && Paso < Diapositiva.Pasos.Count
        ? "Siguiente paso" : "Siguiente";

    /// <summary>
    /// This mirrors the branches in Anterior so the button is enabled exactly when Anterior would
    /// move.
    /// </summary>
    public bool PuedeAnterior => Diapositiva != null
        && ((PasoAPaso && Paso > 1) || Diapositiva.Indice > 0
            || Temas.IndexOf(Diapositiva.Tema) > 0);

    /// <summary>
    /// This mirrors the branches in Siguiente, including the jump to the next topic.
    /// </summary>
    public bool PuedeSiguiente => Diapositiva != null
        && ((PasoAPaso && Paso < Diapositiva.Pasos.Count) || Diapositiva.Indice < Diapositiva.Tema.Diapositivas.Count - 1
            || Temas.IndexOf(Diapositiva.Tema) < Temas.Count - 1);

    /// <summary>Muestra una diapositiva; <paramref name="primerPaso"/> dice si va con el primer paso o con el último visible.</summary>
    private void Mostrar(GuiaDiapositiva? diapositiva, bool primerPaso)
    {
        Diapositiva = diapositiva;
        // Paso is 0 when the slide has no steps or the guided walk is off, so every marker shows
        // at once. Otherwise going forward opens on step 1, and going back opens on the last step
        // so the walk retraces itself.
        Paso = diapositiva == null || diapositiva.Pasos.Count == 0 || !PasoAPaso ? 0
            : primerPaso ? 1 : diapositiva.Pasos.Count;
        ActualizarMarcas();
        if (diapositiva != null && !ReferenceEquals(TemaSeleccionado, diapositiva.Tema))
        {
            // Setting TemaSeleccionado runs OnTemaSeleccionadoChanged, which would call Mostrar
            // with the topic's first slide. The flag stops that, so going back into the previous
            // topic stays on its last slide instead of jumping to its start.
            _moviendo = true;
            try { TemaSeleccionado = diapositiva.Tema; }
            finally { _moviendo = false; }
        }
    }

    // Cada marcador sabe si toca verse estando abierto el paso actual (se ve
    // por -cascada- todos los anteriores) y si es -precisamente- ese.
    // Sin recorrido guiado se encienden todos a la vez.
    private void ActualizarMarcas()
    {
        if (Diapositiva == null) return;
        foreach (var paso in Diapositiva.Pasos)
        {
            // A marker stays lit once reached: with Paso 3, markers 1 to 3 are visible and only 3
            // is active.
            paso.Visible = !PasoAPaso || paso.Numero <= Paso;
            paso.Activo = paso.Numero == Paso;
        }
        OnPropertyChanged(nameof(PasoActualTexto));
        OnPropertyChanged(nameof(PasoActual));
        OnPropertyChanged(nameof(PasoEtiqueta));
        OnPropertyChanged(nameof(SiguienteTexto));
    }

    [RelayCommand]
    private void Siguiente()
    {
        if (Diapositiva == null) return;
        if (PasoAPaso && Paso < Diapositiva.Pasos.Count)
        {
            // Changing Paso alone does not touch the markers' Visible/Activo, so ActualizarMarcas
            // must follow.
            Paso++;
            ActualizarMarcas();
            return;
        }
        var tema = Diapositiva.Tema;
        if (Diapositiva.Indice < tema.Diapositivas.Count - 1)
        {
            Mostrar(tema.Diapositivas[Diapositiva.Indice + 1], true);
            return;
        }
        var i = Temas.IndexOf(tema);
        // On the last slide of the last topic nothing happens.
        if (i < Temas.Count - 1) Mostrar(Temas[i + 1].Diapositivas[0], true);
    }

    [RelayCommand]
    private void Anterior()
    {
        if (Diapositiva == null) return;
        if (PasoAPaso && Paso > 1)
        {
            // Step 1 is the lowest step reachable by going back; below it the previous slide is
            // shown instead of Paso 0.
            Paso--;
            ActualizarMarcas();
            return;
        }
        var tema = Diapositiva.Tema;
        if (Diapositiva.Indice > 0)
        {
            Mostrar(tema.Diapositivas[Diapositiva.Indice - 1], false);
            return;
        }
        var i = Temas.IndexOf(tema);
        if (i > 0)
        {
            var anterior = Temas[i - 1].Diapositivas;
            Mostrar(anterior[^1], false);
        }
    }

    [RelayCommand]
    private void IrA(GuiaDiapositiva? diapositiva)
    {
        if (diapositiva != null) Mostrar(diapositiva, true);
    }

    [RelayCommand]
    private void IrAPaso(GuiaPaso? paso)
    {
        if (paso == null || Diapositiva == null) return;
        Paso = paso.Numero;
        ActualizarMarcas();
    }

    [RelayCommand]
    private void Inicio()
    {
        if (Diapositiva != null) Mostrar(Diapositiva.Tema.Diapositivas[0], true);
    }

    partial void OnTemaSeleccionadoChanged(GuiaTema? value)
    {
        if (_moviendo) return;
        // A null topic gives a null slide; Mostrar then clears Diapositiva and Paso.
        Mostrar(value?.Diapositivas.FirstOrDefault(), true);
    }

    partial void OnPasoAPasoChanged(bool value)
    {
        if (Diapositiva != null)
            Paso = value ? Math.Clamp(Paso, 1, Math.Max(1, Diapositiva.Pasos.Count)) : 0;
        // With no steps, the clamp above still gives 1 because of Math.Max, so this resets Paso to
        // 0 and the slide shows whole.
        if (Diapositiva != null && Diapositiva.Pasos.Count == 0) Paso = 0;
        ActualizarMarcas();
        // Paso may keep its value here, so its own change notifications might not fire; both flags
        // depend on PasoAPaso and are raised by hand.
        OnPropertyChanged(nameof(PuedeAnterior));
        OnPropertyChanged(nameof(PuedeSiguiente));
    }
}
