/*
 * Copies two endpoint settings from configuration into static fields and then registers the
 * services as scoped, so one instance is shared within each request or task scope. The e-conomic
 * client is typed and the TestDataPlugin client is named after that type.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure;

/// <summary>
/// Registers the plug-in's services, controllers' dependencies, the e-conomic HTTP client and the task
/// (the host registers the event consumers, as nopCommerce does).
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // RestBase is static and shared by the whole process; when the EConomic:RestBase key is
        // absent, the default ApiBaseUrl is used.
        EConomicDefaults.RestBase = configuration["EConomic:RestBase"] ?? EConomicDefaults.ApiBaseUrl;
        // No fallback is applied, so LicenseServerUrl is null when the EConomic:LicenseServer key
        // is missing.
        TestDataPlugin.LicenseServerUrl = configuration["EConomic:LicenseServer"];

        services.AddScoped<TestDataPlugin>();
        // Settings are loaded each time a scope resolves the logger, with no store id, so
        // showDebugInfo is read from the shared settings.
        services.AddScoped(provider => new ZENDATRALogger(provider.GetRequiredService<ISettingService>()
            .LoadSettingAsync<EConomicIntegrationSettings>().GetAwaiter().GetResult().showDebugInfo));

        services.AddHttpClient(nameof(TestDataPlugin));
        services.AddHttpClient<EConomicHttpClient>();
        services.AddScoped<EConomicInvoiceBuilder>();
        services.AddScoped<IEConomicService, EConomicService>();
        services.AddScoped<IEConomicOrderSyncService, EConomicOrderSyncService>();
        services.AddScoped<IEConomicLogService, EConomicLogService>();
        services.AddScoped<IEConomicTaxMappingService, EConomicTaxMappingService>();
        services.AddScoped<Factories.EConomicModelFactory>();

        services.AddScoped<EConomicTask>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// nopCommerce runs startup classes in ascending Order, so this one runs after those with lower
    /// values.
    /// </summary>
    public int Order => 3000;
}
