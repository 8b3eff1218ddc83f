// Stand-in for the nopCommerce host: the service locator (EngineContext.Current), written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// Resolves services from the host's container
/// </summary>
public partial interface IEngine
{
    /// <summary>
    /// Gets or sets the host's root service provider
    /// </summary>
    IServiceProvider ServiceProvider { get; set; }

    T Resolve<T>();

    object Resolve(Type type);
}

/// <summary>
/// Resolves from the current HTTP request's scope when there is one, else from the root provider
/// </summary>
public partial class NopEngine : IEngine
{
    public IServiceProvider ServiceProvider { get; set; }

    protected IServiceProvider GetServiceProvider()
    {
        if (ServiceProvider == null)
            throw new InvalidOperationException("The host has not set the engine's service provider");

        var accessor = ServiceProvider.GetService<IHttpContextAccessor>();
        return accessor?.HttpContext?.RequestServices ?? ServiceProvider;
    }

    public T Resolve<T>() => (T)Resolve(typeof(T));

    public object Resolve(Type type) => GetServiceProvider().GetService(type);
}

/// <summary>
/// Gives access to the singleton engine
/// </summary>
public static partial class EngineContext
{
    private static IEngine _engine;

    /// <summary>
    /// Gets the engine; the host sets its ServiceProvider once the container is built
    /// </summary>
    public static IEngine Current
    {
        get
        {
            if (_engine == null)
                Interlocked.CompareExchange(ref _engine, new NopEngine(), null);

            return _engine;
        }
    }

    /// <summary>
    /// Replaces the engine
    /// </summary>
    public static void Replace(IEngine engine) => _engine = engine;
}
