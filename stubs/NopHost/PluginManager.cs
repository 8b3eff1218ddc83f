// Stands in for the nopCommerce host: finds the plug-ins (Plugins/<folder>/plugin.json), loads their assemblies,
// keeps their installed state (table InstalledPlugin) and installs and uninstalls them.
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Newtonsoft.Json;
using Nop.Core.Domain.Plugins;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Plugins;

namespace NopHost;

/// <summary>
/// The host's plug-ins: their descriptors, installed state, install and uninstall
/// </summary>
public class PluginManager : IPluginService
{
    private readonly List<Assembly> _assemblies = new();

    private PluginManager(string pluginsPath)
    {
        PluginsPath = pluginsPath;
    }

    /// <summary>
    /// Gets the folder the plug-ins were loaded from
    /// </summary>
    public string PluginsPath { get; }

    /// <summary>
    /// Gets the descriptors of the loaded plug-ins
    /// </summary>
    public IList<PluginDescriptor> Descriptors { get; } = new List<PluginDescriptor>();

    /// <summary>
    /// Gets or sets the host's root service provider (set once the site is built)
    /// </summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// Reads every Plugins/&lt;folder&gt;/plugin.json and loads the plug-in's assembly
    /// </summary>
    public static PluginManager Load(string pluginsPath)
    {
        var manager = new PluginManager(pluginsPath);
        if (!Directory.Exists(pluginsPath))
            return manager;

        var folders = Directory.GetDirectories(pluginsPath);

        // a plug-in's own dependencies are looked up in the plug-in folders
        AssemblyLoadContext.Default.Resolving += (context, name) => folders
            .Select(folder => Path.Combine(folder, name.Name + ".dll"))
            .Where(File.Exists)
            .Select(context.LoadFromAssemblyPath)
            .FirstOrDefault();

        foreach (var folder in folders.OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase))
        {
            var descriptionFile = Path.Combine(folder, "plugin.json");
            if (!File.Exists(descriptionFile))
                continue;

            var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(descriptionFile));
            if (descriptor == null || string.IsNullOrEmpty(descriptor.SystemName) || string.IsNullOrEmpty(descriptor.FileName))
                continue;

            var assemblyPath = Path.Combine(folder, descriptor.FileName);
            if (!File.Exists(assemblyPath))
                continue;

            var assembly = LoadAssembly(assemblyPath);
            descriptor.AssemblyFileName = assemblyPath;
            descriptor.PluginType = GetTypes(assembly)
                .FirstOrDefault(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
            if (descriptor.PluginType == null)
                continue;

            manager.Descriptors.Add(descriptor);
            if (!manager._assemblies.Contains(assembly))
                manager._assemblies.Add(assembly);
        }

        return manager;
    }

    /// <summary>
    /// Uses the assembly when the application already has it (a test that references the plug-in), else loads it from the plug-in folder
    /// </summary>
    private static Assembly LoadAssembly(string assemblyPath)
    {
        var name = AssemblyName.GetAssemblyName(assemblyPath);
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
        if (loaded != null)
            return loaded;

        try
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name.Name));
        }
        catch (FileNotFoundException)
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyPath);
        }
    }

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(type => type != null);
        }
    }

    /// <summary>
    /// Creates one instance of every class of the plug-in assemblies that implements T (startup classes)
    /// </summary>
    public IList<T> GetInstances<T>() where T : class
    {
        return _assemblies.SelectMany(GetTypes)
            .Where(type => typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
            .Select(type => (T)Activator.CreateInstance(type))
            .ToList();
    }

    /// <summary>
    /// Reads which plug-ins are installed
    /// </summary>
    public async Task LoadInstalledStateAsync()
    {
        using var scope = ServiceProvider.CreateScope();
        var installed = await scope.ServiceProvider.GetRequiredService<IRepository<InstalledPlugin>>().GetAllAsync();
        foreach (var descriptor in Descriptors)
            descriptor.Installed = installed.Any(plugin => string.Equals(plugin.SystemName, descriptor.SystemName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets the descriptor of a plug-in by its system name, or null
    /// </summary>
    public PluginDescriptor GetDescriptor(string systemName)
    {
        return Descriptors.FirstOrDefault(descriptor => string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Installs a plug-in: its migrations up, then its own install; records it as installed
    /// </summary>
    public async Task InstallAsync(string systemName)
    {
        var descriptor = GetDescriptor(systemName) ?? throw new ArgumentException($"No plug-in '{systemName}'", nameof(systemName));
        if (descriptor.Installed)
            return;

        using var scope = ServiceProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(descriptor.PluginType.Assembly);

        var plugin = (IPlugin)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        await plugin.InstallAsync();

        await scope.ServiceProvider.GetRequiredService<IRepository<InstalledPlugin>>().InsertAsync(new InstalledPlugin
        {
            SystemName = descriptor.SystemName,
            Version = descriptor.Version,
            InstalledOnUtc = DateTime.UtcNow
        });
        descriptor.Installed = true;
    }

    /// <summary>
    /// Uninstalls a plug-in: its own uninstall, then its migrations down; records it as not installed
    /// </summary>
    public async Task UninstallAsync(string systemName)
    {
        var descriptor = GetDescriptor(systemName) ?? throw new ArgumentException($"No plug-in '{systemName}'", nameof(systemName));
        if (!descriptor.Installed)
            return;

        using var scope = ServiceProvider.CreateScope();
        var plugin = (IPlugin)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        await plugin.UninstallAsync();

        scope.ServiceProvider.GetRequiredService<IMigrationManager>().ApplyDownMigrations(descriptor.PluginType.Assembly);

        await scope.ServiceProvider.GetRequiredService<IRepository<InstalledPlugin>>()
            .DeleteAsync(plugin => plugin.SystemName == descriptor.SystemName);
        descriptor.Installed = false;
    }

    #region IPluginService

    private IEnumerable<PluginDescriptor> GetDescriptors<TPlugin>(LoadPluginsMode loadMode) where TPlugin : class, IPlugin
    {
        return Descriptors
            .Where(descriptor => typeof(TPlugin).IsAssignableFrom(descriptor.PluginType))
            .Where(descriptor => loadMode switch
            {
                LoadPluginsMode.InstalledOnly => descriptor.Installed,
                LoadPluginsMode.NotInstalledOnly => !descriptor.Installed,
                _ => true
            })
            .OrderBy(descriptor => descriptor.DisplayOrder);
    }

    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
    {
        return Task.FromResult(GetDescriptors<TPlugin>(loadMode)
            .FirstOrDefault(descriptor => string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin
    {
        return Task.FromResult<IList<PluginDescriptor>>(GetDescriptors<TPlugin>(loadMode).ToList());
    }

    #endregion
}

/// <summary>
/// A plug-in assembly as an MVC application part; its own file is the reference its views are compiled with
/// </summary>
public class PluginAssemblyPart : AssemblyPart, ICompilationReferencesProvider
{
    public PluginAssemblyPart(Assembly assembly) : base(assembly)
    {
    }

    IEnumerable<string> ICompilationReferencesProvider.GetReferencePaths()
    {
        return new[] { Assembly.Location };
    }
}
