using System.Globalization;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Tiempos de cada fase de una operación, para el registro. Una fase que se repite (p. ej. cada
/// consulta del ticket) suma sus milisegundos y cuenta las veces; el nivel 1 marca una subfase.
/// </summary>
internal sealed class PhaseLog
{
    private readonly List<(string Name, long Milliseconds, int Times, int Level)> _phases = [];
    private readonly object _gate = new();

    public void Add(string name, long milliseconds, int level = 0)
    {
        lock (_gate)
        {
            var i = _phases.FindIndex(p => p.Name == name);
            if (i < 0)
                _phases.Add((name, milliseconds, 1, level));
            else
                _phases[i] = (name, _phases[i].Milliseconds + milliseconds, _phases[i].Times + 1, level);
        }
    }

    public void Clear()
    {
        lock (_gate) _phases.Clear();
    }

    /// <summary>Ejemplo: "pedir el ticket 320 ms; · token SUNAT 150 ms; consultar el ticket ×4 2100 ms".</summary>
    public string Format()
    {
        lock (_gate)
        {
            return string.Join("; ", _phases.Select(p =>
                (p.Level > 0 ? "· " : string.Empty) + p.Name + (p.Times > 1 ? " ×" + p.Times : string.Empty)
                + " " + p.Milliseconds.ToString(CultureInfo.InvariantCulture) + " ms"));
        }
    }
}
