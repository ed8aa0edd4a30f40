/*
 * Applies controlled bulk UPDATEs to the FENRINO database over an Access, MySQL or SQL Server
 * connection, and undoes them. There are three flows: a generic change built by
 * FenrinoUpdateBuilder, a fixed repair that copies document and due dates onto MDH_VOU lines whose
 * MTV starts with "GTA", and undo of either one from its saved log. Each preview method runs
 * counts and builds a sample without writing; the matching write method then takes the returned
 * row count as its expected count. Both write flows follow the same order: permission,
 * expected-count range, lock acknowledgement, MySQL engine check, Access file backup, a recount
 * inside a transaction, a before/after snapshot per row, updates whose engine-reported counts are
 * checked, the audit JSON, and finally commit. The per-company audit directory (a detail file plus
 * a summary) is the state that ExecuteAsync, RepairSolvedexDocumentDatesAsync, ListHistoryAsync
 * and UndoAsync share.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Actualiza la base de FENRINO (Access, MySQL o SQL Server) con criterios controlados.
/// Siempre pasa por <see cref="FenrinoUpdateBuilder"/> (sin SQL arbitrario), valida los filtros, compara
/// el número de filas que informa el motor contra el esperado, hace copia previa del archivo si la base
/// es Access y deja una bitácora con la foto previa de las filas por lote.
/// </summary>
public partial class FenrinoUpdateService : IFenrinoUpdateService
{
    /// <summary>
    /// Enums such as Dialect are written as names. The same options read the files back in
    /// ListHistoryAsync and UndoAsync, so a setting change here must keep existing logs readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Applied to the count, snapshot, update and undo commands. The MySQL engine lookup keeps the
    /// provider default.
    /// </summary>
    private const int CommandTimeoutSeconds = 180;
    /// <summary>
    /// Caps the rows shown by both previews. Execution never depends on it.
    /// </summary>
    private const int SampleRows = 200;
    /// <summary>
    /// After each backup, only the newest 30 files in BackupDirectory survive. Order is by file
    /// name, and names begin with a timestamp.
    /// </summary>
    private const int BackupsToKeep = 30;

    /// <summary>
    /// Supplies the FENRINO connection and, for Access, the file path used for lock detection and
    /// backups.
    /// </summary>
    private readonly IIntegrationConfigurationService _integrationService;
    /// <summary>
    /// Supplies the permission check and CompanyId. CompanyId scopes the audit and backup folders
    /// and is saved in each record so undo can refuse another company's batch.
    /// </summary>
    private readonly ICompanyContext _companyContext;

    public FenrinoUpdateService(
        IIntegrationConfigurationService integrationService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// Checked by EnsurePermission in every write method and in PreviewAsync. The date-repair
    /// preview reports it as a blocker instead of throwing.
    /// </summary>
    public bool CanUpdate => _companyContext.HasPermission("Integraciones.Configurar");

    /// <summary>
    /// Summaries live at the root of this folder and detail files in its "detalle" subfolder.
    /// ListHistoryAsync reads only the root, so detail files never appear as history entries.
    /// </summary>
    public string AuditDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex", "auditoria", _companyContext.CompanyId.ToString("N"), "fenrino-actualizaciones");

    /// <summary>
    /// Kept apart from the audit folder because the pruning in BackupAccessFileAsync deletes every
    /// file here beyond the newest BackupsToKeep.
    /// </summary>
    private string BackupDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex", "backups", "fenrino", _companyContext.CompanyId.ToString("N"));

    private void EnsurePermission()
    {
        // Throws before any connection is opened or file is written, so a denied user causes no
        // side effects.
        if (!CanUpdate)
        {
            throw new UnauthorizedAccessException(
                "Tu usuario no tiene permiso para actualizar FENRINO (se requiere «Integraciones → Configurar»).");
        }
    }

    private async Task<FenrinoConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // A null connection from the integration service means the integration is switched off; it
        // becomes an exception here so callers never handle null. Callers dispose the result with
        // await using.
        return await _integrationService.OpenFenrinoConnectionAsync(cancellationToken)
               ?? throw new InvalidOperationException(
                   "La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");
    }

    /// <inheritdoc />
    public async Task<UpdatePreview> PreviewAsync(
        UpdateDefinition definition,
        FenrinoSchema schema,
        CancellationToken cancellationToken = default)
    {
        EnsurePermission();
        // Build turns the definition into the count, total, snapshot and update SQL used below, so
        // the preview and ExecuteAsync measure with the same statements.
        var built = FenrinoUpdateBuilder.Build(definition, schema);

        // Null when the database is not Access. OpenBy still receives it, and only its Count and
        // contents are used here.
        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        var openElsewhere = FenrinoLockFile.OpenBy(accessPath);

        await using var connection = await OpenAsync(cancellationToken);
        // Both counts run without a transaction, so they are a point-in-time figure; ExecuteAsync
        // repeats the filtered count inside its transaction.
        var affected = await CountAsync(connection, null, built.CountSql, built.WhereParameters, cancellationToken);
        // The total takes no parameters and feeds only the whole-table rule below.
        var total = await CountAsync(connection, null, built.TotalCountSql, Array.Empty<object?>(), cancellationToken);

        var warnings = new List<string>();
        var blockers = new List<string>();

        // Because of else-if, an empty table (affected 0, total 0) gets only this blocker, not the
        // whole-table one.
        if (affected == 0)
        {
            blockers.Add("Ninguna fila cumple los filtros: no hay nada que actualizar.");
        }
        else if (affected == total && total > 1)
        {
            blockers.Add(
                $"Los filtros abarcan TODA la tabla ({total:N0} filas). Por seguridad no se permite: afina los filtros.");
        }

        // MaxRowsPerUpdate is also the limit in ExecuteAsync and RepairSolvedexDocumentDatesAsync,
        // or a preview could approve a count that execution rejects.
        if (affected > IFenrinoUpdateService.MaxRowsPerUpdate)
        {
            blockers.Add(
                $"Son {affected:N0} filas; el máximo por actualización es {IFenrinoUpdateService.MaxRowsPerUpdate:N0}. " +
                "Divide el cambio con filtros más precisos (por ejemplo, por mes).");
        }

        // All sensitive columns are listed, but the policy reason quoted is only the first
        // sensitive column's.
        if (built.HasSensitiveColumns)
        {
            var columns = string.Join(", ", built.NewValues
                .Where(v => v.Protection == ColumnProtection.Sensitive)
                .Select(v => v.Column));
            warnings.Add("Cambias columnas sensibles (" + columns + "). " +
                         FenrinoUpdatePolicy.Reason(built.Table,
                             built.NewValues.First(v => v.Protection == ColumnProtection.Sensitive).Column));
        }

        // Only a warning here; ExecuteAsync throws unless the request acknowledges it.
        if (openElsewhere.Count > 0)
        {
            warnings.Add("FENRINO figura abierto en: " + string.Join(", ", openElsewhere) +
                         ". Lo ideal es cerrar FENRINO antes de actualizar (si nadie lo está usando, " +
                         "puede ser un registro antiguo).");
        }

        // Here a non-InnoDB table becomes a blocker; ExecuteAsync throws through
        // EnsureTransactionalAsync instead. Because the lookup returns false on any error, a
        // failed lookup blocks too.
        if (connection.Dialect == FenrinoSqlDialect.MySql && !await MySqlTableIsTransactionalAsync(connection, built.Table, cancellationToken))
        {
            blockers.Add("Esta tabla de MySQL no admite transacciones (no es InnoDB): una actualización a medias no " +
                         "se podría revertir. Por seguridad no se permite.");
        }

        if (accessPath is not null)
        {
            warnings.Add("Antes de actualizar se guardará una copia completa de la base Access.");
        }

        // Built last, on the same open connection, reading at most SampleRows rows outside any
        // transaction.
        var sample = await BuildSampleAsync(connection, built, cancellationToken);

        // Blockers are returned, not thrown. ExecuteAsync only accepts a run whose ExpectedRows
        // equals a fresh count, so AffectedRows is the number to send back.
        return new UpdatePreview
        {
            AffectedRows = affected,
            TotalRows = total,
            Sample = sample,
            DisplaySql = built.DisplaySql,
            Description = built.Description,
            HasSensitiveColumns = built.HasSensitiveColumns,
            OpenElsewhere = openElsewhere,
            Warnings = warnings,
            Blockers = blockers
        };
    }

    /// <summary>
    /// Muestra como máximo 200 filas para revisión humana. No es el instrumento de verificación de una
    /// actualización —lo es el <see cref="CountAsync"/> que informa el motor contra el esperado—.
    /// </summary>
    private static async Task<DataTable> BuildSampleAsync(
        FenrinoConnection connection, BuiltUpdate built, CancellationToken cancellationToken)
    {
        // Names of the updated columns. These are kept out of the context columns because each one
        // gets its own before/after pair.
        var changed = built.NewValues.Select(v => v.Column).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var columns = built.SnapshotColumns;
        // Maps each snapshot column name to its ordinal in the SnapshotSql result. This relies on
        // SnapshotColumns being in reader order.
        var index = columns.Select((c, i) => (c.Name, i))
            .ToDictionary(x => x.Name, x => x.i, StringComparer.OrdinalIgnoreCase);
        // Context columns come from the catalog defaults that the snapshot actually returns.
        var context = FenrinoCatalog.DefaultColumns(built.Table).Where(index.ContainsKey).ToList();
        // If none of the defaults are present, the first five snapshot columns are used instead.
        if (context.Count == 0) context = columns.Take(5).Select(c => c.Name).ToList();
        // Example: 9 defaults with 2 of them being updated leave 7 context columns. More than 7
        // are cut to the first 7.
        context = context.Where(c => !changed.Contains(c)).Take(7).ToList();

        // Same SQL and WHERE parameters as TakeSnapshotAsync, but with no transaction, because
        // nothing is written.
        await using var command = connection.CreateCommand(built.SnapshotSql, built.WhereParameters.ToArray());
        command.CommandTimeout = CommandTimeoutSeconds;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        // Columns get internal names c0, c1, … so names stay unique even if headers repeat.
        // Caption carries the readable header.
        var table = new DataTable("Vista previa");
        var sources = new List<(int Ordinal, bool IsAfter, UpdateNewValue? Value)>();
        void add(string header, int ordinal, bool isAfter, UpdateNewValue? value)
        {
            // The column type follows the reader's field type when IsSimple; otherwise the value
            // is shown as text.
            var type = reader.GetFieldType(ordinal);
            table.Columns.Add(
                new DataColumn("c" + table.Columns.Count, IsSimple(type) ? type : typeof(string)) { Caption = header });
            // sources records, for each grid column, the reader ordinal and whether to show the
            // raw value or the computed new one.
            sources.Add((ordinal, isAfter, value));
        }

        foreach (var name in context)
            add(name, index[name], false, null);
        // Each updated column yields two grid columns: "(antes)" with the stored value and
        // "(después)" with the value ComputeAfter produces.
        foreach (var value in built.NewValues)
        {
            add(value.Column + " (antes)", index[value.Column], false, null);
            add(value.Column + " (después)", index[value.Column], true, value);
        }

        // One buffer is reused for every row; Rows.Add copies the values into the new DataRow.
        var values = new object?[sources.Count];
        // Stops at SampleRows even if more rows match, so large updates still preview quickly.
        while (table.Rows.Count < SampleRows && await reader.ReadAsync(cancellationToken))
        {
            for (var i = 0; i < sources.Count; i++)
            {
                var (ordinal, isAfter, value) = sources[i];
                // The new value is computed from the current row, by looking up columns by name,
                // and converted to the grid column's type. A value out of the column's range
                // throws QueryValidationException, so the preview fails for it just as execution
                // would.
                object? raw = isAfter
                    ? ConvertForColumn(value!.ComputeAfter(name => reader.GetValue(index[name])),
                        table.Columns[i].DataType.FullName ?? "System.String", value.Column)
                    : reader.GetValue(ordinal);
                // Null becomes DBNull; strings lose trailing padding; non-simple values become
                // invariant text to fit their string-typed grid column.
                values[i] = raw is null
                    ? DBNull.Value
                    : raw is string text
                        ? text.TrimEnd()
                        : table.Columns[i].DataType == typeof(string)
                            ? Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty
                            : raw;
            }

            table.Rows.Add(values);
        }

        return table;
    }

    /// <summary>Tipos seguros de mostrar directamente en un DataGrid.</summary>
    private static bool IsSimple(Type type)
        => type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(string);

    /// <inheritdoc />
    public async Task<UpdateExecutionResult> ExecuteAsync(
        UpdateExecutionRequest request,
        FenrinoSchema schema,
        string userName,
        CancellationToken cancellationToken = default)
    {
        EnsurePermission();
        // Rebuilt from the request rather than reused from the preview; the row count checks below
        // tie the two together.
        var built = FenrinoUpdateBuilder.Build(request.Definition, schema);

        // MaxRowsPerUpdate is the same per-run maximum that the preview applies. A request outside
        // 1..MaxRowsPerUpdate can only come from a stale or bypassed preview.
        if (request.ExpectedRows <= 0 || request.ExpectedRows > IFenrinoUpdateService.MaxRowsPerUpdate)
        {
            throw new QueryValidationException("Vuelve a previsualizar: la cantidad de filas no es válida.");
        }

        // The acknowledgement is required on every run with sensitive columns, whatever the
        // preview showed.
        if (built.HasSensitiveColumns && !request.AcknowledgedSensitive)
        {
            throw new QueryValidationException(
                "Confirma que entiendes el efecto de cambiar columnas sensibles.");
        }

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        // The lock state is read again here rather than trusted from the preview, since FENRINO
        // may have been opened in between.
        var openElsewhere = FenrinoLockFile.OpenBy(accessPath);
        if (openElsewhere.Count > 0 && !request.AcknowledgedOpenElsewhere)
        {
            throw new QueryValidationException(
                "FENRINO está abierto (en esta u otra PC). Confirma que quieres continuar igual.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        // Runs before the backup, so a refused MySQL table leaves no backup file behind.
        await EnsureTransactionalAsync(connection, built.Table, cancellationToken);

        string? backupPath = null;
        // Access only. A failed copy throws before the transaction begins, so the database is
        // untouched.
        if (accessPath is not null)
        {
            backupPath = await BackupAccessFileAsync(accessPath, "antes-de-actualizar", cancellationToken);
        }

        // The total is read before the transaction; only the filtered count below runs inside it.
        var total = await CountAsync(connection, null, built.TotalCountSql, Array.Empty<object?>(), cancellationToken);

        // committed and commitStarted choose between the two catch blocks: a failure before commit
        // rolls back and deletes the logs, while a failure during commit keeps them.
        await using var transaction = await BeginTransactionAsync(connection, cancellationToken);
        var committed = false;
        var commitStarted = false;
        string? auditPath = null;
        string? summaryPath = null;
        try
        {
            // Recounted inside the transaction, which is Serializable on server engines, so the
            // count, snapshot and update see the same rows there.
            var affected = await CountAsync(connection, transaction, built.CountSql, built.WhereParameters,
                cancellationToken);
            // An exact match is required. Example: preview 120 and now 121 throws, and the
            // rollback path below discards everything.
            if (affected != request.ExpectedRows)
            {
                throw new QueryValidationException(
                    $"Los datos cambiaron desde la vista previa: ahora son {affected:N0} filas, no " +
                    $"{request.ExpectedRows:N0}. No se modificó nada; vuelve a previsualizar.");
            }

            // Repeats the preview's whole-table rule against the earlier total, in case the table
            // shrank since the preview.
            if (affected == total && total > 1)
            {
                throw new QueryValidationException("Los filtros abarcan toda la tabla. No se modificó nada.");
            }

            // The snapshot is taken before any UPDATE, inside the same transaction, and becomes
            // the undo data. It also throws for columns that cannot be matched at undo time.
            var record = await TakeSnapshotAsync(connection, transaction, built, cancellationToken);
            // Every affected row must have its before image, or undo could not restore it.
            if (record.Rows.Count != affected)
            {
                throw new QueryValidationException(
                    "No se pudo leer la foto previa de todas las filas. No se modificó nada.");
            }

            // Single-statement path: one UPDATE whose reported row count must equal the recount.
            if (!built.NeedsGroupedExecution)
            {
                await using var update = connection.CreateCommand(built.UpdateSql, built.UpdateParameters.ToArray());
                update.Transaction = transaction;
                update.CommandTimeout = CommandTimeoutSeconds;
                var rows = await update.ExecuteNonQueryAsync(cancellationToken);
                if (rows != affected)
                {
                    throw new QueryValidationException(
                        $"Se esperaban {affected:N0} filas y el motor informó {rows:N0}. " +
                        "Se revirtió todo; no se modificó nada.");
                }
            }
            else
            {
                // Grouped path: one statement per distinct set of old values. It uses the snapshot
                // just taken to form the groups.
                await ExecuteGroupedAsync(connection, transaction, built, record, cancellationToken);
            }

            // Metadata is filled only after the update succeeded. Id becomes the file name, and
            // Dialect plus DatabaseIdentity let undo refuse a different database.
            record.Id = NewBatchId();
            record.ExecutedAt = DateTime.Now;
            record.User = userName;
            record.Machine = Environment.MachineName;
            record.CompanyId = _companyContext.CompanyId;
            record.Dialect = connection.Dialect;
            record.DatabaseIdentity = DatabaseIdentity(connection);
            record.Description = built.Description;
            record.Sql = built.DisplaySql;
            record.RowCount = affected;
            record.BackupPath = backupPath;

            (auditPath, summaryPath) = await WriteAuditAsync(record, cancellationToken);

            // Set just before CommitAsync, so only exceptions raised by the commit itself reach
            // the first catch.
            commitStarted = true;
            // CancellationToken.None stops a late cancellation from abandoning a commit already
            // under way.
            await transaction.CommitAsync(CancellationToken.None);
            committed = true;

            Log.Information("Actualizar FENRINO: {User} actualizó {Rows} filas de {Table} ({Description}). Lote {BatchId}, copia {Backup}",
                userName, affected, built.Table, built.Description, record.Id, backupPath ?? "(sin copia de archivo)");

            // The returned BatchId is the key UndoAsync takes.
            return new UpdateExecutionResult { BatchId = record.Id, Rows = affected, BackupPath = backupPath };
        }
        catch (Exception exception) when (!committed && commitStarted)
        {
            // El commit se perdió (caída de red/servidor durante el commit): el resultado es indeterminado.
            // Se informa para revisar; NO se borra la bitácora, por si se aplicó y quiera deshacerse.
            Log.Error(exception, "Actualizar FENRINO: error al confirmar; se conserva la bitácora {Audit}", auditPath);
            throw new InvalidOperationException(
                "No se pudo confirmar si FENRINO guardó la actualización (se perdió la comunicación). " +
                "Revisa los datos; la actualización quedó en el historial y puedes usar «Deshacer» si se aplicó.",
                exception);
        }
        catch (Exception) when (!committed)
        {
            // Catches every failure before commit started, including failures in the checks above.
            // After rollback it rethrows the original exception unchanged.
            await RollBackAndDropAuditAsync(transaction, auditPath, summaryPath);
            throw;
        }
    }

    /// <summary>
    /// Aplica el cambio valor por valor cuando hay corrección de caracteres: una sentencia por cada
    /// combinación distinta de los valores previos de las columnas corregidas.
    /// </summary>
    private static async Task ExecuteGroupedAsync(
        FenrinoConnection connection,
        DbTransaction transaction,
        BuiltUpdate built,
        UpdateAuditRecord record,
        CancellationToken cancellationToken)
    {
        // A qué columna de resultado corresponde cada columna fija (clave).
        var keyColumns = built.NewValues.Where(v => v.Mode == UpdateMode.CorrectChars).Select(v => v.Column).ToList();
        // Snapshot positions of the CorrectChars columns. TakeSnapshotAsync already threw if any
        // updated column was missing, so no index here is -1.
        var keyIndexes = keyColumns.Select(c => record.Columns.FindIndex(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The CorrectChars NewValue for each key column, in the same order as keyColumns and
        // keyIndexes.
        var keyValues = keyColumns.Select(c => built.NewValues.First(v => v.Mode == UpdateMode.CorrectChars
                && string.Equals(v.Column, c, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Name-to-position map that lets ComputeAfter read any column of a snapshot row.
        var allIndex = record.Columns.Select((c, i) => (c, i))
            .ToDictionary(x => x.c, x => x.i, StringComparer.OrdinalIgnoreCase);

        // Rows with identical encoded old key values form one group. Values are joined with the
        // U+001F unit separator and compared ordinally, so values differing only in case stay in
        // separate groups.
        var pending = record.Rows
            .GroupBy(r => string.Join("\u001F", keyIndexes.Select(i => r.Before[i])), StringComparer.Ordinal)
            .Select(g =>
            {
                var first = g.First();
                // The new key value is computed from the group's first row, converted to the key
                // column's type and encoded the same way as BeforeKey, so the two keys can be
                // compared as strings.
                var afterKey = string.Join("\u001F", keyValues.Select((v, k) =>
                    SnapshotValueCodec.Encode(SnapshotValueCodec.ConvertTo(
                        v.ComputeAfter(name => SnapshotValueCodec.Decode(first.Before[allIndex[name]], record.ColumnTypes[allIndex[name]])),
                        record.ColumnTypes[keyIndexes[k]]))));
                return (Rows: g.ToList(), First: first, BeforeKey: g.Key, AfterKey: afterKey);
            })
            .ToList();

        // Se ordenan para que una corrección no pise un valor que otra todavía tiene que corregir.
        var ordered = new List<(List<SnapshotRow> Rows, SnapshotRow First, string BeforeKey, string AfterKey)>();
        // Picks a group whose new value is not another pending group's old value. Example: A turns
        // "p" into "q" and B turns "q" into "r". B runs first, because running A first would make
        // B's filter on "q" also match A's rows.
        while (pending.Count > 0)
        {
            // ReferenceEquals excludes the group itself, so a group whose new value equals its own
            // old value is not blocked by itself.
            var index = pending.FindIndex(y => !pending.Any(x => !ReferenceEquals(x.Rows, y.Rows)
                                                                 && x.BeforeKey == y.AfterKey));
            // No candidate means a cycle, such as A "p"→"q" and B "q"→"p". No order avoids the
            // overlap, so the run stops before any statement runs.
            if (index < 0)
            {
                throw new QueryValidationException(
                    "Algunos valores se cruzan entre sí al quitar el carácter (uno se convertiría en otro que " +
                    "también se corrige). Divide la actualización con más filtros. No se modificó nada.");
            }

            ordered.Add(pending[index]);
            pending.RemoveAt(index);
        }

        // The cap counts statements, one per group, and is checked after ordering but before any
        // UPDATE is sent.
        if (ordered.Count > 500)
        {
            throw new QueryValidationException(
                $"La corrección tiene {ordered.Count:N0} valores distintos (una sentencia por valor): el máximo es " +
                "500. Divide la actualización con más filtros. No se modificó nada.");
        }

        var changed = 0;
        foreach (var (rows, first, _, _) in ordered)
        {
            // The first row's old key values stand for the whole group, since every row in it has
            // the same encoded values for these columns.
            var keyValuesBefore = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var k = 0; k < keyColumns.Count; k++)
            {
                keyValuesBefore[keyColumns[k]] = SnapshotValueCodec.Decode(first.Before[keyIndexes[k]], record.ColumnTypes[keyIndexes[k]]);
            }

            // BuildGroupUpdate filters on these old values, so each statement can only reach the
            // rows of its own group.
            var (sql, parameters) = FenrinoUpdateBuilder.BuildGroupUpdate(built, keyValuesBefore);
            await using var update = connection.CreateCommand(sql, parameters.ToArray());
            update.Transaction = transaction;
            update.CommandTimeout = CommandTimeoutSeconds;
            var updatedRows = await update.ExecuteNonQueryAsync(cancellationToken);
            // Each group must report exactly its own size. Example: a group of 12 where the engine
            // reports 13 throws, and ExecuteAsync rolls everything back.
            if (updatedRows != rows.Count)
            {
                throw new QueryValidationException(
                    $"Un grupo de la corrección esperaba {rows.Count:N0} filas y el motor informó {updatedRows:N0}. " +
                    "Se revirtió todo; no se modificó nada.");
            }

            changed += updatedRows;
        }

        // A final total check; combined with the per-group checks, it confirms every snapshot row
        // was updated exactly once.
        if (changed != record.Rows.Count)
        {
            throw new QueryValidationException(
                $"Se esperaban {record.Rows.Count:N0} filas y se cambiaron {changed:N0}. Se revirtió todo; no se " +
                "modificó nada.");
        }
    }

    /// <summary>
    /// Guarda la foto previa de las filas que va a cambiar: el valor completo de sus columnas
    /// y la imagen exacta del valor NUEVO por cada fila.
    /// </summary>
    private static async Task<UpdateAuditRecord> TakeSnapshotAsync(
        FenrinoConnection connection,
        DbTransaction transaction,
        BuiltUpdate built,
        CancellationToken cancellationToken)
    {
        // Same SnapshotSql as the preview sample, but inside the transaction, and every row is
        // read, not a sample.
        await using var command = connection.CreateCommand(built.SnapshotSql, built.WhereParameters.ToArray());
        command.Transaction = transaction;
        command.CommandTimeout = CommandTimeoutSeconds;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var record = new UpdateAuditRecord { Table = built.Table };
        // Relies on SnapshotColumns matching the reader's ordinals. Types come from the reader at
        // run time; lengths come from the schema.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var column = built.SnapshotColumns[i];
            record.Columns.Add(column.Name);
            record.ColumnTypes.Add(reader.GetFieldType(i).FullName ?? "System.String");
            record.ColumnLengths.Add(column.Length);
        }

        // Pairs each NewValue with its snapshot position. A column the snapshot does not return
        // yields -1.
        var changed = built.NewValues
            .Select(v => (Index: record.Columns.FindIndex(c => string.Equals(c, v.Column, StringComparison.OrdinalIgnoreCase)), Value: v))
            .ToList();
        var columnIndex = record.Columns.Select((c, i) => (c, i))
            .ToDictionary(x => x.c, x => x.i, StringComparer.OrdinalIgnoreCase);
        record.ChangedColumns = changed.Select(c => c.Index).ToList();
        // Each updated column must exist and be one that SnapshotValueCodec can match, because
        // undo compares stored values. Long text or binary columns stop the run before any UPDATE.
        foreach (var index in record.ChangedColumns)
        {
            if (index < 0 || !SnapshotValueCodec.IsMatchable(record.ColumnTypes[index], record.ColumnLengths[index]))
            {
                throw new QueryValidationException(
                    $"«{(index < 0 ? "?" : record.Columns[index])}» no se puede comparar al deshacer (texto largo o " +
                    "dato binario), así que no se actualiza desde Solvedex. No se modificó nada.");
            }
        }

        var values = new object?[reader.FieldCount];
        while (await reader.ReadAsync(cancellationToken))
        {
            // The buffer is reused, but Encode produces new strings, so earlier rows keep their
            // values.
            reader.GetValues(values);
            var before = values.Select(v => SnapshotValueCodec.Encode(v)).ToList();
            // The after image starts as a copy of the before image; only the updated columns are
            // then replaced.
            var after = new List<string>(before);
            foreach (var (index, value) in changed)
            {
                // ComputeAfter reads the row's old values, so a new value that refers to another
                // updated column sees that column's old content.
                var computed = value.ComputeAfter(name => values[columnIndex[name]]);
                // Converted to the column type before encoding, so the logged new value matches
                // what the engine stores. An out-of-range value throws here, before the UPDATE.
                after[index] = SnapshotValueCodec.Encode(
                    ConvertForColumn(computed, record.ColumnTypes[index], record.Columns[index]));
            }

            record.Rows.Add(new SnapshotRow { Before = before, After = after });
        }

        return record;
    }

    // -- Reparar las fechas de documento/vencimiento de los asientos de Solvedex desde FENRINO --

    /// <inheritdoc />
    public async Task<UpdatePreview> PreviewSolvedexDocumentDatesAsync(
        FenrinoSchema schema,
        CancellationToken cancellationToken = default)
    {
        // Missing table or columns throw here, before any connection is opened.
        var table = VoucherSchema(schema);
        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);

        await using var connection = await OpenAsync(cancellationToken);
        // Runs outside any transaction; RepairSolvedexDocumentDatesAsync repeats the search inside
        // its own.
        var (fixes, index) = await FindDateFixesAsync(connection, null, table, cancellationToken);

        // Solo la muestra se construye como DataTable (hasta 200 filas de 10 columnas).
        var sample = new DataTable();
        void add(string caption, Type type)
        {
            sample.Columns.Add(new DataColumn("c" + sample.Columns.Count, type) { Caption = caption });
        }

        add("Mes", typeof(string));
        add("Origen", typeof(string));
        add("Voucher", typeof(string));
        add("RUC", typeof(string));
        add("Doc", typeof(string));
        add("Número", typeof(string));
        add("Fecha doc. (antes)", typeof(DateTime));
        add("Fecha doc. (después)", typeof(DateTime));
        add("Vencimiento (antes)", typeof(DateTime));
        add("Vencimiento (después)", typeof(DateTime));
        // Trims both ends, unlike the generic sample, which trims only trailing padding.
        string text(DateFix fix, string column) => Convert.ToString(fix.Values[index[column]], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        // Turns a null or DBNull date into DBNull for the DateTime grid columns.
        object d(object? v) => v is null or DBNull ? DBNull.Value : v;
        foreach (var fix in fixes.Take(SampleRows))
        {
            sample.Rows.Add(
                text(fix, "MESV"), text(fix, "T"), text(fix, "VOU"), text(fix, "RUT"), text(fix, "DOC"), text(fix, "NUMERO"),
                d(fix.Values[index["FECHAD"]]), d(fix.NewDocDate), d(fix.Values[index["FECHAV"]]), d(fix.NewDueDate));
        }

        var blockers = new List<string>();
        // Without permission the preview is still built and the lack of permission is reported as
        // a blocker; RepairSolvedexDocumentDatesAsync throws instead.
        if (!CanUpdate)
        {
            blockers.Add("Tu usuario no tiene permiso para actualizar FENRINO (se requiere «Integraciones → Configurar»).");
        }

        if (fixes.Count == 0)
        {
            blockers.Add("Todos los asientos de Solvedex ya tienen la fecha del documento y el vencimiento iguales a FENRINO. No hay nada que corregir.");
        }

        // The same range that RepairSolvedexDocumentDatesAsync applies to expectedRows.
        if (fixes.Count > IFenrinoUpdateService.MaxRowsPerUpdate)
        {
            blockers.Add($"Son {fixes.Count:N0} filas: el máximo por vez es {IFenrinoUpdateService.MaxRowsPerUpdate:N0}.");
        }

        // TotalRows equals AffectedRows, so the whole-table rule does not apply to this repair.
        // OpenElsewhere is returned without a matching warning text.
        return new UpdatePreview
        {
            AffectedRows = fixes.Count,
            TotalRows = fixes.Count,
            Sample = sample,
            DisplaySql = SolvedexDatesDisplaySql(fixes.Count),
            Description = SolvedexDatesDescription,
            OpenElsewhere = FenrinoLockFile.OpenBy(accessPath),
            Warnings = new[]
            {
                "Solo se cambian FECHAD y FECHAV de líneas que registró Solvedex (MTV «GTA…»). No cambia importes, cuentas ni la fecha del asiento.",
                "Las fechas se copian de la primera línea del mismo documento en FENRINO (mismo RUC, tipo y número)."
            },
            Blockers = blockers
        };
    }

    /// <inheritdoc />
    public async Task<UpdateExecutionResult> RepairSolvedexDocumentDatesAsync(
        FenrinoSchema schema,
        int expectedRows,
        bool acknowledgedOpenElsewhere,
        string userName,
        CancellationToken cancellationToken = default)
    {
        // Unlike its preview, this throws when permission is missing.
        EnsurePermission();
        var table = VoucherSchema(schema);

        // Matches the preview's blocker range; a request outside it means the preview was not
        // followed.
        if (expectedRows <= 0 || expectedRows > IFenrinoUpdateService.MaxRowsPerUpdate)
        {
            throw new QueryValidationException("Vuelve a previsualizar: la cantidad de filas no es válida.");
        }

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        var openElsewhere = FenrinoLockFile.OpenBy(accessPath);
        if (openElsewhere.Count > 0 && !acknowledgedOpenElsewhere)
        {
            throw new QueryValidationException(
                "FENRINO está abierto (en esta u otra PC). Confirma que quieres continuar igual.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        // Rejects a non-InnoDB MySQL table before the backup and before the transaction.
        await EnsureTransactionalAsync(connection, table.Name, cancellationToken);

        string? backupPath = null;
        if (accessPath is not null)
        {
            // The reason text becomes part of the backup file name, which tells this repair's
            // copies apart from those of the other flows.
            backupPath = await BackupAccessFileAsync(accessPath, "antes-de-reparar-fechas", cancellationToken);
        }

        await using var transaction = await BeginTransactionAsync(connection, cancellationToken);
        var committed = false;
        var commitStarted = false;
        string? auditPath = null;
        string? summaryPath = null;

        try
        {
            // Searched again inside the transaction. The row count must equal the preview's,
            // otherwise nothing is written.
            var (fixes, index) = await FindDateFixesAsync(connection, transaction, table, cancellationToken);
            if (fixes.Count != expectedRows)
            {
                throw new QueryValidationException(
                    $"Los datos cambiaron desde la vista previa: ahora son {fixes.Count:N0} filas, no " +
                    $"{expectedRows:N0}. No se modificó nada; vuelve a previsualizar.");
            }

            var record = new UpdateAuditRecord { Table = table.Name };
            // Columns are added in schema ordinal order, the same order FindDateFixesAsync reads
            // them, so positions in each row line up with the record.
            foreach (var column in table.Columns.OrderBy(c => c.Ordinal))
            {
                record.Columns.Add(column.Name);
                record.ColumnLengths.Add(column.Length);
            }

            // Filled only after the update loop, from the values actually read.
            var columnTypes = new string[record.Columns.Count];
            var docIndex = index["FECHAD"];
            var dueIndex = index["FECHAV"];
            // Undo restores only these two positions.
            record.ChangedColumns = new List<int> { docIndex, dueIndex };

            // Rows are matched by MTV alone, so every MTV value must identify exactly one row; the
            // count check below enforces that.
            var tvoucher = FenrinoSqlBuilder.QuoteName(connection.Dialect, table.Find("MTV")!.Name);
            var updateSql = $"UPDATE {FenrinoSqlBuilder.QuoteName(connection.Dialect, table.Name)} SET " +
                            $"{FenrinoSqlBuilder.QuoteName(connection.Dialect, table.Find("FECHAD")!.Name)} = {connection.Param(0)}, " +
                            $"{FenrinoSqlBuilder.QuoteName(connection.Dialect, table.Find("FECHAV")!.Name)} = {connection.Param(1)} " +
                            $"WHERE {tvoucher} = {connection.Param(2)}";

            // Each row is logged and updated in turn; a failure on any row rolls back the rows
            // already updated.
            foreach (var fix in fixes)
            {
                var before = fix.Values.Select(v => SnapshotValueCodec.Encode(v)).ToList();
                // Copies the before image and replaces only the two date positions with the
                // date-only values taken from FENRINO.
                var after = new List<string>(before)
                {
                    [docIndex] = SnapshotValueCodec.Encode(fix.NewDocDate),
                    [dueIndex] = SnapshotValueCodec.Encode(fix.NewDueDate)
                };
                record.Rows.Add(new SnapshotRow { Before = before, After = after });

                // Parameters follow the SQL placeholders: new document date, new due date, then
                // the row's MTV. A missing date is written as DBNull.
                await using var update = connection.CreateCommand(updateSql,
                    fix.NewDocDate ?? (object)DBNull.Value, fix.NewDueDate ?? (object)DBNull.Value, fix.Values[index["MTV"]]);
                update.Transaction = transaction;
                update.CommandTimeout = CommandTimeoutSeconds;
                var changed = await update.ExecuteNonQueryAsync(cancellationToken);
                // Anything but one row, zero or several, aborts the whole repair.
                if (changed != 1)
                {
                    throw new QueryValidationException(
                        $"La línea {fix.Values[index["MTV"]]} debía cambiar 1 fila y el motor informó {changed:N0}. " +
                        "Se revirtió todo; no se modificó nada.");
                }
            }

            // Both date columns are typed DateTime. Every other column takes the runtime type of
            // its first non-null value across these rows, or string if all are null, which undo
            // needs to decode values.
            for (var i = 0; i < columnTypes.Length; i++)
                columnTypes[i] = i == docIndex || i == dueIndex
                    ? typeof(DateTime).FullName!
                    : (fixes.Select(f => f.Values[i]).FirstOrDefault(v => v is not null and not DBNull)?.GetType().FullName
                       ?? typeof(string).FullName!);
            record.ColumnTypes = columnTypes.ToList();

            record.Id = NewBatchId();
            record.ExecutedAt = DateTime.Now;
            record.User = userName;
            record.Machine = Environment.MachineName;
            record.CompanyId = _companyContext.CompanyId;
            record.Dialect = connection.Dialect;
            record.DatabaseIdentity = DatabaseIdentity(connection);
            record.Description = SolvedexDatesDescription;
            record.Sql = SolvedexDatesDisplaySql(fixes.Count);
            record.RowCount = fixes.Count;
            record.BackupPath = backupPath;

            (auditPath, summaryPath) = await WriteAuditAsync(record, cancellationToken);

            commitStarted = true;
            await transaction.CommitAsync(CancellationToken.None);
            committed = true;

            Log.Information("Actualizar FENRINO: {User} reparó las fechas de {Rows} líneas de Solvedex. Lote {BatchId}, copia {Backup}",
                userName, fixes.Count, record.Id, backupPath ?? "(sin copia de archivo)");

            return new UpdateExecutionResult { BatchId = record.Id, Rows = fixes.Count, BackupPath = backupPath };
        }
        catch (Exception exception) when (!committed && commitStarted)
        {
            // Reached only when the commit itself failed, so the log stays for a later undo.
            Log.Error(exception, "Actualizar FENRINO: error al confirmar la reparación de fechas; se conserva la bitácora {Audit}", auditPath);
            throw new InvalidOperationException(
                "No se pudo confirmar si FENRINO guardó la corrección (se perdió la comunicación). Revisa los " +
                "datos; quedó en el historial y puedes usar «Deshacer» si se aplicó.", exception);
        }
        catch (Exception) when (!committed)
        {
            // Rolls back and deletes both log files, then rethrows the original exception.
            await RollBackAndDropAuditAsync(transaction, auditPath, summaryPath);
            throw;
        }
    }

    /// <summary>
    /// Text shown to the user and saved in the log; it is never executed. Example: 3 rows give "(3
    /// filas)" at the end.
    /// </summary>
    private static string SolvedexDatesDisplaySql(int rows)
        => "UPDATE mdh_vou SET FECHAD = <fecha del documento en FENRINO>, " +
           "FECHAV = <vencimiento en FENRINO>\nWHERE MTV = <cada línea de Solvedex «GTA…» con fechas distintas>   " +
           $"({rows:N0} filas)";

    private static SchemaTable VoucherSchema(FenrinoSchema schema)
    {
        // Requires MDH_VOU and the seven columns that the search and the repair read by name.
        var table = schema.Find(VoucherTable)
                    ?? throw new QueryValidationException("La base de FENRINO no tiene la tabla MDH_VOU.");
        foreach (var name in new[] { "MTV", "RUT", "DOC", "NUMERO", "FECHA", "FECHAD", "FECHAV" })
        {
            if (table.Find(name) is null)
                throw new QueryValidationException($"La tabla MDH_VOU no tiene la columna {name}.");
        }

        return table;
    }

    /// <summary>
    /// Líneas del voucher que Solvedex registró (MTV «GTA…») cuyas fechas de documento o de vencimiento
    /// no coinciden con las de FENRINO, y las fechas según FENRINO del documento al que pertenece cada una
    /// (la primera línea, por FECHA, con el mismo RUC, tipo y número que no registró Solvedex).
    /// </summary>
    private static async Task<(List<DateFix> Fixes, Dictionary<string, int> Index)> FindDateFixesAsync(
        FenrinoConnection connection,
        DbTransaction? transaction,
        SchemaTable table,
        CancellationToken cancellationToken)
    {
        var dialect = connection.Dialect;
        // col quotes the schema's own spelling of a column for the current dialect.
        string col(string name) => FenrinoSqlBuilder.QuoteName(dialect, table.Find(name)!.Name);
        var columns = table.Columns.OrderBy(c => c.Ordinal).ToList();
        // Positions follow schema ordinal order, which is also the SELECT column order below, so
        // index works on raw reader rows.
        var index = columns.Select((c, i) => (c.Name, i))
            .ToDictionary(x => x.Name, x => x.i, StringComparer.OrdinalIgnoreCase);
        string text(object?[] row, string column) =>
            Convert.ToString(row[index[column]], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        var quotedTable = FenrinoSqlBuilder.QuoteName(dialect, table.Name);

        var solvedexRows = new List<object?[]>();
        // Reads every column of each "GTA%" line. The pattern is passed as a parameter, not
        // inlined.
        await using (var command = connection.CreateCommand(
                         $"SELECT {string.Join(", ", columns.Select(c => FenrinoSqlBuilder.QuoteName(dialect, c.Name)))} FROM {quotedTable} " +
                         $"WHERE {col("MTV")} LIKE {connection.Param(0)}", "GTA%"))
        {
            command.Transaction = transaction;
            command.CommandTimeout = CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // A new array for each row, because the rows are kept after the reader closes.
                var values = new object?[reader.FieldCount];
                reader.GetValues(values);
                solvedexRows.Add(values);
            }
        }

        // Caches one lookup per distinct RUT|DOC|NUMERO, case-insensitively, including misses, so
        // repeated lines of a document cost one query.
        var originals = new Dictionary<string, (bool Found, DateTime? Doc, DateTime? Due)>(StringComparer.OrdinalIgnoreCase);
        var fixes = new List<DateFix>();
        // Takes the lines of the same document not registered under "GTA%", with trailing spaces
        // trimmed on the stored values. Only the first row by FECHA is read. Example: three such
        // lines of different FECHA give the dates of the earliest one.
        var originalSql = $"SELECT {col("FECHAD")}, {col("FECHAV")} FROM {quotedTable} " +
                          $"WHERE RTRIM({col("RUT")}) = {connection.Param(0)} AND RTRIM({col("DOC")}) = {connection.Param(1)} " +
                          $"AND RTRIM({col("NUMERO")}) = {connection.Param(2)} AND {col("MTV")} NOT LIKE {connection.Param(3)} " +
                          $"ORDER BY {col("FECHA")}";

        foreach (var row in solvedexRows)
        {
            var rut = text(row, "RUT");
            var doc = text(row, "DOC");
            var number = text(row, "NUMERO");
            // Sin RUC, tipo o número (o con tipo 13) no hay cómo alinearla con su documento de FENRINO.
            if (rut.Length == 0 || doc.Length == 0 || number.Length == 0 || doc == "13") continue;

            // The key uses the trimmed values, which are also the query parameters.
            var key = rut + "|" + doc + "|" + number;
            if (!originals.TryGetValue(key, out var original))
            {
                original = (false, null, null);
                await using var command = connection.CreateCommand(originalSql, rut, doc, number, "GTA%");
                command.Transaction = transaction;
                command.CommandTimeout = CommandTimeoutSeconds;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    original = (true, DateOf(reader.GetValue(0)), DateOf(reader.GetValue(1)));
                }

                originals[key] = original;
            }

            // A document with no matching non-GTA line is left unchanged.
            if (!original.Found) continue;
            var docDate = DateOf(row[index["FECHAD"]]);
            var due = DateOf(row[index["FECHAV"]]);
            // Both sides are reduced to date only by DateOf, and null equals null. A time-of-day
            // difference alone does not select the row.
            if (docDate == original.Doc && due == original.Due) continue;

            // The whole row is kept because the repair logs every column of it as the before
            // image.
            fixes.Add(new DateFix(row, original.Doc, original.Due));
        }

        return (fixes, index);
    }

    /// <summary>
    /// Any value that is not a DateTime, DBNull included, becomes null, and the time part is
    /// dropped.
    /// </summary>
    private static DateTime? DateOf(object? value)
        => value is DateTime date ? date.Date : null;

    /// <summary>
    /// Values is the full row in schema order; the new dates are date-only and may be null.
    /// </summary>
    private sealed record DateFix(object?[] Values, DateTime? NewDocDate, DateTime? NewDueDate);

    private const string VoucherTable = "MDH_VOU";
    private const string SolvedexDatesDescription = "Fechas de documento y vencimiento de los asientos de Solvedex, tomadas de FENRINO";
    private const string ConstanciasDescription = "Constancias de depósito de detracción (SNUMERO y SFECHA)";

    /// <summary>
    /// The transaction may be null for preview counts. A null or DBNull scalar counts as 0, and
    /// Convert.ToInt32 accepts the long some engines return for COUNT.
    /// </summary>
    private static async Task<int> CountAsync(
        FenrinoConnection connection,
        DbTransaction? transaction,
        string sql,
        IReadOnlyList<object?> parameters,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand(sql, parameters.ToArray());
        command.Transaction = transaction;
        command.CommandTimeout = CommandTimeoutSeconds;
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result is null or DBNull ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    private static async Task EnsureTransactionalAsync(
        FenrinoConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        // Only MySQL is checked; Access and SQL Server pass through.
        if (connection.Dialect == FenrinoSqlDialect.MySql
            && !await MySqlTableIsTransactionalAsync(connection, table, cancellationToken))
        {
            throw new QueryValidationException(
                "Esta tabla de MySQL no admite transacciones (no es InnoDB). " +
                "Por seguridad no se modifica desde Solvedex.");
        }
    }

    private static string DatabaseIdentity(FenrinoConnection connection)
    {
        // Undo compares this "dialect|DataSource|Database" text, upper-cased, for example
        // "MYSQL|<server>|<database>", to refuse a batch made on another database.
        return $"{connection.Dialect}|{connection.Connection.DataSource}|{connection.Connection.Database}"
            .Trim().ToUpperInvariant();
    }

    private static object? ConvertForColumn(object? value, string typeName, string column)
    {
        try
        {
            // Only overflow, cast and format errors are rewritten into a message naming the
            // column; other exceptions pass through unchanged.
            return SnapshotValueCodec.ConvertTo(value, typeName);
        }
        catch (Exception exception)
            when (exception is OverflowException or InvalidCastException or FormatException)
        {
            throw new QueryValidationException(
                $"«{column}» no admite el valor {FenrinoUpdateBuilder.DisplayValue(value)} " +
                "(fuera del rango de la columna).");
        }
    }

    /// <summary>
    /// InnoDB = transaccional. Un motor no transaccional (MyISAM) haría que el UPDATE quedara aplicado aunque
    /// se revirtiera la transacción, y la bitácora diría que no se cambió nada: lo que se rechaza.
    /// </summary>
    private static async Task<bool> MySqlTableIsTransactionalAsync(
        FenrinoConnection connection, string table, CancellationToken cancellationToken)
    {
        try
        {
            // Looks up the table in the current database only. A table not found yields a null
            // engine and therefore false.
            await using var command = connection.CreateCommand(
                "SELECT ENGINE FROM information_schema.TABLES " +
                "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @p0", table);
            var engine = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken),
                CultureInfo.InvariantCulture);
            return string.Equals(engine, "InnoDB", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            // Any failure counts as non-transactional, so an unreadable engine blocks the update
            // instead of allowing it.
            Log.Warning(exception, "No se pudo leer el motor de la tabla MySQL {Table}", table);
            return false;
        }
    }

    /// <summary>
    /// Access va con su nivel de aislamiento predeterminado; los motores de servidor, con Serializable.
    /// </summary>
    /// <summary>
    /// Revierte una actualización que no llegó a confirmarse y borra su bitácora: el rollback ya
    /// revirtió los datos, así que una bitácora que no se pueda borrar queda huérfana e inocua.
    /// </summary>
    private static async Task RollBackAndDropAuditAsync(DbTransaction transaction, string? auditPath, string? summaryPath)
    {
        try
        {
            // A rollback failure is only logged, so the caller's original exception is what
            // propagates.
            await transaction.RollbackAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Actualizar FENRINO: no se pudo revertir la transacción");
        }

        // Deletes the detail and the summary. Either path may still be null if the failure came
        // before or during WriteAuditAsync.
        foreach (var path in new[] { auditPath, summaryPath })
        {
            try
            {
                if (path is not null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // Bitácora huérfana inocua: el rollback ya revirtió los datos.
            }
        }
    }

    private static async Task<DbTransaction> BeginTransactionAsync(
        FenrinoConnection connection, CancellationToken cancellationToken)
    {
        // With Serializable, a server engine keeps the rows that were counted and snapshotted from
        // being changed by others until commit.
        return connection.Dialect == FenrinoSqlDialect.Access
            ? await connection.Connection.BeginTransactionAsync(cancellationToken)
            : await connection.Connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
    }

    private static string NewBatchId()
    {
        // Second-level timestamp plus 6 hex characters of a new Guid. Names sort by time, which
        // ListHistoryAsync relies on; two batches in the same second are told apart only by the
        // suffix.
        var ticks = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var suffix = Guid.NewGuid().ToString("N")[..6];
        return ticks + "-" + suffix;
    }

    /// <summary>Bloquea rutas como «../..» o nombres con caracteres no válidos en un archivo.</summary>
    private static void CheckBatchId(string batchId)
    {
        // The batch id reaches UndoAsync from outside and becomes a file name. Empty ids, invalid
        // file-name characters and ".." are refused before any path is built.
        if (batchId.Length == 0 || batchId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || batchId.Contains(".."))
        {
            throw new InvalidOperationException("Identificador de actualización no válido.");
        }
    }

    private string AuditPath(string batchId)
    {
        CheckBatchId(batchId);
        // The detail file with the full snapshot, read only by UndoAsync.
        return Path.Combine(AuditDirectory, "detalle", batchId + ".json");
    }

    private string SummaryPath(string batchId)
    {
        CheckBatchId(batchId);
        // The small summary read by ListHistoryAsync; UndoAsync rewrites it after an undo.
        return Path.Combine(AuditDirectory, batchId + ".json");
    }

    private async Task<(string AuditPath, string SummaryPath)> WriteAuditAsync(
        UpdateAuditRecord record, CancellationToken cancellationToken)
    {
        // La bitácora con la foto previa se separa del resumen que lee la lista del historial.
        var path = AuditPath(record.Id);
        // Creates both the audit folder and its "detalle" subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // CreateNew makes an existing file with this id throw instead of being overwritten.
        await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, record, JsonOptions, cancellationToken);
        }

        var summaryPath = SummaryPath(record.Id);
        // Written after the detail, so a summary never lists a batch whose detail was not saved.
        await WriteSummaryAsync(record, summaryPath, cancellationToken);

        // Devuelve AMBAS rutas: si el commit falla, ninguna de las dos (detalle y resumen) debe quedar huérfana.
        return (path, summaryPath);
    }

    private static async Task WriteSummaryAsync(UpdateAuditRecord record, string summaryPath, CancellationToken cancellationToken)
    {
        var summary = new UpdateBatchSummary
        {
            Id = record.Id,
            ExecutedAt = record.ExecutedAt,
            User = record.User,
            Table = record.Table,
            Description = record.Description,
            RowCount = record.RowCount,
            UndoneAt = record.UndoneAt,
            UndoneBy = record.UndoneBy,
            UndoReverted = record.UndoReverted,
            UndoSkipped = record.UndoSkipped
        };

        // Written to a temp file and moved over the final name, so a half-written summary is never
        // read from that name.
        var tempPath = summaryPath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, summary, JsonOptions, cancellationToken);
        }

        File.Move(tempPath, summaryPath, overwrite: true);
    }

    private async Task<string> BackupAccessFileAsync(
        string sourcePath, string reason, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(BackupDirectory);
        // Millisecond stamp at the start of the name, so the ordinal name order used in pruning is
        // chronological.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var target = Path.Combine(BackupDirectory, $"{stamp}_{reason}_{Path.GetFileName(sourcePath)}");
        try
        {
            // Se abre con lectura compartida declarada: la base puede estar en uso, que es justo el caso
            // al que sirve la copia.
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite | FileShare.Delete, 65536, useAsync: true))
            await using (var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 65536, useAsync: true))
            {
                await source.CopyToAsync(destination, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A partial copy is deleted before the exception is rethrown, so a broken file never
            // counts as a backup.
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            catch (IOException)
            {
                // Copia huérfana inocua.
            }

            // Raised before any transaction begins, so every write flow stops here with the data
            // unchanged.
            throw new InvalidOperationException(
                $"No se pudo hacer la copia de seguridad de la base Access ({exception.Message}). " +
                "Por seguridad no se modificó nada.", exception);
        }

        try
        {
            // Prunes every file in the folder by name, whatever its reason. Example: with 31
            // files, the oldest one is deleted.
            foreach (var old in new DirectoryInfo(BackupDirectory).GetFiles()
                         .OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(BackupsToKeep))
            {
                old.Delete();
            }
        }
        catch (Exception exception)
        {
            // A pruning failure is only logged; the new backup is still returned.
            Log.Warning(exception, "No se pudieron borrar copias antiguas de FENRINO en {Directory}", BackupDirectory);
        }

        return target;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UpdateBatchSummary>> ListHistoryAsync(int max = 50, CancellationToken cancellationToken = default)
    {
        var directory = new DirectoryInfo(AuditDirectory);
        if (!directory.Exists)
        {
            // No folder yet means no batches, not an error.
            return Array.Empty<UpdateBatchSummary>();
        }

        var result = new List<UpdateBatchSummary>();
        // Newest first by name. max limits the files read, so damaged files reduce the result
        // below max. .tmp files do not match.
        foreach (var file in directory.GetFiles("*.json")
                     .OrderByDescending(f => f.Name, StringComparer.Ordinal).Take(max))
        {
            try
            {
                await using var stream = file.OpenRead();
                var summary = await JsonSerializer.DeserializeAsync<UpdateBatchSummary>(stream, JsonOptions, cancellationToken);
                if (summary is not null && summary.Id.Length > 0)
                    result.Add(summary);
            }
            catch (Exception exception)
            {
                // A damaged summary is skipped and logged, so one bad file does not hide the rest.
                Log.Warning(exception, "Bitácora de actualización dañada: {File}", file.FullName);
            }
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<UpdateUndoResult> UndoAsync(
        string batchId,
        FenrinoSchema schema,
        string userName,
        CancellationToken cancellationToken = default)
    {
        EnsurePermission();
        // AuditPath validates batchId before any file is touched.
        var path = AuditPath(batchId);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("No se encontró la bitácora de esa actualización.");
        }

        UpdateAuditRecord record;
        await using (var stream = File.OpenRead(path))
        {
            record = await JsonSerializer.DeserializeAsync<UpdateAuditRecord>(stream, JsonOptions, cancellationToken)
                     ?? throw new InvalidOperationException("La bitácora de esa actualización está dañada.");
        }

        // An undone record is refused, so a batch cannot be reverted twice.
        if (record.UndoneAt is not null)
        {
            throw new InvalidOperationException(
                $"Esa actualización ya se deshizo el {record.UndoneAt:dd/MM/yyyy HH:mm}.");
        }

        if (record.CompanyId != _companyContext.CompanyId)
        {
            throw new InvalidOperationException(
                "Esa actualización es de otra empresa.");
        }

        var liveTable = schema.Find(record.Table)
                        ?? throw new InvalidOperationException(
                            $"La tabla «{record.Table}» ya no existe en la base de FENRINO configurada.");
        var missing = record.Columns.Where(c => liveTable.Find(c) is null).ToList();
        // Added columns block as well as missing ones, because the column count must also match.
        if (missing.Count > 0 || record.Columns.Count != liveTable.Columns.Count)
        {
            throw new InvalidOperationException(
                $"La estructura de la tabla cambió desde la actualización" +
                (missing.Count > 0 ? " (faltan: " + string.Join(", ", missing) + ")" : string.Empty) +
                ". No se puede deshacer automáticamente.");
        }

        // The plan comes from the stored snapshot alone; AmbiguousRows are rows it cannot revert
        // safely and start as skipped.
        var plan = FenrinoUndoBuilder.Build(record);

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        // Both the live connection and the supplied schema must use the record's dialect.
        if (connection.Dialect != record.Dialect || schema.Dialect != record.Dialect)
        {
            throw new InvalidOperationException(
                "La base de FENRINO configurada ahora es de otro motor que cuando se hizo la actualización.");
        }

        // A record with no identity is never undone automatically.
        if (string.IsNullOrEmpty(record.DatabaseIdentity)
            || !string.Equals(record.DatabaseIdentity, DatabaseIdentity(connection), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "La actualización se hizo en otra base de FENRINO (otro archivo, servidor o base de datos) que " +
                "la configurada ahora. Configura la misma base para poder deshacerla.");
        }

        // Checked before the backup, as in the other write flows.
        await EnsureTransactionalAsync(connection, record.Table, cancellationToken);

        string? backupPath = null;
        if (accessPath is not null)
        {
            // Takes a fresh copy before reverting, separate from the copy saved when the batch
            // ran.
            backupPath = await BackupAccessFileAsync(accessPath, "antes-de-deshacer", cancellationToken);
        }

        var reverted = 0;
        var skipped = plan.AmbiguousRows;

        await using var transaction = await BeginTransactionAsync(connection, cancellationToken);
        var committed = false;
        try
        {
            foreach (var statement in plan.Statements)
            {
                // The count must equal the statement's ExpectedRows exactly. Example: expected 10
                // and found 9 skips all 10, not only the differing row.
                var unchanged = await CountAsync(connection, transaction, statement.CountSql,
                    statement.CountParameters, cancellationToken);
                if (unchanged != statement.ExpectedRows)
                {
                    // Cambiaron desde la actualización: NO se pisa nada a ciegas; ese lote solo se deshace a mano.
                    skipped += statement.ExpectedRows;
                    continue;
                }

                await using var command = connection.CreateCommand(
                    statement.UpdateSql, statement.UpdateParameters.ToArray());
                command.Transaction = transaction;
                command.CommandTimeout = CommandTimeoutSeconds;
                var rows = await command.ExecuteNonQueryAsync(cancellationToken);
                // After a matching count, any other reported row count aborts the whole undo.
                if (rows != statement.ExpectedRows)
                {
                    throw new InvalidOperationException(
                        "El número de filas revertidas no coincide. Se canceló el deshacer; no se modificó nada.");
                }

                reverted += rows;
            }

            // Changed in memory only; it is saved to a temp file before commit and moved into
            // place only after commit.
            record.UndoneAt = DateTime.Now;
            record.UndoneBy = userName;
            record.UndoReverted = reverted;
            record.UndoSkipped = skipped;
            record.UndoBackupPath = backupPath;

            var tempPath = path + ".tmp";
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, record, JsonOptions, cancellationToken);
            }

            // Unlike ExecuteAsync, a failed commit here goes straight to the rollback path below,
            // which also deletes the temp file.
            await transaction.CommitAsync(CancellationToken.None);
            committed = true;

            try
            {
                File.Move(tempPath, path, overwrite: true);
                await WriteSummaryAsync(record, SummaryPath(record.Id), CancellationToken.None);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // El UPDATE de deshacer SÍ se aplicó; la bitácora simplemente no se pudo actualizar (archivo
                // ocupado). NO se lanza: el cliente repetiría la reversión y revertiría doble.
                Log.Error(exception, "Deshacer FENRINO: se revirtió el lote {BatchId} pero no se pudo actualizar su bitácora", batchId);
            }
        }
        catch (Exception) when (!committed)
        {
            try
            {
                await transaction.RollbackAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Deshacer FENRINO: no se pudo revertir la transacción");
            }

            try
            {
                // Only the temp copy is deleted; the original detail file still says the batch was
                // not undone.
                if (File.Exists(path + ".tmp"))
                {
                    File.Delete(path + ".tmp");
                }
            }
            catch (IOException)
            {
                // Bitácora temporal inocua si el rollback ya revirtió los datos.
            }

            throw;
        }

        Log.Information("Actualizar FENRINO: {User} deshizo el lote {BatchId}: {Reverted} revertidas, {Skipped} omitidas",
            userName, batchId, reverted, skipped);

        // Reverted counts rows actually restored; Skipped adds AmbiguousRows to the rows of
        // statements whose count did not match.
        return new UpdateUndoResult { Reverted = reverted, Skipped = skipped, BackupPath = backupPath };
    }
}
