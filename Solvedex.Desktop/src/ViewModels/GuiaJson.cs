using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Archivo JSON de la guía interactiva: módulos, temas y diapositivas con sus pasos.
/// </summary>
public sealed class GuiaArchivo
{
    public int Version { get; set; }

    /// <summary>
    /// Tamaño de la imagen en el que están dadas las coordenadas de los pasos.
    /// </summary>
    public double AnchoImagen { get; set; } = 1440;

    public double AltoImagen { get; set; } = 860;

    public List<GuiaModuloDto> Modulos { get; set; } = [];
}

public sealed class GuiaModuloDto
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Icono { get; set; } = "";
    public string Resumen { get; set; } = "";
    public List<GuiaTemaDto> Temas { get; set; } = [];
}

public sealed class GuiaTemaDto
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Resumen { get; set; } = "";
    public List<GuiaDiapositivaDto> Diapositivas { get; set; } = [];
}

public sealed class GuiaDiapositivaDto
{
    public string Titulo { get; set; } = "";
    public string Texto { get; set; } = "";
    public string Imagen { get; set; } = "";

    /// <summary>Consejo opcional de la diapositiva.</summary>
    public string? Consejo { get; set; }

    public List<GuiaPasoDto> Pasos { get; set; } = [];
}

/// <summary>Un paso numerado que se señala sobre la imagen de la diapositiva.</summary>
public sealed class GuiaPasoDto
{
    public int Numero { get; set; }
    public string Etiqueta { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Ancho { get; set; }
    public double Alto { get; set; }
    /// <summary>
    /// Expected values are "left", "right", "top" and "bottom"; any other value is treated as
    /// "bottom".
    /// </summary>
    public string Lado { get; set; } = "left";
    public string Texto { get; set; } = "";
}

/// <summary>
/// El paso ya calculado en coordenadas de la imagen: el rectángulo que resalta el objeto,
/// la línea con su punta hacia él y el círculo del número. El lado llega como
/// 'left'/'right'/'top'/'bottom'; si la línea no cabe por ese lado, va por el opuesto.
/// </summary>
public sealed partial class GuiaPaso : ObservableObject
{
    /// <summary>
    /// Example: an object at X=100 with Ancho=50 gives a rectangle at RectX=96 with RectAncho=58.
    /// </summary>
    private const double Margen = 4;    // Holgura del rectángulo alrededor del objeto
    private const double Largo = 64;   // Largo de la línea hasta el objeto
    private const double Radio = 13;  // Radio del círculo del número
    private const double Cabeza = 20;   // Largo de la punta de flecha

    public GuiaPaso(GuiaPasoDto dto, double anchoImagen, double altoImagen)
    {
        _visible = true;
        Numero = dto.Numero;
        Etiqueta = dto.Etiqueta;
        Texto = dto.Texto;
        // The rectangle is built first because Cabe reads RectX, RectY and the size.
        RectX = dto.X - Margen;
        RectY = dto.Y - Margen;
        RectAncho = dto.Ancho + Margen * 2;
        RectAlto = dto.Alto + Margen * 2;

        string lado = dto.Lado;
        // The opposite side is not checked, so a line that fits on neither side is still drawn on
        // the opposite side.
        if (!Cabe(lado, anchoImagen, altoImagen))
        {
            lado = lado switch
            {
                "left" => "right",
                "right" => "left",
                "top" => "bottom",
                _ => "top",
            };
        }

        // The object point sits 2 units outside the rectangle's edge, and the origin, the circle's
        // centre, is Largo further out on the same axis.
        double objetoX, objetoY, origenX, origenY;
        switch (lado)
        {
            case "left":
                objetoX = RectX - 2;
                objetoY = RectY + RectAlto / 2;
                origenX = objetoX - Largo;
                origenY = objetoY;
                break;
            case "right":
                objetoX = RectX + RectAncho + 2;
                objetoY = RectY + RectAlto / 2;
                origenX = objetoX + Largo;
                origenY = objetoY;
                break;
            case "top":
                objetoX = RectX + RectAncho / 2;
                objetoY = RectY - 2;
                origenX = objetoX;
                origenY = objetoY - Largo;
                break;
            default:
                objetoX = RectX + RectAncho / 2;
                objetoY = RectY + RectAlto + 2;
                origenX = objetoX;
                origenY = objetoY + Largo;
                break;
        }

        // La línea va del borde del círculo a la base de la punta de flecha.
        double dx = objetoX - origenX;
        double dy = objetoY - origenY;
        // Always equal to Largo (64), so the division never divides by zero.
        double distancia = Math.Sqrt(dx * dx + dy * dy);
        double ux = dx / distancia;
        double uy = dy / distancia;
        LineaX1 = origenX + ux * Radio;
        LineaY1 = origenY + uy * Radio;
        // The line stops at the base of the arrowhead, Cabeza before the object point, so it does
        // not poke through the triangle's tip.
        LineaX2 = objetoX - ux * Cabeza;
        LineaY2 = objetoY - uy * Cabeza;

        double baseX = objetoX - ux * Cabeza;
        double baseY = objetoY - uy * Cabeza;
        System.Windows.Media.PointCollection puntas = [];
        puntas.Add(new System.Windows.Point(objetoX, objetoY));
        // The base corners are perpendicular to the line, 0.6·Cabeza = 12 to each side, which
        // makes a triangle 24 wide and 20 long.
        puntas.Add(new System.Windows.Point(baseX - uy * Cabeza * 0.6, baseY + ux * Cabeza * 0.6));
        puntas.Add(new System.Windows.Point(baseX + uy * Cabeza * 0.6, baseY - ux * Cabeza * 0.6));
        Punta = puntas;
        // Frozen so that WPF can share it read-only with the view, and because it never changes.
        Punta.Freeze();

        // Top-left corner of a circle with diameter 2·Radio = 26 centred on the origin.
        NumeroX = origenX - Radio;
        NumeroY = origenY - Radio;
    }

    /// <summary>Si la línea y el número caben dentro de la imagen por ese lado.</summary>
    private bool Cabe(string lado, double anchoImagen, double altoImagen) => lado switch
    {
        "left" => RectX - Largo - 30 > 0,
        "right" => RectX + RectAncho + Largo + 30 < anchoImagen,
        "top" => RectY - Largo - 30 > 0,
        _ => RectY + RectAlto + Largo + 30 < altoImagen,
    };

    public int Numero { get; }
    public string Etiqueta { get; }
    public string Texto { get; }

    // Rectangle
    public double RectX { get; }
    public double RectY { get; }
    public double RectAncho { get; }
    public double RectAlto { get; }

    // Line
    public double LineaX1 { get; }
    public double LineaY1 { get; }
    public double LineaX2 { get; }
    public double LineaY2 { get; }

    // Head triangle
    public System.Windows.Media.PointCollection Punta { get; }

    // Circle of the number
    public double NumeroX { get; }
    public double NumeroY { get; }

    [ObservableProperty] private bool _visible;
    [ObservableProperty] private bool _activo;
}
