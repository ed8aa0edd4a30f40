using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Tipo de cambio y centro de costo que FENRINO tiene en cada documento de cuentas por cobrar o pagar,
/// guardados por empresa en un archivo de esta PC (ProgramData\Solvedex\Documentos\{empresa}\fenrino-C|P.json)
/// para mostrarlos junto a los ajustes que hace el usuario (ajustes.json, en la misma carpeta).
/// </summary>
internal static class DocumentOverrideFile
{
    /// <summary>
    /// Valores de FENRINO por documento (clave de <see cref="DocumentOverrideKeys"/>): el primer tipo de cambio
    /// positivo y el primer centro de costo de sus líneas. Los documentos sin ninguno de los dos no se listan.
    /// </summary>
    public static Task<IReadOnlyDictionary<string, DocumentOverride>> BuildFenrinoValuesAsync(
        IIntegrationConfigurationService integrationService, ReconciliationTargetType type,
        IReadOnlyList<FenrinoOpenItemRow> rows, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyDictionary<string, DocumentOverride> values = rows
            .GroupBy(r => DocumentOverrideKeys.Of(type, r.Rut, r.Doc, r.Numero), StringComparer.Ordinal)
            .Select(g => (g.Key, Value: new DocumentOverride(
                g.Select(r => r.Tc).FirstOrDefault(tc => tc is > 0m),
                g.Select(r => r.Cc?.Trim()).FirstOrDefault(cc => !string.IsNullOrEmpty(cc)))))
            .Where(x => !x.Value.IsEmpty)
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        return Task.FromResult(values);
    }

    /// <summary>Reemplaza los valores de FENRINO guardados de ese tipo de documento.</summary>
    public static async Task SaveFenrinoAsync(CompanyDbContext db, Guid companyId, ReconciliationTargetType type,
        IReadOnlyDictionary<string, DocumentOverride> values, CancellationToken cancellationToken)
    {
        await WriteAsync(FenrinoPath(companyId, type), values, cancellationToken);
    }

    /// <summary>Lo último guardado de FENRINO, de los dos tipos de documento.</summary>
    public static async Task<IReadOnlyDictionary<string, DocumentOverride>> LoadFenrinoAsync(Guid companyId,
        CancellationToken cancellationToken)
    {
        var values = await ReadAsync(FenrinoPath(companyId, ReconciliationTargetType.Receivable), cancellationToken);
        foreach (var (key, value) in await ReadAsync(FenrinoPath(companyId, ReconciliationTargetType.Payable), cancellationToken))
            values[key] = value;
        return values;
    }

    /// <summary>Lo que fijó el usuario, por clave de documento.</summary>
    public static Task<Dictionary<string, DocumentOverride>> LoadUserAsync(Guid companyId, CancellationToken cancellationToken) =>
        ReadAsync(UserPath(companyId), cancellationToken);

    public static Task SaveUserAsync(Guid companyId, IReadOnlyDictionary<string, DocumentOverride> values,
        CancellationToken cancellationToken) => WriteAsync(UserPath(companyId), values, cancellationToken);

    private static async Task<Dictionary<string, DocumentOverride>> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return new Dictionary<string, DocumentOverride>(StringComparer.Ordinal);
        await using var stream = File.OpenRead(path);
        var values = await JsonSerializer.DeserializeAsync<Dictionary<string, DocumentOverride>>(stream, cancellationToken: cancellationToken);
        return new Dictionary<string, DocumentOverride>(values ?? [], StringComparer.Ordinal);
    }

    private static async Task WriteAsync(string path, IReadOnlyDictionary<string, DocumentOverride> values,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(values), cancellationToken);
        File.Move(temp, path, overwrite: true);
    }

    private static string Folder(Guid companyId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Solvedex", "Documentos", companyId.ToString("N"));

    private static string FenrinoPath(Guid companyId, ReconciliationTargetType type) =>
        Path.Combine(Folder(companyId), $"fenrino-{(type == ReconciliationTargetType.Receivable ? "C" : "P")}.json");

    private static string UserPath(Guid companyId) => Path.Combine(Folder(companyId), "ajustes.json");
}
