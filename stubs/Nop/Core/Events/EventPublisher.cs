// Stand-in for the nopCommerce host: the event publisher, handing an event to every consumer registered in the current scope.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Core.Events;

/// <summary>
/// Resolves every IConsumer&lt;TEvent&gt; of the scope and awaits each in turn; a consumer's error is logged and the others still run
/// </summary>
public partial class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                try
                {
                    var logger = _serviceProvider.GetService<ILogger>();
                    if (logger != null)
                        await logger.ErrorAsync($"{consumer.GetType().Name} failed to handle {typeof(TEvent).Name}: {exception.Message}", exception);
                    else
                        Console.Error.WriteLine(exception);
                }
                catch
                {
                    // a failing log must not stop the other consumers
                }
            }
        }
    }
}
