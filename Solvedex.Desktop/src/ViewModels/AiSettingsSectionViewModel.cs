using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.Queries;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Entrada del desplegable de proveedor. Varios proveedores comparten la API OpenAI-compatible;
/// las entradas con preset traen su URL base y un modelo habitual.</summary>
public sealed record AiProviderOption(
    AiProvider Provider,
    string Label,
    string PresetBaseUrl = "",
    string PresetModel = "")
{
    public override string ToString() => Label;
}

/// <summary>Acordeón «Inteligencia artificial» de los Ajustes. La clave y el motor se prueban con una
/// llamada antes de guardar (<see cref="IFenrinoAiQueryService.SaveSettingsAsync"/>).</summary>
public partial class AiSettingsSectionViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;

    public AiSettingsSectionViewModel(IServiceScopeFactory scopeFactory, bool canConfigure)
    {
        _scopeFactory = scopeFactory;
        CanConfigure = canConfigure;
        // Providers is a property initializer, so the list already exists when the constructor
        // body runs and index 0 is valid.
        SelectedProvider = Providers[0];  // OnSelectedProviderChanged rellena modelo y base.
    }

    /// <summary>Posición del desplegable = proveedor. Las entradas OpenAI-compatibles se distinguen por
    /// su URL base; la última recoge cualquier otro servicio compatible.</summary>
    public IReadOnlyList<AiProviderOption> Providers { get; } =
    [
        new(AiProvider.Anthropic, "Claude (Anthropic)"),
        new(AiProvider.OpenAi, "ChatGPT (OpenAI)"),
        new(AiProvider.OpenAiCompatible, "DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat"),
        new(AiProvider.OpenAiCompatible, "Gemini (Google)", "https://generativelanguage.googleapis.com/v1beta/openai/", "gemini-2.5-flash"),
        new(AiProvider.OpenAiCompatible, "Otro compatible con OpenAI (Azure, Groq, Ollama…)")
    ];

    [ObservableProperty] private AiProviderOption selectedProvider = null!;
    [ObservableProperty] private string model = string.Empty;
    [ObservableProperty] private string baseUrl = string.Empty;
    [ObservableProperty] private bool isConfigured;
    [ObservableProperty] private bool isWorking;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    /// <summary>Resumen en texto de lo guardado: «Configurada: ChatGPT · modelo gpt-4.1»
    /// o «Sin configurar…».</summary>
    [ObservableProperty] private string savedSummary = string.Empty;

    public bool CanConfigure { get; }

    /// <summary>Fila del desplegable que corresponde a lo guardado. Para un proveedor OpenAI-compatible
    /// se lee de la URL base; los otros proveedores tienen su propia entrada.</summary>
    private AiProviderOption OptionFor(AiQuerySettings settings)
    {
        // Anthropic and OpenAI each have exactly one entry. An unknown provider value falls back
        // to the first entry rather than returning null.
        if (settings.Provider != AiProvider.OpenAiCompatible)
            return Providers.FirstOrDefault(p => p.Provider == settings.Provider) ?? Providers[0];

        var url = (settings.BaseUrl ?? string.Empty).Trim().TrimEnd('/');
        return Providers.FirstOrDefault(p => p.PresetBaseUrl.Length > 0
                                             && string.Equals(p.PresetBaseUrl.TrimEnd('/'), url, System.StringComparison.OrdinalIgnoreCase))
               // Una URL que no está en la lista corresponde a la entrada «otro compatible con OpenAI».
               ?? Providers[^1];
    }

    /// <summary>
    /// This stays null-tolerant because the generated setter can run before SelectedProvider has a
    /// value.
    /// </summary>
    private AiProvider CurrentProvider => SelectedProvider?.Provider ?? AiProvider.Anthropic;

    public bool NeedsBaseUrl => CurrentProvider == AiProvider.OpenAiCompatible;

    public string ModelHint => CurrentProvider switch
    {
        AiProvider.Anthropic => "Modelo (vacío = claude-sonnet-5)",
        AiProvider.OpenAi => "Modelo (vacío = gpt-4.1)",
        _ => SelectedProvider?.PresetModel is { Length: > 0 } preset
                 ? $"Modelo (por ejemplo {SelectedProvider.PresetModel})"
                 : "Modelo (obligatorio, ej. llama3.1)"
    };

    public string KeyHelp => CurrentProvider switch
    {
        AiProvider.Anthropic => "Clave (API key) — créala en console.anthropic.com → API Keys.",
        AiProvider.OpenAi => "Clave (API key) — créala en platform.openai.com → API keys.",
        _ when SelectedProvider?.Label == "DeepSeek" => "Clave (API key) — créala en platform.deepseek.com → API keys.",
        _ when SelectedProvider?.Label.StartsWith("Gemini") == true => "Clave (API key) — créala en aistudio.google.com → Get API key.",
        _ => "Clave (API key) del servicio — un servicio local (localhost) puede no necesitarla."
    };

    /// <summary>Estado guardado: null = no configurada (neutro), true = lista.</summary>
    public bool? StatusDot => IsConfigured ? true : null;

    partial void OnSelectedProviderChanged(AiProviderOption value)
    {
        // Un proveedor compatible trae su endpoint y un modelo habitual: al elegirlo se rellenan solos,
        // salvo que el usuario ya haya escrito algo propio.
        if (value?.PresetBaseUrl is { Length: > 0 })
        {
            BaseUrl = value.PresetBaseUrl;
            // A model is overwritten only when it is blank or equals some preset's model. A model
            // the user typed survives a provider switch, while "deepseek-chat" is replaced by
            // "gemini-2.5-flash".
            if (string.IsNullOrWhiteSpace(Model) || Providers.Any(p => p.PresetModel.Length > 0 && p.PresetModel == Model))
                Model = value.PresetModel;
        }
        // Al volver a un proveedor sin preset se limpia el endpoint que el preset anterior dejó puesto.
        else if (value?.Provider == AiProvider.OpenAiCompatible && Providers.Any(p => p.PresetBaseUrl.Length > 0 && p.PresetBaseUrl == BaseUrl))
            BaseUrl = string.Empty;
        else if (value != null && value.Provider != AiProvider.OpenAiCompatible && Providers.Any(p => p.PresetModel.Length > 0 && p.PresetModel == Model))
            Model = string.Empty;

        // These computed properties depend on SelectedProvider and have no generated notification,
        // so the bindings must be told here.
        OnPropertyChanged(nameof(NeedsBaseUrl));
        OnPropertyChanged(nameof(ModelHint));
        OnPropertyChanged(nameof(KeyHelp));
    }

    /// <summary>
    /// StatusDot is derived from IsConfigured and is only refreshed through this hook.
    /// </summary>
    partial void OnIsConfiguredChanged(bool value) => OnPropertyChanged(nameof(StatusDot));

    public async Task LoadAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoAiQueryService>();
            var settings = await service.GetSettingsAsync();
            // Se vuelven a asignar tras SelectedProvider: su setter re-escribe Model y BaseUrl con los
            // valores del preset.
            Model = settings.Model;
            BaseUrl = settings.BaseUrl;
            // The earlier assignments let the change handler compare against the saved values. The
            // handler may still replace or clear Model and BaseUrl, so the second pair restores
            // exactly what was saved.
            SelectedProvider = OptionFor(settings);
            Model = settings.Model;
            BaseUrl = settings.BaseUrl;
            // The summary below is built only after this call, because it reads IsConfigured.
            IsConfigured = await service.IsConfiguredAsync();
            SavedSummary = IsConfigured
                ? $"Configurada: {SelectedProvider?.Label ?? AiQuerySettings.ProviderName(settings.Provider)} · modelo {settings.EffectiveModel}"
                : "Sin configurar: «Pregúntale a la IA» no está disponible en Consultas inteligentes.";
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "Consultas IA: no se pudo leer la configuración");
            SetStatus("No se pudo leer la configuración de la IA.", isError: true);
        }
    }

    /// <summary>Guarda tras la prueba de conexión. Devuelve false si algo impide guardar.</summary>
    public async Task<bool> SaveAsync(string apiKey)
    {
        // This guard rejects a second save while one is running, and rejects any save without
        // permission. The caller gets false in both cases.
        if (IsWorking || !CanConfigure) return false;

        IsWorking = true;
        SetStatus("Probando la conexión…", isError: false);

        try
        {
            var settings = new AiQuerySettings
            {
                Provider = CurrentProvider,
                Model = Model ?? string.Empty,
                BaseUrl = BaseUrl ?? string.Empty
            };

            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoAiQueryService>();
            // A null return means no warning. A failed test or save surfaces as an exception, and
            // the reload and success status below are skipped.
            var warning = await service.SaveSettingsAsync(settings, apiKey);

            // The reload refreshes IsConfigured and SavedSummary from the stored state. The
            // success status is set afterwards so it is the final message shown.
            await LoadAsync();
            SetStatus("Conexión probada y configuración guardada." + (warning is null ? string.Empty : " Aviso: " + warning), isError: false);
            return true;
        }
        catch (Exception exception) when (exception is AiQueryException or UnauthorizedAccessException)
        {
            // El mensaje ya está pensado para mostrarlo al usuario.
            SetStatus(exception.Message, isError: true);
            // These two exception types are not logged; only their message is shown to the user.
            return false;
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Consultas IA: no se pudo guardar la configuración");
            SetStatus($"No se pudo guardar: {exception.Message}", isError: true);
            return false;
        }
        finally
        {
            // IsWorking is cleared on every path, so a failure never leaves the section locked.
            IsWorking = false;
        }
    }

    [RelayCommand]
    private async Task RemoveKeyAsync()
    {
        // This applies the same re-entrancy and permission rule as SaveAsync.
        if (IsWorking || !CanConfigure) return;

        IsWorking = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFenrinoAiQueryService>().DeleteApiKeyAsync();
            await LoadAsync();
            SetStatus("Se quitó la clave de la IA de esta empresa.", isError: false);
        }
        catch (Exception exception)
        {
            // Any failure here only sets the status text and is not logged.
            SetStatus(exception.Message, isError: true);
        }
        finally
        {
            IsWorking = false;
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
