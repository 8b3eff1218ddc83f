// Stands in for the nopCommerce host: placing an order as the checkout does (customer, addresses, items, totals,
// taxes by rate, gift card) and publishing OrderPlacedEvent.
using System.Globalization;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace NopHost;

public class PlaceOrderCustomer
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Company { get; set; }
    public string VatNumber { get; set; }
}

public class PlaceOrderAddress
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    /// <summary>Two-letter ISO code of the country</summary>
    public string CountryCode { get; set; }
    public string City { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string PhoneNumber { get; set; }
}

public class PlaceOrderItem
{
    public int? ProductId { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public int Quantity { get; set; } = 1;
    public decimal UnitPriceInclTax { get; set; }
    /// <summary>The price without VAT; when missing it is taken from UnitPriceInclTax and VatRate</summary>
    public decimal? UnitPriceExclTax { get; set; }
    /// <summary>The VAT rate in percent (25 = 25 %)</summary>
    public decimal? VatRate { get; set; }
}

/// <summary>
/// The JSON body of POST /Admin/Order/Place
/// </summary>
public class PlaceOrderRequest
{
    public int StoreId { get; set; } = 1;
    public PlaceOrderCustomer Customer { get; set; }
    public PlaceOrderAddress BillingAddress { get; set; }
    /// <summary>Null when the order needs no shipping</summary>
    public PlaceOrderAddress ShippingAddress { get; set; }
    public List<PlaceOrderItem> Items { get; set; } = new();
    public decimal ShippingInclTax { get; set; }
    /// <summary>When missing, the same as ShippingInclTax (no VAT)</summary>
    public decimal? ShippingExclTax { get; set; }
    public string ShippingMethod { get; set; }
    public decimal PaymentFeeInclTax { get; set; }
    /// <summary>When missing, the same as PaymentFeeInclTax (no VAT)</summary>
    public decimal? PaymentFeeExclTax { get; set; }
    public decimal GiftCardAmount { get; set; }
    public string PaymentMethodSystemName { get; set; } = "Payments.CheckMoneyOrder";
    /// <summary>When missing, the primary store currency</summary>
    public string CurrencyCode { get; set; }
    public int? LanguageId { get; set; }
}

/// <summary>
/// Places orders
/// </summary>
public class OrderPlacementService
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Country> _countryRepository;
    private readonly IRepository<Currency> _currencyRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Language> _languageRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IGiftCardService _giftCardService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;

    public OrderPlacementService(IEventPublisher eventPublisher,
        IRepository<Address> addressRepository,
        IRepository<Country> countryRepository,
        IRepository<Currency> currencyRepository,
        IRepository<Customer> customerRepository,
        IRepository<Language> languageRepository,
        IRepository<Product> productRepository,
        IGiftCardService giftCardService,
        IOrderService orderService,
        ISettingService settingService)
    {
        _eventPublisher = eventPublisher;
        _addressRepository = addressRepository;
        _countryRepository = countryRepository;
        _currencyRepository = currencyRepository;
        _customerRepository = customerRepository;
        _languageRepository = languageRepository;
        _productRepository = productRepository;
        _giftCardService = giftCardService;
        _orderService = orderService;
        _settingService = settingService;
    }

    /// <summary>
    /// Gets the VAT rate in percent that turns the price without VAT into the price with VAT
    /// </summary>
    private static decimal GetRate(decimal inclTax, decimal exclTax) =>
        exclTax == 0m ? 0m : Math.Round((inclTax / exclTax - 1m) * 100m, 2);

    private static void AddTax(SortedDictionary<decimal, decimal> taxRates, decimal rate, decimal tax)
    {
        if (rate <= 0m || tax <= 0m)
            return;

        taxRates[rate] = taxRates.GetValueOrDefault(rate) + tax;
    }

