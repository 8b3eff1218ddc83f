// Stands in for the nopCommerce host: builds the example site (Nop services, plug-ins, their event consumers, database, admin area).
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Events;
using Nop.Services.Plugins;

namespace NopHost;

/// <summary>
/// The host's entry: what Program.cs runs and what the tests build
/// </summary>
public static class NopHostApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// Builds the site: registers the Nop services, loads the plug-ins of pluginsPath (default: contentRoot/Plugins)
    /// and runs their startup classes, creates and fills the database under contentRoot (default: the current
    /// folder) at first start and installs the plug-ins then
    /// </summary>
    public static WebApplication Build(string[] args, string contentRoot = null, string pluginsPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRoot == null ? null : Path.GetFullPath(contentRoot),
            ApplicationName = typeof(NopHostApp).Assembly.GetName().Name
        });
        contentRoot = builder.Environment.ContentRootPath;
        var hostDirectory = AppContext.BaseDirectory;

        // a content root without settings (a test's folder) takes the host's own appsettings.json
        var hostSettings = Path.Combine(hostDirectory, "appsettings.json");
        if (!File.Exists(Path.Combine(contentRoot, "appsettings.json")) && File.Exists(hostSettings))
            builder.Configuration.Sources.Insert(0, new JsonConfigurationSource
            {
                Path = "appsettings.json",
                Optional = true,
                FileProvider = new PhysicalFileProvider(hostDirectory)
            });

        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);

        // like nopCommerce: scoped services may be resolved through EngineContext outside a request
        builder.Host.UseDefaultServiceProvider(options =>
        {
            options.ValidateScopes = false;
            options.ValidateOnBuild = false;
        });

        var connectionString = GetConnectionString(builder.Configuration, contentRoot);
        builder.Services.AddNopStandIn(connectionString, contentRoot);
        builder.Services.AddHttpContextAccessor();

        pluginsPath = Path.GetFullPath(pluginsPath ?? Path.Combine(contentRoot, "Plugins"));
        var pluginManager = PluginManager.Load(pluginsPath);
        builder.Services.AddSingleton(pluginManager);
        builder.Services.AddSingleton<IPluginService>(pluginManager);

        var mvc = builder.Services.AddControllersWithViews();
        foreach (var descriptor in pluginManager.Descriptors)
        {
            builder.Services.TryAddScoped(descriptor.PluginType);
            var assembly = descriptor.PluginType.Assembly;
            if (mvc.PartManager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                continue;

            // like nopCommerce: the plug-in's settings classes are services, and its controllers and views are the site's
            builder.Services.AddNopSettings(assembly);
            mvc.PartManager.ApplicationParts.Add(new PluginAssemblyPart(assembly));

            // like nopCommerce: every IConsumer<T> of the plug-in is registered once, for each event it handles
            foreach (var consumer in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
            foreach (var type in consumer.GetInterfaces().Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                builder.Services.AddScoped(type, consumer);
        }

        mvc.AddRazorRuntimeCompilation(options =>
        {
            // views of "~/Plugins/<folder>/Views/..." come from the plug-ins' folder; the host's own views from its output
            var pluginsParent = Path.GetDirectoryName(pluginsPath);
            if (!string.Equals(pluginsParent, contentRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
                options.FileProviders.Add(new PhysicalFileProvider(pluginsParent));
            options.FileProviders.Add(new PhysicalFileProvider(hostDirectory));
        });

        // the plug-ins' startup classes, in their order
        var startups = pluginManager.GetInstances<INopStartup>().OrderBy(startup => startup.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(builder.Services, builder.Configuration);

        builder.Services.AddScoped<OrderPlacementService>();
        builder.Services.AddScoped<WidgetZoneService>();
        builder.Services.AddSingleton<ScheduleTaskRunner>();
        if (builder.Configuration.GetValue("Nop:RunTasks", true))
            builder.Services.AddHostedService(provider => provider.GetRequiredService<ScheduleTaskRunner>());

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;
        pluginManager.ServiceProvider = app.Services;

        Task.Run(() => InitializeAsync(app.Services, pluginManager)).GetAwaiter().GetResult();

        app.UseDeveloperExceptionPage();
        app.UseRouting();
        foreach (var startup in startups)
            startup.Configure(app);

        app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapGet("/", () => Results.Redirect("/Admin"));

        return app;
    }

    /// <summary>
    /// Gets the SQLite connection string, its file under the content root
    /// </summary>
    private static string GetConnectionString(IConfiguration configuration, string contentRoot)
    {
        var builder = new SqliteConnectionStringBuilder(configuration.GetConnectionString("DefaultConnection")
            ?? "Data Source=App_Data/nop.db");
        if (builder.DataSource != ":memory:" && !Path.IsPathRooted(builder.DataSource))
            builder.DataSource = Path.Combine(contentRoot, builder.DataSource);

        return builder.ToString();
    }

    /// <summary>
    /// Creates the host's tables, fills them at first start and then installs the plug-ins
    /// </summary>
    private static async Task InitializeAsync(IServiceProvider services, PluginManager pluginManager)
    {
        services.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(HostSchemaMigration).Assembly);

        var firstStart = await HostData.SeedAsync(services);
        await pluginManager.LoadInstalledStateAsync();

        if (firstStart)
            foreach (var descriptor in pluginManager.Descriptors.Where(descriptor => !descriptor.Installed).ToList())
                await pluginManager.InstallAsync(descriptor.SystemName);
    }
}
