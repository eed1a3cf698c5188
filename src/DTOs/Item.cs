/*
 * Carries one invoice line's code, name, quantity, amounts, tax, discount, type and reference as
 * settable properties. It has no logic or checks, so every value, including a null string, is kept
 * exactly as given.
 */
namespace LormeDor.Plugin.Front.FBR.DTOs
{
    /// <summary>
    /// One invoice line: an order item or one of its modifiers.
    /// </summary>
    public class Item
    {
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public decimal Quantity { get; set; }
        public string PCTCode { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal SaleValue { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxCharged { get; set; }
        public decimal Discount { get; set; }
        public decimal FurtherTax { get; set; }
        public int InvoiceType { get; set; }
        public string RefUSIN { get; set; }
    }
}
