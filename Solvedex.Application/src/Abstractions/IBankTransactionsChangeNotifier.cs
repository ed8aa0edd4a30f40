namespace Solvedex.Application.Abstractions;

/// <summary>
/// Lets listeners hear about changes to bank movements. A null id means the change is not tied to
/// one movement.
/// </summary>
public interface IBankTransactionsChangeNotifier
{
    event Action<Guid?>? Changed;

    /// <summary>
    /// With no argument, listeners receive null, which they should treat as a general refresh.
    /// </summary>
    void NotifyChanged(Guid? bankTransactionId = null);

    /// <summary>
    /// Abre una ventana de lote para agrupar notificaciones mientras el scope esté
    /// abierto. Default no-op: devuelve un scope que no hace nada al cerrarse.
    /// </summary>
    IDisposable BeginBatch() => NoBatch.Instance;

    /// <summary>
    /// One shared instance can serve every caller because disposing it changes no state.
    /// </summary>
    private sealed class NoBatch : IDisposable
    {
        public static readonly NoBatch Instance = new();
        public void Dispose() { }
    }
}
