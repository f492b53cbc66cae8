namespace WebApplication6.Shop.Domain;

/// <summary>
/// One per-unit price line shown on a product, e.g. ("قیمت هر عدد برای مصرف‌کننده", 12500).
/// </summary>
public record UnitPriceLine(string Label, decimal Price);

/// <summary>
/// Per-unit prices (for consumers and for sellers) and how a product shows them.
/// </summary>
public static class UnitPrices
{
    /// <summary>
    /// Zero, negative or missing prices are stored as null.
    /// </summary>
    public static decimal? Normalize(decimal? price) => price is > 0 ? price : null;

    /// <summary>
    /// An undefined enum value (e.g. a posted 7) becomes None.
    /// </summary>
    public static UnitPriceDisplay Normalize(UnitPriceDisplay display)
        => Enum.IsDefined(display) ? display : UnitPriceDisplay.None;

    /// <summary>
    /// The Persian label the Excel export writes; ProductExcelService reads the same words back.
    /// </summary>
    public static string DisplayLabel(UnitPriceDisplay display) => display switch
    {
        UnitPriceDisplay.Consumer => "مصرف‌کننده",
        UnitPriceDisplay.Seller => "فروشنده",
        UnitPriceDisplay.Both => "هر دو",
        _ => "هیچ‌کدام",
    };

    /// <summary>
    /// The lines to show for the display mode; a line whose price is unset is left out.
    /// </summary>
    public static IReadOnlyList<UnitPriceLine> Lines(UnitPriceDisplay display, decimal? consumer, decimal? seller)
    {
        var lines = new List<UnitPriceLine>(2);
        if ((display is UnitPriceDisplay.Consumer or UnitPriceDisplay.Both) && Normalize(consumer) is { } c)
            lines.Add(new UnitPriceLine("قیمت هر عدد برای مصرف‌کننده", c));
        if ((display is UnitPriceDisplay.Seller or UnitPriceDisplay.Both) && Normalize(seller) is { } s)
            lines.Add(new UnitPriceLine("قیمت هر عدد برای فروشنده", s));
        return lines;
    }

    /// <summary>
    /// How much lower the seller price is than the consumer price, in whole percent: 20000 and
    /// 15000 give 25. Zero when either is unset or the seller price is not lower.
    /// </summary>
    public static int DiscountPercent(decimal? consumer, decimal? seller)
    {
        if (consumer is not > 0 || seller is not > 0 || seller >= consumer) return 0;
        return (int)Math.Round((consumer.Value - seller.Value) * 100m / consumer.Value, MidpointRounding.AwayFromZero);
    }
}