    private async Task<Address> InsertAddressAsync(PlaceOrderAddress model, PlaceOrderCustomer customer)
    {
        if (model == null)
            return null;

        var countryCode = model.CountryCode?.ToUpperInvariant();
        var country = string.IsNullOrEmpty(countryCode)
            ? null
            : (await _countryRepository.GetAllAsync(query => query.Where(c => c.TwoLetterIsoCode == countryCode)))
                .FirstOrDefault() ?? throw new ArgumentException($"Unknown country '{model.CountryCode}'");

        var address = new Address
        {
            FirstName = model.FirstName ?? customer?.FirstName,
            LastName = model.LastName ?? customer?.LastName,
            Email = model.Email ?? customer?.Email,
            Company = model.Company ?? customer?.Company,
            CountryId = country?.Id,
            City = model.City,
            Address1 = model.Address1,
            Address2 = model.Address2,
            ZipPostalCode = model.ZipPostalCode,
            PhoneNumber = model.PhoneNumber,
            CreatedOnUtc = DateTime.UtcNow
        };
        await _addressRepository.InsertAsync(address);

        return address;
    }

    private async Task<Product> GetProductAsync(PlaceOrderItem item)
    {
        if (item.ProductId is > 0)
            return await _productRepository.GetByIdAsync(item.ProductId) ?? throw new ArgumentException($"Unknown product {item.ProductId}");

        if (!string.IsNullOrEmpty(item.Sku))
        {
            var product = (await _productRepository.GetAllAsync(query => query.Where(p => p.Sku == item.Sku && !p.Deleted)))
                .FirstOrDefault();
            if (product != null)
                return product;
        }

        // a product the shop does not have yet is created, as an admin would
        var newProduct = new Product
        {
            Name = item.Name ?? item.Sku ?? "Product",
            ShortDescription = item.Name,
            Sku = item.Sku,
            Price = item.UnitPriceInclTax,
            Published = true
        };
        await _productRepository.InsertAsync(newProduct);

        return newProduct;
    }

