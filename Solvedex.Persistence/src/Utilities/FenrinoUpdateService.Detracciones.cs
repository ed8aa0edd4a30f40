using System.Data.Common;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;
using Serilog;

namespace Solvedex.Persistence.Utilities;

public partial class FenrinoUpdateService : IFenrinoUpdateService
{
    /// <summary>
    /// Graba SNUMERO y SFECHA (la constancia de depósito de la detracción) en la línea de cada comprobante
    /// del asiento, en una sola transacción, con copia previa de la base y bitácora para «Deshacer». Aborta
    /// sin tocar nada si una línea no está (o está repetida) o si ya tiene su constancia.
    /// </summary>
    public async Task<UpdateExecutionResult> RegisterDetraccionConstanciasAsync(
        FenrinoSchema schema,
        IReadOnlyList<DetraccionConstanciaUpdate> updates,
        bool acknowledgedOpenElsewhere,
        string userName,
        CancellationToken cancellationToken = default)
    {
        EnsurePermission();
        var table = VoucherSchema(schema);
        foreach (var name in new[] { "MESV", "T", "VOU", "TL", "SNUMERO", "SFECHA" })
        {
            if (table.Find(name) is null)
                throw new QueryValidationException($"La tabla MDH_VOU no tiene la columna {name}.");
        }

        if (updates.Count == 0 || updates.Count > IFenrinoUpdateService.MaxRowsPerUpdate)
            throw new QueryValidationException("Elige entre 1 y 5,000 constancias para grabar.");

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        var openElsewhere = FenrinoLockFile.OpenBy(accessPath);
        if (openElsewhere.Count > 0 && !acknowledgedOpenElsewhere)
        {
            throw new QueryValidationException(
                "FENRINO está abierto (en esta u otra PC). Confirma que quieres continuar igual.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        await EnsureTransactionalAsync(connection, table.Name, cancellationToken);

        string? backupPath = null;
        if (accessPath is not null)
        {
            backupPath = await BackupAccessFileAsync(accessPath, "antes-de-constancias", cancellationToken);
        }

        await using var transaction = await BeginTransactionAsync(connection, cancellationToken);
        var committed = false;
        var commitStarted = false;
        string? auditPath = null;
        string? summaryPath = null;

        try
        {
            string Q(string column) => FenrinoSqlBuilder.QuoteName(connection.Dialect, table.Find(column)!.Name);
            string Where(int first) =>
                $"{Q("MESV")} = {connection.Param(first)} AND {Q("T")} = {connection.Param(first + 1)} AND " +
                $"{Q("VOU")} = {connection.Param(first + 2)} AND {Q("TL")} = {connection.Param(first + 3)} AND " +
                $"{Q("RUT")} = {connection.Param(first + 4)} AND {Q("DOC")} = {connection.Param(first + 5)} AND " +
                $"{Q("NUMERO")} = {connection.Param(first + 6)}";
            var tableName = FenrinoSqlBuilder.QuoteName(connection.Dialect, table.Name);

            var record = new UpdateAuditRecord { Table = table.Name };
            var columns = table.Columns.OrderBy(c => c.Ordinal).ToList();
            foreach (var column in columns)
            {
                record.Columns.Add(column.Name);
                record.ColumnLengths.Add(column.Length);
            }

            var numberIndex = columns.FindIndex(c => string.Equals(c.Name, table.Find("SNUMERO")!.Name, StringComparison.Ordinal));
            var dateIndex = columns.FindIndex(c => string.Equals(c.Name, table.Find("SFECHA")!.Name, StringComparison.Ordinal));
            record.ChangedColumns = new List<int> { numberIndex, dateIndex };
            var firstValues = new object?[columns.Count];

            foreach (var u in updates)
            {
                object[] key = [u.Mes, u.Origen, u.Voucher, u.Tl, u.Rut, u.Doc, u.Numero];
                var label = $"{u.Doc} {u.Numero} (voucher {u.Origen}-{u.Mes}-{u.Voucher})";

                var found = new List<object?[]>();
                await using (var select = connection.CreateCommand($"SELECT * FROM {tableName} WHERE {Where(0)}", key))
                {
                    select.Transaction = transaction;
                    select.CommandTimeout = CommandTimeoutSeconds;
                    await using var reader = await select.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                        found.Add(columns.Select(c => reader[c.Name] is DBNull ? null : reader[c.Name]).ToArray());
                }

                if (found.Count != 1)
                {
                    throw new QueryValidationException(
                        $"El comprobante {label} debía tener 1 línea «{u.Tl}» en FENRINO y tiene {found.Count:N0}. No se modificó nada.");
                }

                var values = found[0];
                if (Convert.ToString(values[numberIndex])?.Trim() is { Length: > 0 } existing)
                {
                    throw new QueryValidationException(
                        $"El comprobante {label} ya tiene la constancia {existing}. No se modificó nada.");
                }

                for (var i = 0; i < values.Length; i++) firstValues[i] ??= values[i];
                var before = values.Select(v => SnapshotValueCodec.Encode(v)).ToList();
                var after = new List<string>(before)
                {
                    [numberIndex] = SnapshotValueCodec.Encode(u.Constancia),
                    [dateIndex] = SnapshotValueCodec.Encode(u.Fecha)
                };
                record.Rows.Add(new SnapshotRow { Before = before, After = after });

                await using var update = connection.CreateCommand(
                    $"UPDATE {tableName} SET {Q("SNUMERO")} = {connection.Param(0)}, {Q("SFECHA")} = {connection.Param(1)} WHERE {Where(2)}",
                    [u.Constancia, u.Fecha, .. key]);
                update.Transaction = transaction;
                update.CommandTimeout = CommandTimeoutSeconds;
                var changed = await update.ExecuteNonQueryAsync(cancellationToken);
                if (changed != 1)
                {
                    throw new QueryValidationException(
                        $"El comprobante {label} debía cambiar 1 fila y el motor informó {changed:N0}. " +
                        "Se revirtió todo; no se modificó nada.");
                }
            }

            // Column types come from the first non-null value read in each column; SFECHA is a date.
            record.ColumnTypes = firstValues
                .Select((v, i) => i == dateIndex ? typeof(DateTime).FullName! : v?.GetType().FullName ?? typeof(string).FullName!)
                .ToList();
            record.Id = NewBatchId();
            record.ExecutedAt = DateTime.Now;
            record.User = userName;
            record.Machine = Environment.MachineName;
            record.CompanyId = _companyContext.CompanyId;
            record.Dialect = connection.Dialect;
            record.DatabaseIdentity = DatabaseIdentity(connection);
            record.Description = $"Constancias de detracción en {updates.Count:N0} comprobante(s)";
            record.Sql = $"UPDATE mdh_vou SET SNUMERO = <constancia>, SFECHA = <fecha del depósito>\n" +
                         $"WHERE MESV, T, VOU, TL, RUT, DOC y NUMERO = <cada comprobante>   ({updates.Count:N0} filas)";
            record.RowCount = updates.Count;
            record.BackupPath = backupPath;

            (auditPath, summaryPath) = await WriteAuditAsync(record, cancellationToken);

            commitStarted = true;
            await transaction.CommitAsync(CancellationToken.None);
            committed = true;

            Log.Information("Actualizar FENRINO: {User} grabó {Rows} constancias de detracción. Lote {BatchId}, copia {Backup}",
                userName, updates.Count, record.Id, backupPath ?? "(sin copia de archivo)");

            return new UpdateExecutionResult { BatchId = record.Id, Rows = updates.Count, BackupPath = backupPath };
        }
        catch (Exception exception) when (!committed && commitStarted)
        {
            Log.Error(exception, "Actualizar FENRINO: error al confirmar las constancias; se conserva la bitácora {Audit}", auditPath);
            throw new InvalidOperationException(
                "No se pudo confirmar si FENRINO guardó las constancias (se perdió la comunicación). Revisa los " +
                "datos; quedó en el historial y puedes usar «Deshacer» si se aplicó.", exception);
        }
        catch (Exception) when (!committed)
        {
            await RollBackAndDropAuditAsync(transaction, auditPath, summaryPath);
            throw;
        }
    }
}
