namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>Paso de escritura reportado al panel de estado del host.</summary>
public sealed record FenrinoWriteProgress(string Message, int Done = 0, int Total = 0)
{
    /// <summary>Porcentaje 0-100, o null cuando no hay un total conocido.</summary>
    public double? Percent => Total <= 0 ? null : Math.Min(100, Done * 100.0 / Total);
}
