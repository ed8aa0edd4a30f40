using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Banking;
using Solvedex.Application.Parsing;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    /// <summary>
    /// Matches the ITF token or the Spanish debit/credit tax wording, with or without accents and
    /// in any letter case.
    /// </summary>
    private static readonly Regex ItfDescriptionRegex = new(
        @"\bITF\b|IMPUESTO\s+A\s+LOS\s+(D[EÉ]BITOS|CR[EÉ]DITOS)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly TimeSpan ExternalReloadDelay = TimeSpan.FromMilliseconds(300);

    public record ConfigTypeOption(string Label, BankAccountType? Value);
    public record ConfigBankOption(string Label, BankDto Value);
    public record ConfigCurrencyOption(string Label, string Value);
    public record VoucherFilterOption(string Label, string Value);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeMovementsCommand))]
    [NotifyCanExecuteChangedFor(nameof(AcceptAllSafeSuggestionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendAllLinkedCommand))]
    private Guid selectedImportAccountId;

    [RelayCommand]
    private async Task ImportStatementAsync((byte[] Data, string FileName) request)
    {
        // An empty file clears the status line without an error, so an empty pick reads as a
        // silent no-op.
        if (request.Data.Length == 0)
        {
            Information = string.Empty;
            return;
        }

        if (SelectedAccount is null || ImportConfig is null)
        {
            Information = "Seleccione una cuenta antes de importar.";
            return;
        }

        ImportResult result;
        try
        {
            result = BankTransactionParser.Parse(request.Data, request.FileName, ImportConfig);

            // Parsed rows are stamped with the selected account and cleared of identification,
            // error, notes and refs, so no parser state carries into the stored movements. Writing
            // tx back by index keeps the change even if the element type is a value type.
            for (var i = 0; i < result.Transactions.Count; i++)
            {
                var tx = result.Transactions[i];
                tx.BankAccountId = SelectedAccount.Id;
                tx.Identification = null;
                tx.HasError = false;
                tx.LocalNotes = null;
                tx.Refs = null;
                result.Transactions[i] = tx;
            }
        }
        catch (Exception ex)
        {
            Information = $"Error al leer el archivo: {ex.Message}";
            LogService.LogException(ex, $"Error importando extractos desde {request.FileName}");
            MessageBox.Show(
                $"No se pudo leer el archivo:\n{ex.Message}",
                "Error de importación",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        if (result.Transactions.Count == 0)
        {
            Information = "No se encontraron movimientos en el archivo.";
            return;
        }

        // The service reports how many rows it skipped as duplicates. The unidentified list is
        // refreshed even when nothing was inserted, while the full reload below runs only when
        // something was inserted.
        var (inserted, skipped) = await bankService.AddRangeAsync(result.Transactions);

        await RefreshUnidentifiedAsync();

        Information = skipped > 0
            ? $"Importados {inserted} movimiento/s. Se omitieron {skipped} duplicado/s."
            : $"Importados {inserted} movimiento/s.";

        if (inserted > 0)
            await LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Banks and accounts are fetched only on the first load; later loads reuse both lists
        // until they are reset to null.
        if (banksList is null || accountsList is null)
        {
            IsLoading = true;
            try
            {
                var discovery = await bankService.GetBankAccountsForBankingAsync();
                banksList = discovery.Banks;
                accountsList = discovery.Accounts;
            }
            finally
            {
                IsLoading = false;
            }
        }

        RebuildAccountFilterOptions();

        // In-memory mode reuses the loaded rows instead of querying. The end date gets one day
        // added so the query bound is exclusive and covers the whole last day.
        var allData = LoadedInMemory
            ? inMemoryData
            : await bankService.GetMovementsAsync(SelectedAccountFilter, null, StartDate.Date, EndDate.Date.AddDays(1));

        inMemoryData = allData ?? new();

        // Analysis reruns when this account filter was never analysed, when its last analysis is
        // older than 24 hours, or when movements are queued in pendingAnalysis; otherwise the
        // cached suggestions are reused.
        bool needsProcessing = !_analyzedAtMap.TryGetValue(SelectedAccountFilter, out var lastAnalyzed)
                               || lastAnalyzed < DateTime.Now.AddHours(-24)
                               || pendingAnalysis.Count > 0;

        await ApplyFilterAsync(skipAnalysis: !needsProcessing);

        if (filteredInMemoryData.Count > 0)
        {
            // The null-forgiving access assumes groups is non-empty whenever filteredInMemoryData
            // has rows; that holds only if ApplyFilterAsync rebuilds groups from the same rows.
            groups.FirstOrDefault()!.IsExpanded = true;
        }
    }

    [RelayCommand]
    private async Task LoadConfigRowsAsync()
    {
        if (banksList == null)
        {
            IsLoading = true;
            try
            {
                var discovery = await bankService.GetBankAccountsForBankingAsync();
                banksList = discovery.Banks;
                accountsList = discovery.Accounts;
            }
            finally
            {
                IsLoading = false;
            }
        }

        // The cache is used only when a filter text is set; an empty filter always goes to the
        // service and is never cached.
        var cachedRows = !string.IsNullOrWhiteSpace(ConfigIdentificationFilter)
            ? await BankAccountsConfigCache.GetRowsAsync(ConfigIdentificationFilter)
            : null;

        // The currency is reduced to two values: anything other than exactly "USD", including
        // null, shows as "PESOS". A missing account type defaults to CuentaCorriente.
        var rows = cachedRows ?? (await bankService.GetAccountConfigsAsync(ConfigIdentificationFilter))
            .Select(a => new BankAccountConfigRowEditModel
            {
                DraftId = a.Id,
                Codigo = a.Identification,
                EntidadNombre = a.Bank,
                SelectedBank = banksList.FirstOrDefault(b => b.Id == a.BankId),
                SelectedBankAccountType = a.BankAccountType ?? BankAccountType.CuentaCorriente,
                IsRegistradoAuto = a.IsRegistradoAuto,
                OrigenPath = a.OrigenPath,
                EmailRemitente = a.EmailRemitente,
                EmailAsunto = a.EmailAsunto,
                EmailApellido = a.EmailApellido,
                NombreExtracto = a.NombreExtracto,
                Notes = a.Notes,
                SelectedCurrency = a.MonedaCuenta == "USD" ? "USD" : "PESOS",
                IsActive = a.IsActive
            }).ToList();

        IdentificationFilterSuggestions = [.. rows
            .Select(model => model.Codigo)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct()
            .OrderBy(code => code)];

        BankConfigRows.Clear();
        foreach (var row in rows)
            BankConfigRows.Add(row);

        // The cache stores clones, so later edits to the bound rows do not change the cached copy.
        if (!string.IsNullOrWhiteSpace(ConfigIdentificationFilter))
            BankAccountsConfigCache.SetRows(ConfigIdentificationFilter, CloneConfigRowsForCache());

        // Reloading replaces all rows, so any earlier unsaved edit is discarded and the dirty flag
        // is reset.
        HasUnsavedConfigChanges = false;
    }

    [RelayCommand]
    private async Task ImportOrigenesFromFenrinoAsync()
    {
        if (string.IsNullOrWhiteSpace(FenrinoConnectionString))
        {
            MessageBox.Show(
                "No hay una cadena de conexión de Fenrino configurada.\n" +
                "Verifique el archivo appsettings.json.",
                "Fenrino — configuración faltante",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsLoading = true;
        try
        {
            var cuentas = await fenrinoService.LeerCuentasAsync(FenrinoConnectionString);
            if (cuentas.Count == 0)
            {
                MessageBox.Show(
                    "No se encontraron cuentas bancarias con origen de sincronización en Fenrino.",
                    "Fenrino — sin cuentas",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only accounts already configured here are imported from Fenrino; codes are trimmed
            // and compared ignoring case, so blank codes never match.
            var desktopConfigCodes = BankConfigRows
                .Select(row => row.Codigo?.Trim())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Cast<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var importables = cuentas
                .Where(cuenta => desktopConfigCodes.Contains(cuenta.Codigo))
                .ToList();

            if (importables.Count == 0)
            {
                MessageBox.Show(
                    "No se encontraron coincidencias entre los códigos de Fenrino (__FFCONFIG__) y " +
                    "las cuentas configuradas en Solvedex Desktop.",
                    "Fenrino — sin coincidencias",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var affectedCodes = new List<string>();

            foreach (var cuenta in importables)
            {
                var row = BankConfigRows.FirstOrDefault(r =>
                    string.Equals(r.Codigo?.Trim(), cuenta.Codigo, StringComparison.OrdinalIgnoreCase));

                if (row is null)
                    continue;

                var previousEmail = row.EmailRemitente;
                var previousSubject = row.EmailAsunto;
                var previousLastName = row.EmailApellido;
                var previousOriginPath = row.OrigenPath;

                // The origin path is always overwritten from Fenrino, while email sender, subject
                // and last name are filled only when empty locally, so manual values are kept.
                if (!row.IsRegistradoAuto)
                    row.IsRegistradoAuto = true;

                if (!string.Equals(row.OrigenPath, cuenta.RemotePath, StringComparison.OrdinalIgnoreCase))
                    row.OrigenPath = cuenta.RemotePath;

                if (string.IsNullOrWhiteSpace(row.EmailRemitente) && !string.IsNullOrWhiteSpace(cuenta.EmailFrom))
                    row.EmailRemitente = cuenta.EmailFrom;

                if (string.IsNullOrWhiteSpace(row.EmailAsunto) && !string.IsNullOrWhiteSpace(cuenta.EmailSubject))
                    row.EmailAsunto = cuenta.EmailSubject;

                if (string.IsNullOrWhiteSpace(row.EmailApellido) && !string.IsNullOrWhiteSpace(cuenta.EmailLastName))
                    row.EmailApellido = cuenta.EmailLastName;

                // The change check ignores case, so a path that differs only in letter case counts
                // as unchanged, and so does a flag that flipped on its own.
                var changed =
                    !string.Equals(row.EmailRemitente, previousEmail, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(row.EmailAsunto, previousSubject, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(row.EmailApellido, previousLastName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(row.OrigenPath, previousOriginPath, StringComparison.OrdinalIgnoreCase);

                row.SyncEmailConfigurationText(false);

                if (changed)
                    affectedCodes.Add(cuenta.Codigo);
            }

            // Codes are de-duplicated ignoring case because two rows can share a code, which would
            // otherwise count the same account twice.
            affectedCodes = affectedCodes
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            Information = affectedCodes.Count > 0
                ? $"Fenrino: se actualizaron {affectedCodes.Count} cuenta/s de {importables.Count} coincidente/s."
                : $"Fenrino: {importables.Count} coincidencia/s encontrada/s, sin cambios de datos necesarios.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Error al conectarse a Fenrino o al importar las cuentas:\n{ex.Message}",
                "Error de importación Fenrino",
                MessageBoxButton.OK, MessageBoxImage.Error);
            LogService.LogException(ex, "Error importando orígenes desde Fenrino");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveConfigRowAsync(BankAccountConfigRowEditModel? model)
    {
        if (model is null) return;

        IsLoading = true;
        try
        {
            await bankService.SaveAccountConfigAsync(new BankAccountConfigEditModel
            {
                Id = model.DraftId,
                Codigo = model.Codigo,
                NombreEntidad = model.EntidadNombre,
                SelectedBank = model.SelectedBank,
                SelectedBankAccountType = model.SelectedBankAccountType,
                IsRegistradoAuto = model.IsRegistradoAuto,
                OriginPath = model.OrigenPath,
                EmailRemitente = model.EmailRemitente,
                EmailAsunto = model.EmailAsunto,
                EmailApellido = model.EmailApellido,
                NombreExtracto = model.NombreExtracto,
                Notes = model.Notes,
                SelectedCurrency = model.SelectedCurrency,
                IsActive = model.IsActive
            });

            // Rows are marked clean before the reload so the reload's reset does not race a stale
            // dirty flag. The cache is invalidated first so the reload reads fresh data from the
            // service.
            MarkConfigRowsClean();

            var activeCodigos = await bankService.GetActiveIdentificationsAsync();
            // Suggestions merge the service's active codes with the codes on screen, so a new code
            // shows up even before it is active.
            ConfigSuggestions = activeCodigos
                .Concat(BankConfigRows.Select(r => r.Codigo).Where(c => !string.IsNullOrWhiteSpace(c)).Cast<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToList();

            Information = $"Configuración guardada para '{model.Codigo}'.";
            BankAccountsConfigCache.Invalidate();

            await LoadConfigRowsCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        catch (Exception ex)
        {
            Information = $"Error al guardar: {ex.Message}";
            LogService.LogException(ex, $"Error guardando configuración bancaria ({model.Codigo})");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ResetConfigRowAsync(BankAccountConfigRowEditModel? model)
    {
        if (model is null) return;

        IsLoading = true;
        try
        {
            // A draft row with no DraftId is never stored, so resetting reloads every stored
            // config without the current filter; otherwise the filtered reload runs.
            if (model.DraftId is null)
            {
                var defaults = (await bankService.GetAccountConfigsAsync()).Select(a => new BankAccountConfigRowEditModel
                {
                    DraftId = a.Id,
                    Codigo = a.Identification,
                    EntidadNombre = a.Bank,
                    SelectedBank = banksList!.FirstOrDefault(b => b.Id == a.BankId),
                    SelectedBankAccountType = a.BankAccountType ?? BankAccountType.CuentaCorriente,
                    IsRegistradoAuto = a.IsRegistradoAuto,
                    OrigenPath = a.OrigenPath,
                    EmailRemitente = a.EmailRemitente,
                    EmailAsunto = a.EmailAsunto,
                    EmailApellido = a.EmailApellido,
                    NombreExtracto = a.NombreExtracto,
                    Notes = a.Notes,
                    SelectedCurrency = a.MonedaCuenta == "USD" ? "USD" : "PESOS",
                    IsActive = a.IsActive
                }).ToList();
                BankConfigRows.Clear();
                foreach (var row in defaults) BankConfigRows.Add(row);
                HasUnsavedConfigChanges = false;
            }
            else
            {
                await LoadConfigRowsCommand.ExecuteAsync(null);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void EditSelectedBank()
    {
        if (SelectedBank is null) return;
        BankFormName = SelectedBank.Nombre;
        BankFormNotes = SelectedBank.Notas;
        BankFormIsActive = SelectedBank.IsActive;
    }

    [RelayCommand]
    private void ClearBankForm()
    {
        BankFormName = string.Empty;
        BankFormNotes = string.Empty;
        BankFormIsActive = true;
        SelectedBank = null;
    }

    [RelayCommand]
    private async Task SaveBankAsync()
    {
        if (string.IsNullOrWhiteSpace(BankFormName))
        {
            MessageBox.Show(
                "Ingrese el nombre del banco antes de guardar.",
                "Validación de datos",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        IsLoading = true;
        try
        {
            var model = new BankEditModel
            {
                Name = BankFormName,
                Notes = BankFormNotes,
                IsActive = BankFormIsActive
            };

            if (SelectedBank is null)
            {
                var (id, message) = await bankService.AddBankAsync(model);
                // Duplicates are recognised only by matching the service's message text. A change
                // to that wording would make a duplicate fall through to the generic status line
                // and the form would be cleared.
                if (id is null && !string.IsNullOrWhiteSpace(message) && message.Contains("Ya existe un banco"))
                {
                    MessageBox.Show(
                        message,
                        "Banco duplicado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                Information = message ?? (id is null ? "No se pudo guardar el banco." : "Banco guardado.");
            }
            else
            {
                Information = await bankService.UpdateBankAsync(SelectedBank.Id, model);
            }

            // The form is cleared and the screen reloaded even when the update message reports a
            // failure.
            ClearBankForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeactivateSelectedBankAsync()
    {
        if (SelectedBank is null) return;
        var result = MessageBox.Show(
            $"¿Está seguro de que desea desactivar el banco '{SelectedBank.Nombre}'?",
            "Confirmar desactivación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            Information = await bankService.DeactivateBankAsync(SelectedBank.Id);
            ClearBankForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ActivateSelectedBankAsync()
    {
        if (SelectedBank is null) return;
        var result = MessageBox.Show(
            $"¿Desea volver a activar el banco '{SelectedBank.Nombre}'?",
            "Confirmar activación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            Information = await bankService.ReactivateBankAsync(SelectedBank.Id);
            ClearBankForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedBankAsync()
    {
        if (SelectedBank is null) return;
        var result = MessageBox.Show(
            $"¿Desea eliminar definitivamente el banco '{SelectedBank.Nombre}'?\n" +
            "Si tiene cuentas asociadas, primero se moverán a 'Sin Clasificar'.",
            "Confirmar eliminación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            Information = await bankService.DeleteBankAsync(SelectedBank.Id);
            ClearBankForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void EditSelectedBankAccount()
    {
        if (SelectedBankAccount is null) return;
        BankAccountFormBankId = SelectedBankAccount.BankId;
        BankAccountFormName = SelectedBankAccount.Identificacion;
        BankAccountFormNotes = SelectedBankAccount.Notas;
        BankAccountFormType = SelectedBankAccount.TipoCuenta;
        BankAccountFormCurrency = MapCurrencyForOption(SelectedBankAccount.Moneda);
        BankAccountFormSequence = SelectedBankAccount.NumeroSecuencia;
        BankAccountFormIsActive = SelectedBankAccount.IsActive;
    }

    [RelayCommand]
    private void ClearBankAccountForm()
    {
        // The default bank is the one chosen for accounts, then the first active bank, then any
        // bank, and finally 0 when no banks are loaded.
        BankAccountFormBankId = SelectedBankForAccount?.Id
            ?? banksList?.FirstOrDefault(b => b.IsActive)?.Id
            ?? banksList?.FirstOrDefault()?.Id
            ?? 0;
        BankAccountFormName = string.Empty;
        BankAccountFormNotes = string.Empty;
        BankAccountFormType = null;
        BankAccountFormCurrency = BankAccountCurrencyOptions[0].Value;
        BankAccountFormSequence = 0;
        BankAccountFormIsActive = true;
        SelectedBankAccount = null;
    }

    [RelayCommand]
    private async Task SaveBankAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(BankAccountFormName))
        {
            MessageBox.Show(
                "Ingrese el identificador de la cuenta bancaria antes de guardar.",
                "Validación de datos",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Saving stops without a message when the chosen bank id is not in the loaded list, which
        // includes the 0 default.
        if (banksList is null || banksList.All(b => b.Id != BankAccountFormBankId))
            return;

        IsLoading = true;
        try
        {
            var model = new BankAccountEditModel
            {
                BankId = BankAccountFormBankId,
                Identification = BankAccountFormName,
                Notes = BankAccountFormNotes,
                BankAccountType = BankAccountFormType,
                Currency = MapCurrencyForDatabase(BankAccountFormCurrency),
                SequenceNumber = BankAccountFormSequence,
                IsActive = BankAccountFormIsActive,
                IsRegistradoAuto = BankAccountFormIsRegistradoAuto,
                OrigenPath = BankAccountFormOrigenPath?.Trim()
            };

            if (SelectedBankAccount is null)
            {
                var (id, message) = await bankService.AddBankAccountAsync(model);
                if (id is null && !string.IsNullOrWhiteSpace(message) && message.Contains("Ya existe una cuenta"))
                {
                    MessageBox.Show(
                        message,
                        "Cuenta duplicada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                Information = message ?? (id is null ? "No se pudo guardar la cuenta bancaria." : "Cuenta bancaria guardada.");
            }
            else
            {
                // An account whose bank is missing cannot be updated. It needs a registered bank
                // first, and the form is left as it is so the user can pick one.
                if (SelectedBankAccount.IsBankMissing)
                {
                    Information = "La entidad bancaria de esta cuenta no está registrada. Cree primero el banco y luego paseleccione su entidad para guardarla.";
                    return;
                }

                Information = await bankService.UpdateBankAccountAsync(SelectedBankAccount.Id, model);
            }

            ClearBankAccountForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeactivateSelectedBankAccountAsync()
    {
        if (SelectedBankAccount is null) return;
        var result = MessageBox.Show(
            $"¿Está seguro de que desea desactivar la cuenta bancaria '{SelectedBankAccount.Identificacion}'?",
            "Confirmar desactivación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            // The orphan check runs after the confirmation, so the user confirms before being told
            // the action cannot proceed.
            if (SelectedBankAccount.IsBankMissing)
            {
                Information = "Debe seleccionar una entidad bancaria registrada antes de desactivar una cuenta huérfana.";
                return;
            }

            Information = await bankService.DeactivateBankAccountAsync(SelectedBankAccount.Id);
            ClearBankAccountForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ActivateSelectedBankAccountAsync()
    {
        if (SelectedBankAccount is null) return;
        var result = MessageBox.Show(
            $"¿Desea volver a activar la cuenta bancaria '{SelectedBankAccount.Identificacion}'?",
            "Confirmar activación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            if (SelectedBankAccount.IsBankMissing)
            {
                Information = "Debe seleccionar una entidad bancaria registrada antes de activar una cuenta huérfana.";
                return;
            }

            Information = await bankService.ReactivateBankAccountAsync(SelectedBankAccount.Id);
            ClearBankAccountForm();
            await LoadCommand.ExecuteAsync(null);
            NotifyExternalConfigChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAnalyzeMovements))]
    private async Task AnalyzeMovementsAsync()
    {
        // The identification cache is cleared and auto-refresh stopped so a timer refresh cannot
        // run against stale rules mid-analysis. The finally block restarts auto-refresh only while
        // no context menu is open.
        BankIdentificationService.ClearCache();
        StopAnalysisAutoRefresh();
        IsLoading = true;
        try
        {
            // Every identification movement is analysed, not just the filtered account, but
            // suggestions are copied only onto rows in memory.
            var allMovements = await bankService.GetAllIdentificationMovementsAsync();

            foreach (var mov in allMovements)
            {
                var currentTypeSnapshot = GetCurrentVoucherTypeSnapshot(mov.CurrentVoucherTypeCode);
                mov.CurrentVoucherType = currentTypeSnapshot?.Codigo;
                mov.CurrentVoucherTypeReference = currentTypeSnapshot?.Comprobante;
                // "Sin tipo actual" is shown only when there is neither a code nor a current type;
                // otherwise the catalog description is used, falling back to the raw code.
                mov.CurrentVoucherTypeDescription = string.IsNullOrWhiteSpace(mov.CurrentVoucherType) && !mov.HasCurrentVoucherType
                    ? "Sin tipo actual"
                    : currentTypeSnapshot?.TipoDescripcion ?? mov.CurrentVoucherType;
            }

            var suggestions = await BankIdentificationService.DetectBatchAsync(allMovements, bankService);

            // Rows with an error or local notes keep their state. A suggestion is applied only
            // when it names an identification, so earlier suggestions are never cleared here.
            foreach (var mov in inMemoryData.Where(m => !m.HasError && string.IsNullOrEmpty(m.LocalNotes)))
            {
                if (suggestions.TryGetValue(mov.Id, out var result) && result.Identification != null)
                {
                    mov.SuggestedIdentification = result.Identification;
                    mov.AutoConfidence = result.Confidence;
                    mov.AutoBracket = result.Bracket;
                    mov.AutoDate = result.Date;
                    mov.AutoDescription = result.Description;
                    mov.AutoInterestLines = result.InterestLines;
                    mov.AutoRaw = result.Raw;
                    mov.AutoRefs = result.Refs;
                }
            }

            // The analysis time is stamped per account filter; LoadAsync uses it to skip
            // reanalysis for 24 hours.
            _analyzedAtMap[SelectedAccountFilter] = DateTime.Now;

            await ApplyFilterAsync();
            Information = "Identificación completada.";
        }
        catch (Exception ex)
        {
            Information = $"Error al identificar: {ex.Message}";
            LogService.LogException(ex, "Error identificando movimientos bancarios");
        }
        finally
        {
            IsLoading = false;
            if (!contextMenuOpen)
                StartAnalysisAutoRefresh();
        }
    }

    /// <summary>
    /// Analysis needs a chosen import account; the attribute above reevaluates this when
    /// SelectedImportAccountId changes.
    /// </summary>
    private bool CanAnalyzeMovements() => SelectedImportAccountId != Guid.Empty;

    [RelayCommand]
    private async Task AcceptSuggestionAsync(BankTransactionDto? tx)
    {
        if (tx is null) return;
        var key = BuildKey(tx);
        tx.IsProcessing = true;
        try
        {
            // Without a confidence the value 1.0 is stored, but the note falls back to the high
            // confidence threshold, so the two defaults can differ.
            await bankService.AssignIdentificationAsync(key, tx.SuggestedIdentification!, tx.AutoConfidence ?? 1.0);
            tx.AssignedIdentification = tx.SuggestedIdentification;
            tx.SuggestedIdentification = null;
            tx.Notes = BankIdentificationService.ComputeNote(
                tx.AssignedIdentification,
                tx.AutoConfidence ?? BankIdentificationService.HighConfidenceThreshold);
            tx.MarkStateChanged();
        }
        finally
        {
            tx.IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task AcceptAllSafeSuggestionsAsync()
    {
        // The threshold of 2.0 is applied to the suggestion's own confidence. A null
        // AutoConfidence fails the comparison, so the later Value access is safe for every
        // selected row.
        var safe = filteredInMemoryData
            .Where(m => !m.IsSentToAccounting &&
                        !m.HasError &&
                        !m.IsUnidentified &&
                        string.IsNullOrEmpty(m.AssignedIdentification) &&
                        m.AutoConfidence >= 2.0)
            .ToList();

        if (safe.Count == 0) return;

        IsLoading = true;
        try
        {
            var items = safe.Select(m => (
                Key: BuildKey(m),
                Identification: m.SuggestedIdentification!,
                Confidence: m.AutoConfidence!.Value));

            // Local rows are updated only after the batch call returns; if it throws, nothing is
            // changed in memory.
            await bankService.AssignIdentificationsBatchAsync(items);

            foreach (var m in safe)
            {
                m.AssignedIdentification = m.SuggestedIdentification;
                m.SuggestedIdentification = null;
                m.Notes = BankIdentificationService.ComputeNote(
                    m.AssignedIdentification,
                    m.AutoConfidence ?? BankIdentificationService.HighConfidenceThreshold);
                m.MarkStateChanged();
            }

            Information = $"Se aceptaron {safe.Count} sugerencias de alta confianza.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SendAllLinkedAsync()
    {
        if (ImportConfig == null || SelectedAccount == null) return;

        // Helper notes mark rows without a real identification; they are excluded from sending.
        var toSend = filteredInMemoryData
            .Where(m => !m.IsSentToAccounting && !m.HasError && !BankIdentificationService.IsHelperNote(m.Notes))
            .ToList();

        if (toSend.Count == 0)
        {
            Information = "No hay movimientos con identificación válida para enviar.";
            return;
        }

        IsLoading = true;
        try
        {
            // Unidentified movements are closed before sending. Task.Yield lets the status message
            // render before the send starts.
            var preSendResult = FinalizeUnidentifiedBeforeSend();
            if (preSendResult.UnidentifiedCount > 0)
            {
                var submovementsMsg = preSendResult.SubmovementsCreated > 0
                    ? $", se crearon {preSendResult.SubmovementsCreated} submovimientos"
                    : string.Empty;
                Information = $"Cerrados {preSendResult.UnidentifiedCount} movimientos sin identificación{submovementsMsg}. Iniciando envío...";
                await Task.Yield();
            }

            var result = await bankService.SendByIdAsync(
                toSend.Select(m => m.Id),
                ImportConfig,
                SelectedAccount.Codigo);

            foreach (var id in result.SentIds)
            {
                // Only ids the service confirms are marked sent, so failed rows stay pending and
                // can be resent.
                var mov = inMemoryData.FirstOrDefault(m => m.Id == id);
                if (mov is not null)
                {
                    mov.IsSentToAccounting = true;
                    mov.AccountingState = AccountingMovementState.Sent;
                    mov.AccountingReference = mov.IdentificationVoucherTypeReference;
                    mov.AccountingTimestamp = DateTime.Now;
                    mov.MarkStateChanged();
                }
            }

            var errorCount = result.Errors.Count;
            var sentCount = result.SentIds.Count;
            Information = errorCount > 0
                ? $"Enviados {sentCount}. {errorCount} con error."
                : $"Se enviaron {sentCount} movimientos a Gestión.";

            if (errorCount > 0)
            {
                // At most ten errors are listed, and the rest are summarised as a count.
                var detail = string.Join("\n", result.Errors.Take(10));
                var more = errorCount > 10 ? $"\n... y {errorCount - 10} más" : string.Empty;
                MessageBox.Show(
                    $"No se pudieron enviar {errorCount} movimiento(s):\n\n{detail}{more}",
                    "Errores al enviar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            await ApplyFilterAsync(skipAnalysis: true);
        }
        catch (Exception ex)
        {
            Information = $"Error al enviar: {ex.Message}";
            LogService.LogException(ex, "Error enviando movimientos bancarios vinculados");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CreateSubmovementsForUnidentifiedAsync(IEnumerable<Guid> movementIds)
    {
        // Null input is treated as empty, and Guid.Empty and duplicate ids are dropped so each
        // movement is fetched and closed at most once.
        var ids = (movementIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return;

        try
        {
            IsLoading = true;

            var movements = await bankService.GetTransactionsByIdsAsync(ids);
            var clonedMovements = new List<string>();

            foreach (var movement in movements)
            {
                // Only movements still flagged unidentified with a nonzero amount are cloned; a
                // null entry in the result is skipped by the null-conditional check.
                if (movement?.IsUnidentified != true || movement.Importe == 0)
                    continue;

                // The adjustment clone keeps date, concept and account but drops reference,
                // balance, payload and accounting state, so it posts as a new standalone movement.
                // Credits become zero and are skipped below, so only debits produce a clone; for
                // example an Importe of -1500 clones as -1500, while +1500 yields nothing.
                var cloned = new BankTransactionDto
                {
                    BankAccountId = movement.BankAccountId,
                    Fecha = movement.Fecha,
                    Concepto = movement.Concepto,
                    Referencia = null,
                    Importe = movement.Importe > 0 ? 0 : movement.Importe,
                    Saldo = null,
                    Identification = null,
                    BankPayload = null,
                    Notes = null,
                    BankImportAt = DateTime.UtcNow,
                    SentToAccountingAt = null,
                    AccountingVoucherReference = null,
                    BankGaranteAt = null,
                    BankGaranteReference = null,
                    IsUnidentified = false,
                    IsAccountAdjustment = true
                };

                if (cloned.Importe == 0)
                    continue;

                await bankService.AddAsync(cloned);
                clonedMovements.Add($"{cloned.Fecha:dd/MM/yyyy} | {cloned.Concepto} | {cloned.Importe.ToString("N2", CultureInfo.GetCultureInfo("es-AR"))}");
            }

            // With no clones the filter is still reapplied, so the closed movements show their new
            // state even though no dialog appears.
            if (clonedMovements.Count == 0)
            {
                Information = $"No hay submovimientos para crear. Se cerraron {ids.Count} movimiento(s) sin identificación.";
                await ApplyFilterAsync(skipAnalysis: true);
                return;
            }

            Information = $"Se cerraron {ids.Count} movimiento(s) sin identificación y se crearon {clonedMovements.Count} submovimiento(s).";

            // The dialog lists at most ten clones and counts the rest, for example 14 clones show
            // ten lines and "... y 4 más".
            var detail = string.Join("\n", clonedMovements.Take(10));
            var more = clonedMovements.Count > 10 ? $"\n... y {clonedMovements.Count - 10} más" : string.Empty;

            MessageBox.Show(
                $"Movimientos sin identificación cerrados: {ids.Count}." +
                $"\n\nSubmovimientos creados: {clonedMovements.Count}." +
                $"\n\n{detail}{more}",
                "Cerrado de pendientes",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            await ApplyFilterAsync(skipAnalysis: true);
        }
        catch (Exception ex)
        {
            Information = $"Error al crear submovimientos: {ex.Message}";
            MessageBox.Show(
                Information,
                "Error al crear submovimientos",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleUnidentified(BankTransactionDto? tx)
    {
        if (tx is null) return;
        // The adjustment flag always mirrors the unidentified flag. The system voucher type is set
        // only when the row has no suggestion, assignment or type of its own.
        tx.IsUnidentified = !tx.IsUnidentified;
        tx.IsAccountAdjustment = tx.IsUnidentified;

        if (tx.IsUnidentified)
        {
            if (string.IsNullOrWhiteSpace(tx.SuggestedIdentification) &&
                string.IsNullOrWhiteSpace(tx.AssignedIdentification) &&
                string.IsNullOrWhiteSpace(tx.IdentificationVoucherTypeCode))
            {
                tx.IdentificationVoucherTypeCode = ResolveSystemVoucherTypeCode();
            }

            tx.MarkStateChanged();
            // Persistence is started without awaiting, so the toggle responds at once and any
            // failure is not seen here.
            _ = MarkUnidentifiedLocallyAsync(tx);
            return;
        }

        tx.Notes = string.Empty;
        tx.MarkStateChanged();
        // Unmarking clears the stored identification by sending null with confidence 0, again
        // without awaiting.
        _ = bankService.AssignIdentificationAsync(BuildKey(tx), null!, 0);
    }

    [RelayCommand]
    private void MarkAllUnidentified(bool? value)
    {
        // Rows already sent are left untouched. A null value counts as false and unmarks every
        // row.
        foreach (var tx in filteredInMemoryData)
        {
            if (tx.IsSentToAccounting)
                continue;

            tx.IsUnidentified = value == true;
            tx.IsAccountAdjustment = tx.IsUnidentified;

            if (tx.IsUnidentified && string.IsNullOrWhiteSpace(tx.IdentificationVoucherTypeCode))
            {
                tx.IdentificationVoucherTypeCode = ResolveSystemVoucherTypeCode();
            }

            tx.MarkStateChanged();
        }

        _ = PersistFilteredUnidentifiedAsync();
    }

    private void RebuildVoucherTypeOptions()
    {
        // The current choice is kept across the rebuild by resolving its label again, since the
        // option list is replaced.
        var selectedCode = SelectedVoucherTypeFormOption?.Value ?? BankAccountFormVoucherTypeCode;
        VoucherTypeOptions.Clear();
        VoucherTypeOptions.Add(new VoucherFilterOption("Sin comprobante", string.Empty));

        foreach (var catalog in VoucherTypeCatalogService.GetCatalog())
        {
            var label = string.IsNullOrWhiteSpace(catalog.TipoDescripcion)
                ? catalog.Codigo
                : $"{catalog.Codigo} - {catalog.TipoDescripcion}";
            VoucherTypeOptions.Add(new VoucherFilterOption(label, catalog.Codigo));
        }

        SelectedVoucherTypeFormOption = new VoucherFilterOption(
            ResolveVoucherTypeDisplayLabel(selectedCode),
            VoucherTypeCatalogService.NormalizeCode(selectedCode));
    }

    /// <summary>
    /// Picks the voucher type used for unidentified movements: an adjustment type coded "AI" first,
    /// then any adjustment type whose code starts with "A", then any adjustment type at all.
    /// Returns null when the catalog has no adjustment type, so callers can leave the code empty.
    /// </summary>
    private string? ResolveSystemVoucherTypeCode()
    {
        var manualAdjustment = VoucherTypeCatalogService.GetCatalog()
            .FirstOrDefault(x => x.EsAjusteCaja && string.Equals(x.Codigo, "AI", StringComparison.OrdinalIgnoreCase))
            ?? VoucherTypeCatalogService.GetCatalog()
                .FirstOrDefault(x => x.EsAjusteCaja && x.Codigo.StartsWith("A", StringComparison.OrdinalIgnoreCase))
            ?? VoucherTypeCatalogService.GetCatalog()
                .FirstOrDefault(x => x.EsAjusteCaja);

        return manualAdjustment?.Codigo;
    }

    private string ResolveVoucherTypeDisplayLabel(string? voucherTypeCode)
    {
        var snapshot = GetCurrentVoucherTypeSnapshot(voucherTypeCode);
        if (snapshot is not null)
            return $"{snapshot.Codigo} - {snapshot.TipoDescripcion}";

        var normalized = VoucherTypeCatalogService.NormalizeCode(voucherTypeCode);
        return string.IsNullOrWhiteSpace(normalized) ? "Sin comprobante" : normalized;
    }

    private static VoucherTypeCatalogEntry? GetCurrentVoucherTypeSnapshot(string? voucherTypeCode)
    {
        var normalized = VoucherTypeCatalogService.NormalizeCode(voucherTypeCode);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        // Codes missing from the catalog still get a fallback entry, so any non-empty code
        // resolves to a snapshot.
        return VoucherTypeCatalogService.GetCatalog().FirstOrDefault(x => string.Equals(x.Codigo, normalized, StringComparison.OrdinalIgnoreCase))
            ?? VoucherTypeCatalogService.MakeFallbackCatalogEntry(normalized);
    }

    private string? ResolveVoucherDescription(string? voucherTypeCode)
    {
        var normalized = VoucherTypeCatalogService.NormalizeCode(voucherTypeCode);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        // The system adjustment code gets a fixed description, and other codes get their catalog
        // label.
        return string.Equals(normalized, ResolveSystemVoucherTypeCode(), StringComparison.OrdinalIgnoreCase)
            ? "Ajuste de caja bancario"
            : ResolveVoucherTypeDisplayLabel(normalized);
    }

    [RelayCommand]
    private async Task AssignUnidentifiedAsync()
    {
        if (inMemoryData.Count == 0) return;

        // The "__UNIDENTIFIED__" marker is stored as an identification so these rows count as
        // assigned. The sent check inside the loop repeats the filter for rows that change while
        // the batch runs.
        var unassigned = inMemoryData
            .Where(m => m.IsUnidentified && string.IsNullOrWhiteSpace(m.AssignedIdentification) && !m.IsSentToAccounting && !m.HasError)
            .ToList();

        if (unassigned.Count > 0)
        {
            IsLoading = true;
            try
            {
                var items = unassigned.Select(m => (
                    Key: BuildKey(m),
                    Identification: "__UNIDENTIFIED__",
                    Confidence: 1.0)).ToList();

                await bankService.AssignIdentificationsBatchAsync(items, "__UNIDENTIFIED__");

                foreach (var m in unassigned)
                {
                    if (m.IsSentToAccounting)
                        continue;

                    m.AssignedIdentification = "__UNIDENTIFIED__";
                    m.MarkStateChanged();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        await ApplyFilterAsync(skipAnalysis: true);
        // The count reports rows found before the batch; when the list is empty it reports 0 after
        // the filter is reapplied.
        Information = $"Marcados {unassigned.Count} movimientos como pendientes sin identificación.";
    }
}
