/*
 * Groups the products released under one suite version, with lookup by product name.
 */
namespace MELVINIX.Updates.Interfaces {
    public interface IProductSuit {
        Version Version { get; }
        List<IProduct> Products { get; }
        IProduct GetProduct(string productName);
    }
}
