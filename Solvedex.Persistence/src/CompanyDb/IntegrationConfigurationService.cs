/*
 * Saves one company's accounting-system integration settings and reads a FENRINO database held on
 * SQL Server, MySQL or an Access .mdb file. Each public method opens its own Company DB context
 * for the current company and loads the FENRINO configuration. It then switches on DatabaseType to
 * a helper for that provider. Passwords stay out of the configuration row: the database password
 * goes to the credential store under CredentialKey, and the network-share password is stored only
 * in protected form. The Access helpers run only on Windows and wrap their synchronous OleDb calls
 * in Task.Run; several providers feed the same reader-to-result helpers.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Integrations;
using Solvedex.Persistence.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.Versioning;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Handles per-company integration connections to external accounting systems (FENRINO).
/// Non-secret config lives in IntegrationConfiguration (Company DB); the actual credential
/// is kept separately in ICredentialStore under config.CredentialKey.
/// </summary>
public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    /// <summary>
    /// Creates a Company DB context from a company id; each method opens its own and disposes it
    /// with await using.
    /// </summary>
    private readonly ICompanyDbContextFactory _dbFactory;
    /// <summary>
    /// Its CompanyId picks which Company DB is opened and is also embedded in every credential key
    /// built here.
    /// </summary>
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// Holds the FENRINO database password under each configuration's CredentialKey; the Company DB
    /// only stores that key.
    /// </summary>
    private readonly ICredentialStore _credentialStore;

    // The credential key is scoped per company to keep one company's FENRINO password
    // from colliding with another's.
    public IntegrationConfigurationService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext, ICredentialStore credentialStore)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _credentialStore = credentialStore;
    }

    /// <summary>
    /// The enum name follows the company id, so with CompanyId 42 and IntegrationSystemKey.Fenrino
    /// the key is "Solvedex:Integration:42:Fenrino". It is called only when a new row is created,
    /// so an existing row keeps the key it was first saved with.
    /// </summary>
    private string BuildCredentialKey(IntegrationSystemKey systemKey)
        => $"Solvedex:Integration:{_companyContext.CompanyId}:{systemKey}";

    /// <summary>
    /// Upsert keyed by SystemKey inside the current company's DB. Non-secret fields always
    /// overwrite the row, while both passwords follow a three-way rule: null keeps what is stored,
    /// empty clears it, and any other value replaces it.
    /// </summary>
    public async Task SaveAsync(SaveIntegrationConfigurationRequest request, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Matching on SystemKey turns a repeat save into an update of the existing row, which
        // keeps its Id, CredentialKey and CreatedAt.
        var config = await db.IntegrationConfigurations.FirstOrDefaultAsync(i => i.SystemKey == request.SystemKey, cancellationToken);

        if (config is null)
        {
            // The Id is generated here rather than by the database, because Protect below takes
            // config.Id and needs it before SaveChangesAsync runs.
            config = new IntegrationConfiguration
            {
                Id = Guid.NewGuid(),
                SystemKey = request.SystemKey,
                CredentialKey = BuildCredentialKey(request.SystemKey),
                CreatedAt = DateTime.UtcNow
            };

            // Add only begins tracking the new row; nothing is written until SaveChangesAsync at
            // the end.
            db.IntegrationConfigurations.Add(config);
        }

        // These fields are copied as sent, nulls included, so a caller that omits a value clears
        // it; only the passwords have a leave-unchanged option.
        config.IsEnabled = request.IsEnabled;
        config.AccountingSystem = request.AccountingSystem;
        config.DatabaseType = request.DatabaseType;
        config.Host = request.Host;
        config.Port = request.Port;
        config.DatabaseName = request.DatabaseName;
        config.DatabaseUsername = request.DatabaseUsername;
        // Normalise the Access path to its UNC form, so a drive letter is never stored.
        config.FilePath = FenrinoNetworkShare.ToUncPath(request.FilePath);
        config.Ruc = request.Ruc;
        config.PortalUsername = request.PortalUsername;
        config.ApiEndpoint = request.ApiEndpoint;

        // The network share's credentials apply to the FENRINO .mdb file only, so they
        // are stored only when that system is the one being configured.
        if (request.SystemKey == IntegrationSystemKey.Fenrino)
        {
            // A blank or whitespace-only username becomes null, and any other value is trimmed, so
            // "  share " is stored as "share".
            config.NetworkUsername = string.IsNullOrWhiteSpace(request.NetworkUsername) ? null : request.NetworkUsername.Trim();

            // With no username, the protected password is cleared so it can't outlive its user.
            // With a username, a non-null password is protected with this row's Id, an empty one
            // clears it, and null keeps the stored value.
            if (config.NetworkUsername is null)
            {
                config.NetworkPasswordProtected = null;
            }
            else if (request.NetworkPassword is not null)
            {
                // A null password leaves the stored (encrypted) password untouched.
                config.NetworkPasswordProtected = request.NetworkPassword.Length == 0
                    ? null
                    : FenrinoNetworkShare.Protect(request.NetworkPassword, config.Id);
            }
        }

        // Set on every save, even when no field actually changed.
        config.UpdatedAt = DateTime.UtcNow;

        // Credentials never go in the Company DB; they live in the credential store.
        if (request.Credential is not null)
        {
            // An empty credential removes the secret from the store rather than storing an empty
            // string.
            if (request.Credential.Length == 0)
            {
                await _credentialStore.DeleteSecretAsync(config.CredentialKey, cancellationToken);
            }
            else
            {
                await _credentialStore.SetSecretAsync(config.CredentialKey, request.Credential, cancellationToken);
            }
        }

        // The credential store has already been written by this point, so a failing save here does
        // not undo a credential change made above.
        await db.SaveChangesAsync(cancellationToken);
        // Reached only after SaveChangesAsync returns without throwing, so Remember receives the
        // values that were persisted.
        FenrinoNetworkShare.Remember(config);
    }

    /// <summary>
    /// Returns true only when a FENRINO row exists, is enabled and has a DatabaseType.
    /// AccountingSystem is not checked here, unlike TestFenrinoConnectionAsync.
    /// </summary>
    public async Task<bool> IsFenrinoEnabledAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var fenrino = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);
        // The property pattern also yields false when fenrino is null.
        return fenrino is { IsEnabled: true, DatabaseType: not null };
    }

    /// <summary>
    /// SQL Server connection string for the FENRINO database, used to read data that lives
    /// directly in FENRINO without going through the app database.
    /// </summary>
    private async Task<string?> BuildSqlServerConnectionStringAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        // A missing secret becomes an empty password, so the connection is still attempted rather
        // than failing here.
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        return SqlServerConnectionString.Build(config.Host, config.Port, config.DatabaseName, config.DatabaseUsername, password);
    }

    /// <summary>
    /// Path of the FENRINO Access file (mdb via ACE) saved for this company, or null if
    /// FENRINO is not configured to use a file. When the path is a network share (UNC)
    /// that can't be reached yet, it tries to connect the share first.
    /// </summary>
    public async Task<string?> GetFenrinoAccessFilePathAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);

        // A path is returned only for an enabled Access configuration with a non-blank FilePath;
        // every other case yields null.
        var path = config is { IsEnabled: true, DatabaseType: FenrinoDatabaseType.Access } && !string.IsNullOrWhiteSpace(config.FilePath)
            ? config.FilePath
            : null;

        // Only a UNC path that File.Exists can't currently see triggers a connect attempt. Its
        // outcome is discarded and the path is returned either way, so callers still have to
        // handle an unreachable file.
        if (path is not null && FenrinoNetworkShare.IsNetworkPath(path) && !File.Exists(path))
        {
            FenrinoNetworkShare.TryConnect(path, out _);
        }

        return path;
    }

    /// <summary>
    /// The returned FenrinoConnection owns the open OleDbConnection. Two failure paths throw: a
    /// Diagnose problem raises FenrinoFileUnavailableException before any connection exists, and an
    /// open failure raises InvalidOperationException with a readable message and the original
    /// exception as inner.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static FenrinoConnection OpenAccessConnection(IntegrationConfiguration config)
    {
        // Friendly diagnostics first, before ACE's terse "Could not find file" message.
        var problem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (problem is not null) throw new FenrinoFileUnavailableException(problem);

        var connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;");

        try
        {
            connection.Open();
        }
        catch (Exception ex)
        {
            // The caller never receives this connection, so it is disposed here before the
            // exception is thrown.
            connection.Dispose();
            throw new InvalidOperationException(FenrinoAccessFile.DescribeOpenError(ex, config.FilePath), ex);
        }

        return new FenrinoConnection(connection, FenrinoSqlDialect.Access);
    }

    /// <summary>
    /// Checks run in a fixed order: the row must exist and be enabled, then AccountingSystem must
    /// be Fenrino, then the provider test runs. Exceptions thrown inside the try come back as a
    /// failed result carrying ex.Message instead of propagating.
    /// </summary>
    public async Task<TestConnectionResult> TestFenrinoConnectionAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);

        if (config is null || !config.IsEnabled)
        {
            return new TestConnectionResult { Succeeded = false, Message = "La integración con FENRINO no está activada." };
        }

        if (config.AccountingSystem != AccountingSystemKey.Fenrino)
        {
            return new TestConnectionResult { Succeeded = false, Message = "El sistema contable configurado no es FENRINO." };
        }

        try
        {
            // The guarded Access arm must stay above the unguarded one: on Windows it runs the
            // real test, and elsewhere the second arm returns the desktop-agent message. A null
            // DatabaseType falls to the discard arm.
            return config.DatabaseType switch
            {
                FenrinoDatabaseType.SqlServer => await TestSqlServerAsync(config, cancellationToken),
                FenrinoDatabaseType.MySql => await TestMySqlAsync(config, cancellationToken),
                FenrinoDatabaseType.Access when OperatingSystem.IsWindows() => await TestAccessAsync(config, cancellationToken),
                FenrinoDatabaseType.Access => new TestConnectionResult
                {
                    Succeeded = false,
                    // The ACE provider that reads a .mdb is Windows-only, so the test runs from the
                    // desktop agent instead.
                    Message = "La prueba de la base Access (.mdb) se ejecuta desde el agente de escritorio de SolveDex, que corre en un equipo Windows y sí llega a ese archivo. " +
                              "Configura el agente de escritorio para que la prueba quede automática."
                },
                _ => new TestConnectionResult { Succeeded = false, Message = "Tipo de base de datos de FENRINO no reconocido." }
            };
        }
        catch (Exception ex)
        {
            return new TestConnectionResult { Succeeded = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// The ejercicio found in FENRINO's MDH_VAR.VAR5, or a "no se pudo leer" note when it
    /// can't be determined.
    /// </summary>
    private static string EjercicioText(object? var5)
    {
        // The text starts with a space so it can be appended straight after "exitosa."; a
        // ParseYear result of 2024 gives " Ejercicio de la base: 2024.".
        var ejercicio = FenrinoPeriodGuard.ParseYear(var5);
        return ejercicio is { } year
            ? $" Ejercicio de la base: {year}."
            : " No se pudo leer el ejercicio de la base (MDH_VAR.VAR5).";
    }

    [SupportedOSPlatform("windows")]
    private static Task<TestConnectionResult> TestAccessAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        // A file problem is reported as a failed result without ever creating an OleDb connection.
        var problem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (problem is not null)
        {
            return Task.FromResult(new TestConnectionResult { Succeeded = false, Message = problem });
        }

        // Task.Run keeps the synchronous OleDb work off the caller's thread. The token only stops
        // the work if it is cancelled before the delegate starts; once running, Open and the
        // queries are not cancelled.
        return Task.Run(() =>
        {
            try
            {
                using var connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;");
                connection.Open();

                using var command = connection.CreateCommand();
                // FENRINO's .mdb has no ANSI-standard catalog (INFORMATION_SCHEMA doesn't exist),
                // so pick a table that's used by every flow in this app (plan de cuentas) as the
                // thing that proves the file has a valid FENRINO structure.
                command.CommandText = "SELECT TOP 1 CUENTA FROM mdh_plan;";
                // ExecuteScalar returns null when mdh_plan has no rows; the test still succeeds,
                // just with a weaker message.
                var firstAccount = command.ExecuteScalar();

                // VAR5 carries the ejercicio of the base; don't fail the connection test over
                // it, but say so when it can't be read or isn't a year.
                string ejercicioText;
                // Uses the same open connection as the mdh_plan probe; the result of reading VAR5
                // only changes the message text.
                using (var varCommand = connection.CreateCommand())
                {
                    varCommand.CommandText = "SELECT TOP 1 VAR5 FROM mdh_var;";
                    ejercicioText = EjercicioText(varCommand.ExecuteScalar());
                }

                return new TestConnectionResult
                {
                    Succeeded = true,
                    Message = firstAccount is null
                        ? $"Conexión con FENRINO exitosa.{ejercicioText} El archivo parece ser una base de FENRINO."
                        : $"Conexión con FENRINO exitosa.{ejercicioText} Archivo de FENRINO con acceso al plan de cuentas."
                };
            }
            catch (Exception ex)
            {
                // Any failure inside the delegate, from Open or either query, becomes a failed
                // result with the described error, so this task does not fault for those errors.
                return new TestConnectionResult
                {
                    Succeeded = false,
                    Message = FenrinoAccessFile.DescribeOpenError(ex, config.FilePath)
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the first 5 rows of FENRINO's MDH_PLAN so the user can confirm which columns
    /// mean Código/Nombre/Nivel/Padre before the automatic import is wired.
    /// </summary>
    public async Task<FenrinoPlanPreviewResult> PreviewFenrinoChartOfAccountsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);

        // Only a DatabaseType is required here; IsEnabled is not checked, so a disabled but
        // configured FENRINO can still be previewed. On a non-Windows host, Access falls through
        // to the "not supported" arm.
        if (config?.DatabaseType is null)
        {
            return new FenrinoPlanPreviewResult { Succeeded = false, Message = "FENRINO no está conectado, no se puede leer mdh_plan." };
        }

        try
        {
            return config.DatabaseType switch
            {
                FenrinoDatabaseType.SqlServer => await PreviewPlanSqlServerAsync(config, cancellationToken),
                FenrinoDatabaseType.MySql => await PreviewPlanMySqlAsync(config, cancellationToken),
                FenrinoDatabaseType.Access when OperatingSystem.IsWindows() => await PreviewPlanAccessAsync(config, cancellationToken),
                _ => new FenrinoPlanPreviewResult { Succeeded = false, Message = "Este tipo de base de datos no está soportado todavía." }
            };
        }
        catch (Exception ex)
        {
            return new FenrinoPlanPreviewResult { Succeeded = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Counts the rows and then reads a sample over one open connection, so the two figures come
    /// from separate queries.
    /// </summary>
    private async Task<FenrinoPlanPreviewResult> PreviewPlanSqlServerAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using var countCommand = connection.CreateCommand();
        countCommand.CommandText = "SELECT COUNT(*) FROM mdh_plan;";
        // SQL Server's COUNT(*) fits in an int. A value that doesn't fit would make
        // Convert.ToInt32 throw OverflowException, which the caller's catch turns into a failed
        // result.
        var totalCount = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken));

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT TOP 5 * FROM mdh_plan;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        return BuildPreviewFromReader(reader, totalCount);
    }

    private async Task<FenrinoPlanPreviewResult> PreviewPlanMySqlAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        // A null Port falls back to MySQL's default 3306, and a null username becomes empty.
        // AllowPublicKeyRetrieval lets the client ask the server for its RSA key during password
        // authentication.
        var connectionString = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName,
            UserID = config.DatabaseUsername ?? string.Empty,
            Password = password,
            AllowPublicKeyRetrieval = true
        }.ConnectionString;

        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using var countCommand = connection.CreateCommand();
        countCommand.CommandText = "SELECT COUNT(*) FROM mdh_plan;";
        // MySQL's COUNT(*) is a BIGINT; Convert.ToInt32 narrows it and throws if it exceeds
        // int.MaxValue.
        var totalCount = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken));

        await using var command = connection.CreateCommand();
        // MySQL takes LIMIT where SQL Server and Access take TOP, which is why the sample query
        // differs by provider.
        command.CommandText = "SELECT * FROM mdh_plan LIMIT 5;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        return BuildPreviewFromReader(reader, totalCount);
    }

    [SupportedOSPlatform("windows")]
    private static Task<FenrinoPlanPreviewResult> PreviewPlanAccessAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        var problem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (problem is not null)
        {
            return Task.FromResult(new FenrinoPlanPreviewResult { Succeeded = false, Message = problem });
        }

        // The same count-then-sample sequence as the server providers, run synchronously on the
        // thread pool because OleDb is used without async calls here.
        return Task.Run(() =>
        {
            using var connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;");
            connection.Open();

            using var countCommand = connection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM mdh_plan;";
            var totalCount = Convert.ToInt32(countCommand.ExecuteScalar());

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT TOP 5 * FROM mdh_plan;";
            using var reader = command.ExecuteReader();

            return BuildPreviewFromReader(reader, totalCount);
        }, cancellationToken);
    }

    /// <summary>
    /// Column names come from the reader's schema, so they are filled in even when mdh_plan is
    /// empty. At most five rows are kept even if the query returns more, DBNull becomes "", and
    /// other values go through ToString. For example, 1200 rows and 8 columns give "mdh_plan tiene
    /// 1200 filas y 8 columnas…", up to five 8-string rows, and TotalRowCountApprox = 1200.
    /// </summary>
    private static FenrinoPlanPreviewResult BuildPreviewFromReader(DbDataReader reader, int totalCount)
    {
        var columnNames = new List<string>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            columnNames.Add(reader.GetName(i));
        }

        var rows = new List<string[]>();
        while (rows.Count < 5 && reader.Read())
        {
            var row = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[i] = reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString() ?? "";
            }
            rows.Add(row);
        }

        return new FenrinoPlanPreviewResult
        {
            Succeeded = true,
            Message = $"mdh_plan tiene {totalCount} filas y {columnNames.Count} columnas. Confirma cuáles corresponden a Código/Nombre/Nivel/Padre para poder programar el import automático.",
            ColumnNames = columnNames,
            SampleRows = rows,
            TotalRowCountApprox = totalCount
        };
    }

    /// <summary>
    /// Returns the plan de cuentas rows from FENRINO's MDH_PLAN (code, name, nivel and tipo
    /// de cuenta), trimmed, skipping rows without code or name.
    /// </summary>
    public async Task<IReadOnlyList<(string Code, string Name, string? LevelCode, string? TypeCode)>> FetchFenrinoChartOfAccountsRowsAsync(CancellationToken cancellationToken = default)
    {
        // There is no try/catch here, so provider errors, including a missing-column
        // ArgumentException from the Access path, reach the caller. Diagnose problems on Access
        // are only logged. IsEnabled is not checked.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);

        if (config?.DatabaseType is null)
        {
            // An unconfigured FENRINO yields an empty list instead of an error, so an import
            // simply finds nothing.
            return Array.Empty<(string, string, string?, string?)>();
        }

        // Only the Access arm fills level and account type; SQL Server and MySQL give null for
        // both. Tuple element names differ between the helpers and this signature, but tuples
        // convert by position, so the differing names don't matter.
        return config.DatabaseType switch
        {
            FenrinoDatabaseType.SqlServer => await FetchPlanRowsSqlServerAsync(config, cancellationToken),
            FenrinoDatabaseType.MySql => await FetchPlanRowsMySqlAsync(config, cancellationToken),
            FenrinoDatabaseType.Access when OperatingSystem.IsWindows() => await FetchPlanRowsAccessAsync(config, cancellationToken),
            _ => Array.Empty<(string, string, string?, string?)>()
        };
    }

    private async Task<IReadOnlyList<(string Code, string Name, string? Level, string? AccountType)>> FetchPlanRowsSqlServerAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // ReadCodeNamePairs reads columns 0 and 1 by ordinal, so cuenta must stay first and nombre
        // second in this SELECT.
        command.CommandText = "SELECT cuenta, nombre FROM mdh_plan;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        return ReadCodeNamePairs(reader);
    }

    private async Task<IReadOnlyList<(string Code, string Name, string? Level, string? AccountType)>> FetchPlanRowsMySqlAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        // Same connection settings as PreviewPlanMySqlAsync: port defaults to 3306, a null
        // username becomes empty, and a missing secret becomes an empty password.
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        var connectionString = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName,
            UserID = config.DatabaseUsername ?? string.Empty,
            Password = password,
            AllowPublicKeyRetrieval = true
        }.ConnectionString;

        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT cuenta, nombre FROM mdh_plan;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        return ReadCodeNamePairs(reader);
    }

    [SupportedOSPlatform("windows")]
    private static Task<IReadOnlyList<(string Code, string Name, string? Level, string? AccountType)>> FetchPlanRowsAccessAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        // The sync passes through here quietly on purpose (a missing/locked file must not
        // break it), so the reason is logged instead of thrown.
        var problem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (problem is not null)
        {
            // Serilog's static logger records the reason, and an empty list lets the import find
            // nothing instead of failing.
            Log.Warning("No se puede leer la base Access de FENRINO: {Problem}", problem);
            return Task.FromResult<IReadOnlyList<(string, string, string?, string?)>>(Array.Empty<(string, string, string?, string?)>());
        }

        return Task.Run<IReadOnlyList<(string Code, string Name, string? Level, string? AccountType)>>(() =>
        {
            using var connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;");
            connection.Open();

            // OleDb's Columns restrictions are catalog, schema, table and column in that order;
            // only the table name is set, so every column of mdh_plan is returned.
            var columnTable = connection.GetSchema("Columns", new[] { null!, null!, "mdh_plan", null! });
            // A case-insensitive set, so a column stored as "cuenta" still satisfies the required
            // "CUENTA".
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Data.DataRow row in columnTable.Rows)
            {
                columns.Add((string)row["COLUMN_NAME"]);
            }

            // Throws before the data query runs. Unlike a Diagnose problem, this exception faults
            // the task and propagates to the caller.
            ValidateMdhPlanColumns(columns);

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT CUENTA, NOMBRE, BD, RNF FROM mdh_plan;";
            using var reader = command.ExecuteReader();

            // ReadCodeNameLevelTypeRows reads ordinals 0 to 3, which map to CUENTA, NOMBRE, BD and
            // RNF in the order of this SELECT.
            return ReadCodeNameLevelTypeRows(reader);
        }, cancellationToken);
    }

    /// <summary>
    /// Fails early, with a clear message, when FENRINO's mdh_plan is missing a column the
    /// automatic import depends on — instead of surfacing later as a generic provider error.
    /// </summary>
    private static void ValidateMdhPlanColumns(HashSet<string> actualColumns)
    {
        // Keeps the order of the required list. If the table has only CUENTA, NOMBRE and NIVEL,
        // missing is BD and RNF, and the message lists "BD, RNF".
        var missing = new[] { "CUENTA", "NOMBRE", "BD", "RNF" }
            .Where(required => !actualColumns.Contains(required))
            .ToList();

        if (missing.Count > 0)
        {
            throw new ArgumentException(
                $"La tabla mdh_plan de esta instalación de FENRINO no tiene la(s) columna(s) esperada(s): {string.Join(", ", missing)}. " +
                "Puede ser una versión distinta de FENRINO — revisa la estructura real de mdh_plan antes de continuar.");
        }
    }

    /// <summary>
    /// Reads CUENTA, NOMBRE, BD (nivel) and RNF (tipo de cuenta), trimmed, skipping rows
    /// without code or name; an empty nivel or tipo becomes null.
    /// </summary>
    private static IReadOnlyList<(string Code, string Name, string? Level, string? AccountType)> ReadCodeNameLevelTypeRows(DbDataReader reader)
    {
        var result = new List<(string Code, string Name, string? Level, string? AccountType)>();

        while (reader.Read())
        {
            // DBNull and whitespace-only values both end up as "", and a value such as " 101 "
            // becomes "101".
            var code = reader.IsDBNull(0) ? "" : reader.GetValue(0).ToString()?.Trim() ?? "";
            var name = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString()?.Trim() ?? "";

            // A row missing either its code or its name is dropped entirely rather than kept with
            // a placeholder.
            if (code.Length == 0 || name.Length == 0) continue;

            // Unlike code and name, a missing level or type does not drop the row; DBNull gives
            // null here.
            var level = reader.IsDBNull(2) ? null : reader.GetValue(2).ToString()?.Trim();
            var accountType = reader.IsDBNull(3) ? null : reader.GetValue(3).ToString()?.Trim();

            // A level or type that trims to "" is turned into null, so callers only ever see null
            // or a non-empty value.
            result.Add((code, name, string.IsNullOrEmpty(level) ? null : level, string.IsNullOrEmpty(accountType) ? null : accountType));
        }

        return result;
    }

    /// <summary>Code and name pairs from the first two columns; level and type stay null.</summary>
    private static IReadOnlyList<(string Code, string Name, string? Level, string? AccountType)> ReadCodeNamePairs(DbDataReader reader)
    {
        // Same trim-and-skip rule as ReadCodeNameLevelTypeRows, applied to the first two columns
        // only.
        var result = new List<(string Code, string Name, string? Level, string? AccountType)>();
        while (reader.Read())
        {
            var code = reader.IsDBNull(0) ? "" : reader.GetValue(0).ToString()?.Trim() ?? "";
            var name = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString()?.Trim() ?? "";
            if (code.Length == 0 || name.Length == 0) continue;
            result.Add((code, name, null, null));
        }

        return result;
    }

    /// <summary>
    /// Returns every origin of FENRINO's mdh_to: TOV as the code, ORIGEN as the description.
    /// </summary>
    public async Task<IReadOnlyList<(string Codigo, string Descripcion)>> FetchFenrinoOrigenesRowsAsync(CancellationToken cancellationToken = default)
    {
        // Like the chart-of-accounts fetch, this needs only a DatabaseType and does not check
        // IsEnabled.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);

        if (config?.DatabaseType is null)
        {
            return Array.Empty<(string, string)>();
        }

        // Only SQL Server and MySQL are dispatched; Access and any other type yield an empty list.
        return config.DatabaseType switch
        {
            FenrinoDatabaseType.SqlServer => await GetSqlServerDefinicionesAsync(config, cancellationToken),
            FenrinoDatabaseType.MySql => await GetMdhToDefinicionesAsync(config, cancellationToken),
            _ => Array.Empty<(string, string)>()
        };
    }
}
