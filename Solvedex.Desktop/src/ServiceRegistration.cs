/*
 * Builds the service container in two layers. AddSolvedex registers infrastructure, the chosen
 * engine, the master DbContext, licensing, master and company services, bank importers and view
 * models. AddSolvedexViews registers the WPF windows and views. App chains both and builds the
 * root provider once. Lifetimes decide sharing: singletons serve every company, scoped services
 * live in the per-company scope that App keeps open, and view models and views are transient, so
 * each resolve gives a new instance.
 */
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Banking;
using Solvedex.Application.Reports;
using Solvedex.Desktop.Services;
using Solvedex.Desktop.ViewModels;
using Solvedex.Desktop.Views;
using Solvedex.Infrastructure;
using Solvedex.Persistence;
using Solvedex.Persistence.Backups;
using Solvedex.Persistence.Banking;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Licensing;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Reports;
using Solvedex.Persistence.Routing;
using Solvedex.Persistence.Services;
using Solvedex.Persistence.Sunat;
using Solvedex.Persistence.Utilities;

namespace Solvedex.Desktop;

/// <summary>
/// El contenedor de servicios del programa: la sesión, la base maestra, los servicios de la empresa
/// abierta (uno por scope) y los view models; las pantallas, en <see cref="AddSolvedexViews"/>.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>
    /// The master options delegate comes from the caller, so the engine choice is made outside this
    /// method.
    /// </summary>
    public static IServiceCollection AddSolvedex(this IServiceCollection services, DatabaseProvider provider,
        Action<DbContextOptionsBuilder> masterOptions)
    {
        services.AddInfrastructure();
        // Registered by type with the enum value as the instance, so
        // `GetRequiredService<DatabaseProvider>()` returns the chosen engine in any scope.
        services.AddSingleton(typeof(DatabaseProvider), provider);
        // AddDbContext registers MasterDbContext as scoped, so each scope gets its own context.
        services.AddDbContext<MasterDbContext>(masterOptions);
        // One HttpClient instance is shared by the whole process.
        services.AddSingleton(new HttpClient());
        // A singleton, so every scope and company uses the same notifier.
        services.AddSingleton<IBankTransactionsChangeNotifier, BankTransactionsChangeNotifier>();
        // Licencia: la de la empresa o, si no tiene, la de esta PC (LicenseReuse).
        services.AddScoped<ILicenseValidationService>(sp => new LicenseValidationService(
            sp.GetRequiredService<MasterDbContext>(), sp.GetRequiredService<ICredentialStore>(),
            ct => LicenseReuse.FindAsync(sp.GetRequiredService<MasterDbContext>(), sp.GetRequiredService<ICredentialStore>(), null, ct)));
        // The licence backup catalogue and notifications are singletons shared across companies.
        // Licence validation above is scoped because it takes the scoped MasterDbContext.
        services.AddSingleton<ILicenseBackupCatalogService, LicenseBackupCatalogService>();
        services.AddSingleton<ILicenseNotificationService, LicenseNotificationService>();

        // Base maestra.
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<ICompanyAdminService, CompanyAdminService>();
        services.AddScoped<IUserAdminService, UserAdminService>();
        services.AddScoped<IRoleAdminService, RoleAdminService>();
        services.AddScoped<IPasswordRecoveryService, PasswordRecoveryService>();
        // The company context factory is scoped. App resolves it from the new company scope to
        // open that company's database.
        services.AddScoped<ICompanyDbContextFactory, CompanyDbContextFactory>();

        // Empresa abierta.
        services.AddScoped<IAccountPayableService, AccountPayableService>();
        // Company services are scoped, one instance per scope. Because App creates a new scope for
        // each company it opens, a switch gets fresh instances.
        services.AddScoped<IAccountReceivableService, AccountReceivableService>();
        services.AddScoped<IAccountingRuleService, AccountingRuleService>();
        services.AddScoped<IAttachmentReader, AttachmentReader>();
        services.AddScoped<IAuditLogService, AuditLogService>();
        services.AddScoped<IBackupService, BackupService>();
        services.AddScoped<IBankFenrinoCheckService, BankFenrinoCheckService>();
        services.AddScoped<IBankTransactionService, BankTransactionService>();
        services.AddScoped<IBankVoucherAnalysisService, BankVoucherAnalysisService>();
        services.AddScoped<IBankingService, BankingService>();
        services.AddScoped<IChartOfAccountService, ChartOfAccountService>();
        services.AddScoped<ICompanySettingsService, CompanySettingsService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IDashboardService, DashboardService>();
        services.AddScoped<IDniLookupService, DniLookupService>();
        services.AddScoped<IDocumentOverrideService, DocumentOverrideService>();
        services.AddScoped<IExchangeRateService, ExchangeRateService>();
        services.AddScoped<IFenrinoAiQueryService, FenrinoAiQueryService>();
        services.AddScoped<IFenrinoBatchWriterService, FenrinoBatchWriterService>();
        services.AddScoped<IFenrinoPresupuestoService, FenrinoPresupuestoService>();
        services.AddScoped<IFenrinoQueryService, FenrinoQueryService>();
        services.AddScoped<IFenrinoSalesImportService, FenrinoSalesImportService>();
        services.AddScoped<IFenrinoUpdateService, FenrinoUpdateService>();
        services.AddScoped<IFenrinoVouImportService, FenrinoVouImportService>();
        services.AddScoped<IFenrinoVouWriterService, FenrinoVouWriterService>();
        services.AddScoped<IIntegrationConfigurationService, IntegrationConfigurationService>();
        services.AddScoped<IIntegrationOutboxService, IntegrationOutboxService>();
        services.AddScoped<IJournalPreparationService, JournalPreparationService>();
        services.AddScoped<IPartyBankAccountService, PartyBankAccountService>();
        services.AddScoped<IPartyFiscalProfileService, PartyFiscalProfileService>();
        services.AddScoped<IPartyProfileService, PartyProfileService>();
        services.AddScoped<IReconciliationService, ReconciliationService>();
        services.AddScoped<IReportService, ReportService>();
        services.AddScoped<ISireGlosaService, SireGlosaService>();
        services.AddScoped<ISunatBuzonService, SunatBuzonService>();
        services.AddScoped<ISunatDetraccionesService, SunatDetraccionesService>();
        services.AddScoped<ISunatHonorariosService, SunatHonorariosService>();
        services.AddScoped<ISunatIgvAgentesService, SunatIgvAgentesService>();
        services.AddScoped<ISunatPleService, SunatPleService>();
        services.AddScoped<ISunatSireService, SunatSireService>();
        services.AddScoped<ISupplierService, SupplierService>();
        // Every importer is registered under the same IBankStatementImporter interface. Resolving
        // `IEnumerable<IBankStatementImporter>` yields all of them in this order, while resolving
        // the single interface yields the last one.
        foreach (var importer in new[]
                 {
                     typeof(BcpPdfStatementImporter), typeof(BcpExcelStatementImporter), typeof(BbvaPdfStatementImporter),
                     typeof(BbvaExcelStatementImporter), typeof(InterbankPdfStatementImporter),
                     typeof(ScotiabankPdfStatementImporter), typeof(ScotiabankExcelStatementImporter),
                     typeof(BancoNacionPdfStatementImporter), typeof(CajaArequipaPdfStatementImporter),
                     typeof(CajaIcaPdfStatementImporter),
                 })
        {
            services.AddScoped(typeof(IBankStatementImporter), importer);
        }

        // View models; cada pantalla de Bancos tiene su propio BankAccountsViewModel.
        foreach (var type in new[]
                 {
                     typeof(LoginViewModel), typeof(HomeDashboardViewModel), typeof(BankAccountsViewModel),
                     typeof(AccountingRulesViewModel), typeof(ChartOfAccountViewModel),
                     typeof(CustomersViewModel), typeof(SuppliersViewModel),
                     typeof(AccountReceivableViewModel), typeof(AccountPayableViewModel),
                     typeof(IntegrationOutboxViewModel), typeof(IntegrationsViewModel),
                     typeof(FenrinoOrigenesViewModel), typeof(FenrinoPartiesViewModel), typeof(FenrinoUpdateViewModel),
                     typeof(PresupuestoViewModel), typeof(QueryBuilderViewModel),
                     typeof(VouImportViewModel), typeof(SalesImportViewModel),
                     typeof(ReportesViewModel), typeof(AuditLogViewModel), typeof(BackupsViewModel),
                     typeof(CompaniesAdminViewModel), typeof(UsersAdminViewModel), typeof(RolesAdminViewModel),
                     typeof(CompanySettingsViewModel), typeof(AppearanceSettingsViewModel),
                     typeof(DatabaseSettingsViewModel), typeof(LogViewerViewModel),
                     typeof(SunatPleViewModel), typeof(SunatBuzonViewModel), typeof(SunatDetraccionesViewModel),
                     typeof(DetraccionesComprasViewModel), typeof(DetraccionesVentasViewModel),
                     typeof(SunatHonorariosViewModel), typeof(SunatIgvAgentesViewModel), typeof(SunatSireViewModel),
                 })
        {
            // Transient, so each resolve builds a new view model. That lets several screens each
            // hold their own BankAccountsViewModel.
            services.AddTransient(type);
        }

        // Returns the collection so the calls can be chained with AddSolvedexViews.
        return services;
    }

    /// <summary>
    /// Las pantallas y ventanas (WPF), aparte de <see cref="AddSolvedex"/>, que no nombra ningún tipo
    /// de WPF y así también se arma donde WPF no corre (las pruebas de los view models).
    /// </summary>
    public static IServiceCollection AddSolvedexViews(this IServiceCollection services)
    {
        // Views and windows are kept out of AddSolvedex, so that method never names a WPF type.
        foreach (var type in new[]
                 {
                     typeof(LoginWindow), typeof(HomeDashboardView),
                     typeof(BankAccountsView), typeof(BankMovementsView), typeof(BankAnalysisView),
                     typeof(AccountingRulesView), typeof(ChartOfAccountsView), typeof(CustomersView), typeof(SuppliersView),
                     typeof(AccountReceivableView), typeof(AccountPayableView),
                     typeof(IntegrationOutboxView), typeof(IntegrationsView),
                     typeof(FenrinoOrigenesView), typeof(FenrinoPartiesView), typeof(FenrinoUpdateView),
                     typeof(PresupuestoWindow), typeof(QueryBuilderView), typeof(VouImportView), typeof(SalesImportView),
                     typeof(ReportesView), typeof(AuditLogView), typeof(BackupsView),
                     typeof(CompaniesAdminView), typeof(UsersAdminView), typeof(RolesAdminView),
                     typeof(CompanySettingsView), typeof(AppearanceSettingsView), typeof(DatabaseSettingsView),
                     typeof(LogViewerView), typeof(SunatPleView), typeof(SunatBuzonView), typeof(SunatDetraccionesView),
                     typeof(DetraccionesComprasView), typeof(DetraccionesVentasView),
                     typeof(SunatHonorariosView), typeof(SunatIgvAgentesView), typeof(SunatSireView),
                 })
        {
            // Transient as well, so each resolve gives a new window or view. App resolves
            // LoginWindow from the login scope.
            services.AddTransient(type);
        }

        // Returns the collection so that BuildServiceProvider can follow in the same chain.
        return services;
    }
}
