/*
 * Carries fields only, with no checks or logic: identifiers for the point of sale and the buyer,
 * money totals as decimal, integer codes for payment mode and invoice type, a reference USIN, and
 * the Item lines. The tests read it back from the plugin's logged request body and compare its
 * totals with its lines.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.FBR.DTOs
{
    /// <summary>
    /// The invoice posted to the fiscal service for one receipt.
    /// </summary>
    public class ObjInvoiceDTO
    {
        public string InvoiceNumber { get; set; }
        public int POSID { get; set; }
        public int USIN { get; set; }
        public DateTime DateTime { get; set; }
        public string BuyerNTN { get; set; }
        public string BuyerCNIC { get; set; }
        public string BuyerName { get; set; }
        public string BuyerPhoneNumber { get; set; }
        public decimal TotalBillAmount { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalTaxCharged { get; set; }
        public decimal TotalSaleValue { get; set; }
        public decimal Discount { get; set; }
        public decimal FurtherTax { get; set; }
        public int PaymentMode { get; set; }
        public string RefUSIN { get; set; }
        public int InvoiceType { get; set; }
        public List<Item> Items { get; set; }
    }
}
