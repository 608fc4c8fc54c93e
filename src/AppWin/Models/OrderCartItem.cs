/*
 * One line of the order form's cart. Quantity, note and gift raise change notifications, and
 * LineTotal follows quantity and gift: a gift line costs nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppWin.Models;

public partial class OrderCartItem : ObservableObject
{
    public OrderCartItem(Product product, int quantity, string? note, bool isGift)
    {
        Product = product;
        this.quantity = quantity;
        this.note = note;
        this.isGift = isGift;
    }

    public Product Product { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private int quantity;

    [ObservableProperty]
    private string? note;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private bool isGift;

    public decimal LineTotal => IsGift ? 0m : Product.sale_price * Quantity;
}
