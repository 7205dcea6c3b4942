namespace CampusErrand.App.CreateProvingOrder;

public class CreateProvingOrderRequest
{
    public int ShopId { get; set; }

    /// <summary>
    /// Ids of the chosen products (ProductOrders).
    /// </summary>
    public List<int> ProductIds { get; set; } = [];

    public string? Note { get; set; }
}
