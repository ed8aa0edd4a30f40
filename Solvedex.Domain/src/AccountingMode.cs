namespace Solvedex.Domain.Entities;

/// <summary>Modo contable de la empresa.</summary>
public enum AccountingMode
{
    /// <summary>
    /// Numeric values are persisted, so existing numbers must not be reordered.
    /// </summary>
    Internal = 0,
    External = 1
}

/// <summary>Naturaleza del saldo de una cuenta contable.</summary>
public enum AccountNature
{
    /// <summary>Activo, gasto, costo. Saldo deudor normal.</summary>
    Debtor = 0,
    /// <summary>Pasivo, patrimonio, ingreso. Saldo acreedor normal.</summary>
    Creditor = 1
}

/// <summary>Tipo de cuenta banco.</summary>
public enum BankAccountType
{
    /// <summary>
    /// Stored as numbers; add new values at the end.
    /// </summary>
    Corriente = 0,
    Ahorros   = 1,
    CTS       = 2,
    Otra      = 3
}

/// <summary>Estado de procesamiento de un movimiento bancario.</summary>
public enum BankTransactionStatus
{
    /// <summary>
    /// Values are persisted, which is why Sent (7) follows PartiallyLinked (6) instead of
    /// Processed; never renumber.
    /// </summary>
    Imported = 0,
    Pending = 1,
    Linked = 2,
    Reconciled = 3,
    Processed = 4,
    Error = 5,
    PartiallyLinked = 6,
    Sent = 7,

    // Nombres con que otras capas llaman a los mismos estados.
    Unlinked = Imported,
    DocumentSuggested = Pending,
    LinkedPendingEmission = Reconciled,
    LinkedPartially = PartiallyLinked,
    Unreconciled = Imported,
    Ingresado = Imported,
    Enviar = Imported,
    PendingReconciliation = Pending,
    Seleccion = Pending,
    PorConciliar = Sent,
    Vinculado = Linked,
    Matched = Linked,
    PartiallyReconciled = PartiallyLinked,
    VinculadoParcial = PartiallyLinked,
    Parcial = PartiallyLinked,
    Duplicado = PartiallyLinked,
    Conciliado = Linked,
    Accounted = Reconciled,
    PreparedForJournal = Sent,
    DirectAllocation = Linked,
    Validating = Reconciled,
    Missing = Reconciled,
    QueuedIntegration = Sent,
    Queued = Sent,
    EnCola = Sent,
    Outbox = Sent,
    SentToIntegration = Sent,
    InProcess = Sent,
    ReadyForFenrino = Sent,
    Ignorado = Sent,
    ProcesadoFenrino = Processed,
    Contabilizado = Processed,
    Enviado = Processed,
    SentToErp = Processed,
    Credited = Processed,
    Protected = Reconciled,
    ConfirmedOnly = Processed,
    ProcessedFailed = Error,
    Anulado = Error,
    Ignored = Sent,
    Duplicate = Processed,
    MatchedPending = Sent,
    MatchedLocal = Processed,
    Pendiente = Pending,
    Identificado = Imported,
    RechazadoDuplicado = Error,
    EnviadoAContabilidad = Processed,
    EnviadoAnticipado = Sent
}

/// <summary>Origen de un documento (CxC o CxP) o cuenta contable.</summary>
public enum DataSource
{
    /// <summary>
    /// Entities use different defaults for Source: ChartOfAccount defaults to Erp, documents to
    /// External.
    /// </summary>
    Erp = 0,
    External = 1,

    Imported = Erp,
    OdbcImport = Erp,
    Manual = External
}

/// <summary>Sistema contable externo soportado.</summary>
public enum ExternalAccountingSystem
{
    /// <summary>
    /// Separate from AccountingSystemKey, which is what IntegrationConfiguration uses.
    /// </summary>
    None = 0,
    Fenrino = 1
}

/// <summary>Tipo de objetivo de conciliación (documento).</summary>
public enum ReconciliationTargetType
{
    /// <summary>
    /// Decides which table DocumentId points to in links and analysis.
    /// </summary>
    Receivable = 0,
    Payable = 1,

    AccountReceivable = Receivable,
    AccountPayable = Payable,
    CustomerInvoice = Receivable,
    AccountsReceivable = Receivable,
    ReceivableDocument = Receivable,
    ReceivableCustomer = Receivable,
    Ingreso = Receivable,
    IngresoCxc = Receivable,
    PaymentInbound = Receivable,
    PayableDocument = Payable,
    PayableSupplier = Payable,
    Supplier = Payable,
    Payment = Payable,
    PorPagar = Payable,
    Egreso = Payable,
    EgresoCxp = Payable,
    Debit = Receivable
}

