// Stand-in for the nopCommerce host: the event publisher (the namespace the plug-in imports), written from the plug-in's calls.
namespace Nop.Core.Events;

/// <summary>
/// Publishes an event to every registered consumer of its type
/// </summary>
public partial interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}
