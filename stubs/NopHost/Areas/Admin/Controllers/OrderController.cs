// Stands in for the nopCommerce host: the admin order pages (list, edit with the widget zones) and the order
// processing nopCommerce does (place, mark paid, ship, deliver, complete, cancel, refund) as JSON endpoints.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;

namespace NopHost.Areas.Admin.Controllers;

/// <summary>
/// The order page's data
/// </summary>
public record OrderPageModel(Order Order, IList<OrderItem> Items, IList<OrderNote> Notes, OrderModel OrderModel);

/// <summary>
/// The optional body of POST /Admin/Order/Refund/{id}: no amount refunds the rest of the order
/// </summary>
public class RefundRequest
{
    public decimal? Amount { get; set; }
}

/// <summary>
/// Unlike nopCommerce's order controller, no action here checks the current customer's permissions.
/// </summary>
public class OrderController : BaseAdminController
{
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly OrderPlacementService _orderPlacementService;

    public OrderController(IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        OrderPlacementService orderPlacementService)
    {
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _orderPlacementService = orderPlacementService;
    }

    private async Task<object> GetDetailsAsync(Order order)
    {
        return new
        {
            order,
            items = await _orderService.GetOrderItemsAsync(order.Id),
            notes = (await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).OrderBy(note => note.Id)
        };
    }

    /// <summary>
    /// Runs an order processing step on an existing order and answers the order's details, or 404/400
    /// </summary>
    private async Task<IActionResult> ProcessAsync(int id, Func<Order, Task> step)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound(new { error = $"No order {id}" });

        try
        {
            await step(order);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return BadRequest(new { error = exception.Message });
        }

        return Json(await GetDetailsAsync(await _orderService.GetOrderByIdAsync(id)));
    }

    public async Task<IActionResult> List()
    {
        return View(await _orderService.SearchOrdersAsync());
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return RedirectToAction("List");

        return View(new OrderPageModel(order,
            await _orderService.GetOrderItemsAsync(order.Id),
            (await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).OrderBy(note => note.Id).ToList(),
            new OrderModel { Id = order.Id }));
    }

    [HttpGet]
    public async Task<IActionResult> Details(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound(new { error = $"No order {id}" });

        return Json(await GetDetailsAsync(order));
    }

    [HttpPost]
    public async Task<IActionResult> Place([FromBody] PlaceOrderRequest request)
    {
        try
        {
            var order = await _orderPlacementService.PlaceOrderAsync(request);
            return Json(await GetDetailsAsync(await _orderService.GetOrderByIdAsync(order.Id)));
        }
        catch (ArgumentException exception)
        {
            return BadRequest(new { error = exception.Message });
        }
    }

    /// <summary>
    /// In nopCommerce these steps run from buttons on the order edit page, which redirect back to
    /// it; here each step is its own POST action that answers the order's details as JSON.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> MarkAsPaid(int id) =>
        ProcessAsync(id, order => _orderProcessingService.MarkOrderAsPaidAsync(order));

    [HttpPost]
    public Task<IActionResult> Ship(int id) =>
        ProcessAsync(id, order => _orderProcessingService.ShipAsync(order.Id));

    [HttpPost]
    public Task<IActionResult> Deliver(int id) =>
        ProcessAsync(id, order => _orderProcessingService.DeliverAsync(order.Id));

    [HttpPost]
    public Task<IActionResult> Complete(int id) =>
        ProcessAsync(id, order => _orderProcessingService.CompleteAsync(order.Id));

    [HttpPost]
    public Task<IActionResult> Cancel(int id) =>
        ProcessAsync(id, order => _orderProcessingService.CancelOrderAsync(order, true));

    [HttpPost]
    public async Task<IActionResult> Refund(int id, [FromQuery] decimal? amount = null)
    {
        // the amount comes from the query or a JSON body { "amount": ... }
        var body = await new StreamReader(Request.Body).ReadToEndAsync();
        if (amount == null && !string.IsNullOrWhiteSpace(body))
            amount = JsonSerializer.Deserialize<RefundRequest>(body, JsonSerializerOptions.Web)?.Amount;

        return await ProcessAsync(id, order => amount is > 0m
            ? _orderProcessingService.PartiallyRefundOfflineAsync(order, amount.Value)
            : _orderProcessingService.RefundOfflineAsync(order));
    }
}
