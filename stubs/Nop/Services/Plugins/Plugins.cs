// Stand-in for the nopCommerce host: plug-in contracts, descriptors and the plug-in service, written from the plug-in's calls.
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins;

/// <summary>
/// A plug-in
/// </summary>
public partial interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }

    /// <summary>
    /// Gets the URL of the plug-in's configuration page, or null
    /// </summary>
    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();
}

/// <summary>
/// Base of plug-in classes
/// </summary>
public abstract partial class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;
}

/// <summary>
/// Which plug-ins to load
/// </summary>
public enum LoadPluginsMode
{
    InstalledOnly = 0,
    All = 10,
    NotInstalledOnly = 20
}

/// <summary>
/// What the host knows of a plug-in (from its plugin.json and its assembly)
/// </summary>
public partial class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Group { get; set; }
    public string Version { get; set; }
    public string Author { get; set; }
    public int DisplayOrder { get; set; }
    public string FileName { get; set; }
    public bool Installed { get; set; }
    public string AssemblyFileName { get; set; }
    public string Description { get; set; }
    public IList<string> SupportedVersions { get; set; } = new List<string>();

    /// <summary>
    /// Gets or sets the plug-in class
    /// </summary>
    public Type PluginType { get; set; }

    /// <summary>
    /// Resolves the plug-in class from the container and gives it this descriptor
    /// </summary>
    public T Instance<T>() where T : class, IPlugin
    {
        if (PluginType == null)
            return null;

        if (EngineContext.Current.Resolve(PluginType) is not T instance)
            return null;

        instance.PluginDescriptor = this;
        return instance;
    }
}

/// <summary>
/// Finds plug-ins
/// </summary>
public partial interface IPluginService
{
    /// <summary>
    /// Gets the descriptor of a plug-in whose class is a TPlugin, or null
    /// </summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

    /// <summary>
    /// Gets the descriptors of the plug-ins whose class is a TPlugin
    /// </summary>
    Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin;
}
