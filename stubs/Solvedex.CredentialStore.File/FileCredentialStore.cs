// Stand-in for the Windows Credential Manager store (WindowsCredentialStore in Solvedex.Infrastructure),
// which only runs on Windows. It keeps the secrets as plain JSON (key -> secret) in credentials.json
// under the folder it is given, so tests and non-Windows runs have a working ICredentialStore.
using System.Text.Json;
using Solvedex.Application.Abstractions;

namespace Solvedex.CredentialStore.File;

public sealed class FileCredentialStore(string folder) : ICredentialStore
{
    private readonly string _path = Path.Combine(folder, "credentials.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default)
        => (await ReadAsync(cancellationToken)).GetValueOrDefault(key);

    public Task SetSecretAsync(string key, string secret, CancellationToken cancellationToken = default)
        => UpdateAsync(all => all[key] = secret, cancellationToken);

    public Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default)
        => UpdateAsync(all => all.Remove(key), cancellationToken);

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!System.IO.File.Exists(_path)) return new();
        await using var stream = System.IO.File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, cancellationToken: cancellationToken) ?? new();
    }

    private async Task UpdateAsync(Action<Dictionary<string, string>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync(cancellationToken);
            change(all);
            Directory.CreateDirectory(folder);
            await System.IO.File.WriteAllTextAsync(_path, JsonSerializer.Serialize(all), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
