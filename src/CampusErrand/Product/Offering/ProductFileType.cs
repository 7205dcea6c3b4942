namespace CampusErrand.Product.Offering;

/// <summary>
/// A product file upload; Swagger shows it as a binary string.
/// </summary>
public class ProductFileType
{
}
