// Stand-in for the nopCommerce host: event consumers, written from the plug-in's calls.
namespace Nop.Services.Events;

/// <summary>
/// Handles events of type T published by the host
/// </summary>
public partial interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}
