using System;
using System.Threading;
using Solvedex.Application.Abstractions;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Signal liviano para que la UI refresque cuando cualquiera de los flujos
/// que tocan movimientos bancarios (Galicia XLSX, Galicia PDF, MercadoPago,
/// MercadoPago PDF, Lazy links, conciliación manual) hayan terminado.
/// </summary>
/// <remarks>
/// <para>
/// Soporta batches anidados: en el caso bancario masivo, <c>ReconcileAsync</c>
/// itera por fecha y por par y abre un batch por llamada — el <c>Changed</c>
/// se difiere hasta que se cierre el batch externo. Así los diez mil
/// <c>NotifyChanged</c> que disparan los <c>repo.AddAsync</c> internos no
/// reentran al VM antes de tiempo (la primera llamada hacía
/// <c>EffectiveBankMovementsSignature</c> + <c>RefreshAsync</c> mientras la
/// transacción seguía abierta, y como la query principal compartía el
/// <c>DbContext</c> con la conexión transaccional, reventaba con
/// "command already in progress").
/// </para>
/// <para>
/// <c>bankTransactionId</c> hint cuando el cambio impacta únicamente una
/// transacción. En modo batch conservamos el ID si todos los notify internos
/// apuntan al mismo movimiento; si mezclan varios, abrimos el batch en modo
/// "mixto" y el flush completo emite payload null.
/// </para>
/// </remarks>
public class BankTransactionsChangeNotifier : IBankTransactionsChangeNotifier
{
    public event Action<Guid?>? Changed;

    private readonly object _lock = new();
    private int _batchDepth;
    private bool _pending;
    private Guid? _pendingId;
    private bool _pendingMixed;

    public void NotifyChanged(Guid? bankTransactionId = null)
    {
        lock (_lock)
        {
            // Inside any open batch the notice is only recorded; the event is deferred until the
            // outermost batch closes.
            if (_batchDepth > 0)
            {
                // The first notice in a batch sets the candidate ID; a null first notice makes the
                // batch mixed from the start.
                if (!_pending)
                {
                    _pendingId = bankTransactionId;
                    _pendingMixed = bankTransactionId is null;
                }
                else if (bankTransactionId is null || bankTransactionId != _pendingId)
                {
                    // Any later null or different ID downgrades the flush payload to null, meaning
                    // "refresh everything".
                    _pendingMixed = true;
                }

                _pending = true;
                return;
            }
        }
        // Raised outside the lock so handlers can re-enter the notifier without deadlocking.
        Changed?.Invoke(bankTransactionId);
    }

    /// <summary>
    /// Abre un batch reentrante — el <c>Changed</c> se difiere hasta que se
    /// dispongan todos los batches abiertos. Uso típico:
    /// <code>
    /// using (_notify.BeginBatch())
    /// {
    ///     foreach (var pair in pairs) { ... 10k writes ... }
    /// }
    /// </code>
    /// </summary>
    public IDisposable BeginBatch()
    {
        lock (_lock) { _batchDepth++; }
        return new Batch(this);
    }

    private void EndBatch()
    {
        var flushed = false;
        Guid? flushedId = null;
        lock (_lock)
        {
            // Clamped at zero so an extra EndBatch cannot drive the depth negative and swallow
            // later notices.
            _batchDepth = Math.Max(0, _batchDepth - 1);
            if (_batchDepth == 0 && _pending)
            {
                flushed = true;
                flushedId = _pendingMixed ? null : _pendingId;
                _pending = false;
                _pendingId = null;
                _pendingMixed = false;
            }
        }
        if (flushed)
        {
            // Fires once per outermost batch and only if something was notified, outside the lock
            // like the direct path.
            Changed?.Invoke(flushedId);
        }
    }

    private sealed class Batch : IDisposable
    {
        private BankTransactionsChangeNotifier? _owner;
        public Batch(BankTransactionsChangeNotifier owner) => _owner = owner;
        public void Dispose()
        {
            // The atomic swap makes Dispose idempotent: disposing the same Batch twice decrements
            // the depth only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndBatch();
        }
    }
}