    /// <summary>
    /// Places an order: status pending, payment pending; publishes OrderPlacedEvent
    /// </summary>
    public async Task<Order> PlaceOrderAsync(PlaceOrderRequest request)
    {
        // nopCommerce's order processing places an order from the customer's shopping cart and
        // processes its payment. This stub takes the lines, prices and totals from the request and
        // processes no payment, so the payment status stays pending.
        if (request?.Customer == null || string.IsNullOrEmpty(request.Customer.Email))
            throw new ArgumentException("The customer's e-mail is required");
        if (request.BillingAddress == null)
            throw new ArgumentException("The billing address is required");
        if (request.Items == null || !request.Items.Any())
            throw new ArgumentException("The order has no items");

        var email = request.Customer.Email;
        var customer = (await _customerRepository.GetAllAsync(query => query.Where(c => c.Email == email && !c.Deleted)))
            .FirstOrDefault();
        if (customer == null)
        {
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Username = request.Customer.Email,
                Email = request.Customer.Email,
                FirstName = request.Customer.FirstName,
                LastName = request.Customer.LastName,
                Active = true,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _customerRepository.InsertAsync(customer);
        }

        var billingAddress = await InsertAddressAsync(request.BillingAddress, request.Customer);
        var shippingAddress = await InsertAddressAsync(request.ShippingAddress, request.Customer);

        var currency = string.IsNullOrEmpty(request.CurrencyCode)
            ? await _currencyRepository.GetByIdAsync((await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId)
            : (await _currencyRepository.GetAllAsync(query => query.Where(c => c.CurrencyCode == request.CurrencyCode)))
                .FirstOrDefault() ?? throw new ArgumentException($"Unknown currency '{request.CurrencyCode}'");
        var languageId = request.LanguageId ?? (await _languageRepository.GetAllAsync(query => query.OrderBy(language => language.DisplayOrder)))
            .FirstOrDefault()?.Id ?? 0;

        // lines and taxes by rate
        var taxRates = new SortedDictionary<decimal, decimal>();
        var lines = new List<(Product Product, OrderItem Item)>();
        foreach (var item in request.Items)
        {
            var unitPriceExclTax = item.UnitPriceExclTax
                ?? Math.Round(item.UnitPriceInclTax / (1m + (item.VatRate ?? 0m) / 100m), 4);
            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                Quantity = item.Quantity,
                UnitPriceInclTax = item.UnitPriceInclTax,
                UnitPriceExclTax = unitPriceExclTax,
                PriceInclTax = item.UnitPriceInclTax * item.Quantity,
                PriceExclTax = unitPriceExclTax * item.Quantity,
                AttributeDescription = string.Empty,
                AttributesXml = string.Empty
            };
            AddTax(taxRates, item.VatRate ?? GetRate(orderItem.UnitPriceInclTax, orderItem.UnitPriceExclTax),
                orderItem.PriceInclTax - orderItem.PriceExclTax);
            lines.Add((await GetProductAsync(item), orderItem));
        }

        var shippingExclTax = request.ShippingExclTax ?? request.ShippingInclTax;
        AddTax(taxRates, GetRate(request.ShippingInclTax, shippingExclTax), request.ShippingInclTax - shippingExclTax);
        var paymentFeeExclTax = request.PaymentFeeExclTax ?? request.PaymentFeeInclTax;
        AddTax(taxRates, GetRate(request.PaymentFeeInclTax, paymentFeeExclTax), request.PaymentFeeInclTax - paymentFeeExclTax);

        var subtotalInclTax = lines.Sum(line => line.Item.PriceInclTax);
        var subtotalExclTax = lines.Sum(line => line.Item.PriceExclTax);
        var totalBeforeGiftCard = subtotalInclTax + request.ShippingInclTax + request.PaymentFeeInclTax;
        var giftCardAmount = Math.Min(Math.Max(request.GiftCardAmount, 0m), totalBeforeGiftCard);

        var order = new Order
        {
            OrderGuid = Guid.NewGuid(),
            StoreId = request.StoreId,
            CustomerId = customer.Id,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress?.Id,
            PickupInStore = false,
            OrderStatus = OrderStatus.Pending,
            ShippingStatus = shippingAddress != null ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            PaymentStatus = PaymentStatus.Pending,
            PaymentMethodSystemName = request.PaymentMethodSystemName,
            CustomerCurrencyCode = currency?.CurrencyCode,
            CurrencyRate = currency?.Rate ?? 1m,
            VatNumber = request.Customer.VatNumber,
            OrderSubtotalInclTax = subtotalInclTax,
            OrderSubtotalExclTax = subtotalExclTax,
            OrderShippingInclTax = request.ShippingInclTax,
            OrderShippingExclTax = shippingExclTax,
            PaymentMethodAdditionalFeeInclTax = request.PaymentFeeInclTax,
            PaymentMethodAdditionalFeeExclTax = paymentFeeExclTax,
            TaxRates = string.Concat(taxRates.Select(rate =>
                $"{rate.Key.ToString("0.0000", CultureInfo.InvariantCulture)}:{rate.Value.ToString("0.0000", CultureInfo.InvariantCulture)};")),
            OrderTax = taxRates.Values.Sum(),
            OrderTotal = totalBeforeGiftCard - giftCardAmount,
            CheckoutAttributeDescription = string.Empty,
            CustomerLanguageId = languageId,
            ShippingMethod = request.ShippingMethod ?? (shippingAddress != null ? "Ground" : null),
            CreatedOnUtc = DateTime.UtcNow
        };
        // After inserting an order, nopCommerce generates and saves its custom order number. This
        // stub leaves CustomOrderNumber unset.
        await _orderService.InsertOrderAsync(order);

        foreach (var (product, item) in lines)
        {
            item.OrderId = order.Id;
            item.ProductId = product.Id;
            await _orderService.InsertOrderItemAsync(item);
        }

        if (giftCardAmount > 0m)
        {
            // nopCommerce draws on existing gift cards whose coupon codes the customer applied, up
            // to their remaining amounts. This stub instead creates a new activated card worth
            // exactly the amount used and records that single use against the order.
            var giftCard = new GiftCard
            {
                Amount = giftCardAmount,
                IsGiftCardActivated = true,
                GiftCardCouponCode = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant(),
                CreatedOnUtc = DateTime.UtcNow
            };
            await _giftCardService.InsertGiftCardAsync(giftCard);
            await _giftCardService.InsertGiftCardUsageHistoryAsync(new GiftCardUsageHistory
            {
                GiftCardId = giftCard.Id,
                UsedWithOrderId = order.Id,
                UsedValue = giftCardAmount,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        await _orderService.AddOrderNoteAsync(order, "Order placed");

        // nopCommerce also queues the order-placed e-mail notifications while placing an order.
        // This stub queues none itself; it only adds the note and publishes the event.
        await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

        return order;
    }
}