/// <summary>Estado del archivo de importación.</summary>
public enum ImportBatchStatus
{
    /// <summary>
    /// Failed batches are still recorded, with ErrorMessage filled.
    /// </summary>
    Completed = 0,
    CompletedWithErrors = 1,
    Failed = 2,
    /// <summary>The import is still running; the batch gets its final state when it ends.</summary>
    Processing = 3
}

/// <summary>Estado del registro para el puente de integración. NotSynced = registered locally only.</summary>
public enum IntegrationOutboxStatus
{
    /// <summary>
    /// Persisted values; Processing (3) sits after Sent (2), so compare by name and not by numeric
    /// order.
    /// </summary>
    NotSynced = 0,
    Pending = 1,
    Sent = 2,
    Processing = 3,
    Processed = 4,
    Error = 5,
    Rejected = 6,
    Cancelled = 7,

    NotSynchronized = NotSynced,
    Ignored = NotSynced,
    PendingReview = Cancelled,
    Draft = Pending,
    Queued = Pending,
    PendingPayment = Pending,
    Integrated = Sent,
    Sending = Processing,
    Confirmed = Processed,
    PartiallyPosted = Processed,
    Failed = Error,
    PermanentlyFailed = Rejected,
    OverrideRequired = Cancelled
}

public enum IntegrationSystemKey
{
    /// <summary>
    /// Stored per configuration row; keep the existing numbers.
    /// </summary>
    Fenrino = 0,
    SunatClaveSol = 1,
    SunatSire = 2,
    Sunafil = 3,
    SunatRucValidation = 4,
    DniLookup = 5,
    Rh = 6,
    Deposit = 7,
    Ple = 8
}

/// <summary>
/// Type of FENRINO database: MySql (new versions, production) or Access (legacy .mdb).
/// </summary>
public enum FenrinoDatabaseType
{
    /// <summary>
    /// Decides which connection fields of IntegrationConfiguration are read.
    /// </summary>
    MySql = 0,
    Access = 1,
    SqlServer = 2
}

public enum AccountingSystemKey
{
    /// <summary>
    /// Currently the only value, and also the default for new configurations.
    /// </summary>
    Fenrino = 0
}

/// <summary>
/// Código numérico de tipo de cuenta para reportes financieros.
/// Derivado de la B_MT (naturaleza/columna/nivel) por proceso de import; NO se captura por usuario.
/// </summary>
public enum AccountTypeCode
{
    /// <summary>
    /// Zero is the default for accounts that have not been imported or classified.
    /// </summary>
    Unspecified = 0,
    Activo = 1,
    Pasivo = 2,
    Resultado = 3,          // Ingresos y Gastos
    GastoPorNaturaleza = 4, // Gastos por naturaleza (tránsito para conciliación 9→6)
    GastoPorFuncion = 5,    // Gastos por función (tránsito para conciliación 9→6)
    CuentaDeOrden = 6,
    SoloSaldosDeMayor = 7,
}

/// <summary>
/// Forma de presentación de la cuenta en los estados financieros.
/// Tomado de la columna C_F del export Books de FENRINO (mapping C_F → enum propio).
/// Obligatorio cuando la reportes para balance general y estado de resultados por función/naturaleza.
///   NotApplicable        – cuenta de mayor, cuenta de orden u otra sin presentación definida
///   Balance              – solo aparece en el balance general
///   EstadoResultadosNaturaleza – solo aparece en estado de resultados por naturaleza
///   EstadoResultadosFuncion   – solo aparece en estado de resultados por función
///   Ambos                – aparece en balance general y ambos estados de resultados
///   CuentasDeOrden       – cuenta de orden (corresponde a CV "Cuentas de Orden")
///   SaldosDeMayor        – saldos de mayor (corresponde a SM "Saldos del Mayor")
/// </summary>
public enum FinancialStatementPresentation
{
    /// <summary>
    /// Zero is the default for accounts without a defined presentation.
    /// </summary>
    NotApplicable = 0,
    Balance = 1,
    EstadoResultadosNaturaleza = 2,
    EstadoResultadosFuncion = 3,
    Ambos = 4,
    CuentasDeOrden = 5,
    SaldosDeMayor = 6,

    None = NotApplicable,
    FinancialSituation = Balance,
    StatementOfOperations = EstadoResultadosNaturaleza,
    Expense = EstadoResultadosFuncion,
    Revenue = Ambos,
    Memo = CuentasDeOrden,
    EquityChange = SaldosDeMayor,
}
