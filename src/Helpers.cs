/*
 * Builds the fiscal-invoice block printed after a cash cheque. MakeQr first calls PostData, which
 * sends a GET to the configured endpoint as a check. On OK or Continue, PostData calls
 * GetInvoiceNumber, which turns the order's non-deleted items and modifiers into invoice lines
 * with discount and tax figures, posts them as JSON, and reads back the invoice number.
 * GetInvoiceNumber also starts attaching that number to the order. MakeQr then loads the
 * configurable text lines from ChequeContent.json, writing defaults on first use, and lays out
 * text, the number, a QR code of it and a page cut. The two static fields keep the last values and
 * are overwritten on every call.
 */
using LormeDor.Plugin.Front.FBR.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Framework.Common.Print.Tags.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using LormeDor.Plugin.Front.FBR.Properties;
using System.IO;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Exceptions;
using System.Threading.Tasks;

namespace LormeDor.Plugin.Front.FBR
{
    public static class Helpers
    {
        /// <summary>
        /// Last number returned through PostData; it is written only there.
        /// </summary>
        private static string invoiceNumber;
        /// <summary>
        /// Set by CreateChequeDTOAndSerializeToJson; if reading the file fails it keeps its
        /// previous value, and on a first call that leaves it null so MakeQr throws and returns
        /// null.
        /// </summary>
        private static ChequeDTO chequeDTO;

        /// <summary>
        /// The returned elements come in a fixed order: optional header from qrText, the "before"
        /// lines, the invoice number as text, a QR code of the same number, the "after" lines, then
        /// a page cut. Any exception is logged and yields null.
        /// </summary>
        public static XElement[] MakeQr(IOrder order, string qrText)
        {
            try
            {
                // The network round trips run here, before any layout, so printing waits on both
                // requests.
                var invoiceInfoText = PostData(order);
                var qrTag = new List<XElement>();

                // qrTextSize chooses font 0, 1 or 2 for the header; any other value shows an
                // on-screen notification and drops the header, but layout continues.
                switch (AppSettings.Default.qrTextSize)
                {
                    case 0:
                        qrTag.Add(new Center(new F0(qrText)));
                        break;
                    case 1:
                        qrTag.Add(new Center(new F1(qrText)));
                        break;
                    case 2:
                        qrTag.Add(new Center(new F2(qrText)));
                        break;
                    default:
                        PluginContext.Operations.AddNotificationMessage(
                            "The font size in the configuration must be 0, 1 or 2. Check the configuration file",
                            "LeadER");
                        break;
                }

                // The file is read again on every call, so edits to ChequeContent.json apply to
                // the next print without a restart.
                CreateChequeDTOAndSerializeToJson();
                qrTag.AddRange(MakeTextLinesQr(chequeDTO.ChequeLinesBefore)); // формируем текстовые строки до QR в чек для печати
                qrTag.Add(new Center(new F0(invoiceInfoText)));
                qrTag.Add(new QRCode(invoiceInfoText));
                qrTag.AddRange(MakeTextLinesQr(chequeDTO.ChequeLinesAfter));  // формируем текстовые строки после QR в чек для печати
                qrTag.Add(new Pagecut());

                PluginContext.Log.Info("QR code " + invoiceInfoText + " generated successfully");

                return qrTag.ToArray();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("Error in MakeQr {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// The GET acts as an availability check: only OK or Continue lead to an invoice request,
        /// any other status returns null, and an exception is logged and returns null. A null Token
        /// setting is sent as an empty bearer value. Both calls block on Result.
        /// </summary>
        public static string PostData(IOrder order)
        {
            try
            {
                PluginContext.Log.Info("PostData");
                var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AppSettings.Default.Token ?? "");

                var responseGet = client.GetAsync(AppSettings.Default.urlEndPoint + "/api/IMSFiscal/Get").Result;
                if (responseGet.StatusCode == HttpStatusCode.OK ||
                    responseGet.StatusCode == HttpStatusCode.Continue)
                {
                    invoiceNumber = GetInvoiceNumber(order);
                    return invoiceNumber;
                }

                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(string.Format("Error {0}", e));
                return null;
            }
        }

        /// <summary>
        /// Returns the invoice number from the service, or null if anything throws. It starts
        /// SaveInvoiceExternalDataAsync and returns without waiting for it.
        /// </summary>
        public static string GetInvoiceNumber(IOrder order)
        {
            try
            {
                var items = new List<Item>();
                var discounts = PluginContext.Operations.GetOrderAppliedDiscounts(order);
                Dictionary<Guid, decimal> discountSumByItemId = new Dictionary<Guid, decimal>();
                // A failure while grouping is swallowed and leaves the dictionary empty, so every
                // line then gets zero discount.
                try
                {
                    if (discounts != null && discounts.Count > 0)
                    {
                        // Sums each item's share over all applied discounts. Example: discount A
                        // gives item X 10 and discount B gives X 5 and Y 3, which yields {X: 15,
                        // Y: 3}.
                        discountSumByItemId = discounts
                                     .SelectMany(x =>
                                         x.DiscountSumByOrderItemId.Select(d => new { DiscountItemId = d.Key, Sum = d.Value }))
                                     .GroupBy(x => x.DiscountItemId)
                                     .Select(g => new
                                     {
                                         DiscountItemId = g.Key,
                                         Sum = g.Sum(x => x.Sum)
                                     })
                                     .ToDictionary(s => s.DiscountItemId, s => s.Sum);
                    }

                }
                catch (Exception)
                {

                }

                // The check-level total that becomes the invoice's Discount, separate from the
                // per-line values.
                var DiscountSum = discounts.Sum(x => x.DiscountSum);

                // Deleted items are skipped. Each remaining root item is cast to
                // IOrderProductItem, and any other kind throws, so the whole call returns null.
                foreach (IOrderRootItem item in order.Items.Where(x => !x.Deleted))
                {
                    Item newItem = new Item()
                    {
                        Discount = discountSumByItemId.TryGetValue(item.Id, out var itemDiscount) ? itemDiscount : 0
                    };

                    var product = (IOrderProductItem)item;
                    newItem.ItemCode = product.Id.ToString();
                    newItem.ItemName = product.Product.Name;
                    newItem.Quantity = product.Amount;
                    newItem.PCTCode = "11001010";

                    // ResultSum is the amount after discount; the invoice's TotalBillAmount is the
                    // sum of these.
                    newItem.TotalAmount = product.ResultSum;


                    // Prices exclude VAT here: SaleValue is Cost minus the line discount, and tax
                    // is taken on SaleValue or on Cost. Example: Cost 1000, discount 100, 16%
                    // gives SaleValue 900, and tax 144 normally or 160 when
                    // CalculateTaxBeforeDiscount is set.
                    if (!AppSettings.Default.PriceIncludesVAT)
                    {
                        newItem.SaleValue = product.Cost - newItem.Discount;
                        // A null or zero TaxPercent counts as untaxed, giving rate 0 and tax 0.
                        if (product.TaxPercent != null && product.TaxPercent != 0)
                        {
                            newItem.TaxRate = product.TaxPercent.Value;

                            if (!AppSettings.Default.CalculateTaxBeforeDiscount)
                            {
                                newItem.TaxCharged = Math.Round(newItem.SaleValue / 100 * product.TaxPercent.Value, 2);
                            }
                            else
                            {
                                newItem.TaxCharged = Math.Round(product.Cost / 100 * product.TaxPercent.Value, 2);
                            }
                        }
                        else
                        {
                            newItem.TaxRate = 0;
                            newItem.TaxCharged = 0;
                        }
                    }
                    else
                    {
                        // Prices include VAT here, so tax is extracted from the gross amount.
                        // Example: ResultSum 1160 at 16% gives 1160*16/116 = 160 and SaleValue
                        // 1000. With CalculateTaxBeforeDiscount, Cost is used as the gross amount
                        // instead.
                        if (product.TaxPercent != null && product.TaxPercent != 0)
                        {
                            newItem.TaxRate = product.TaxPercent.Value;

                            if (!AppSettings.Default.CalculateTaxBeforeDiscount)
                            {
                                newItem.TaxCharged = Math.Round((product.ResultSum * product.TaxPercent.Value) / (100 + product.TaxPercent.Value), 2);
                            }
                            else
                            {
                                newItem.TaxCharged = Math.Round((product.Cost * product.TaxPercent.Value) / (100 + product.TaxPercent.Value), 2);
                            }
                        }
                        else
                        {
                            newItem.TaxRate = 0;
                            newItem.TaxCharged = 0;
                        }
                        // SaleValue is set after the tax so it is net of the tax just computed.
                        newItem.SaleValue = product.ResultSum - newItem.TaxCharged;
                    }

                    newItem.FurtherTax = 0;
                    newItem.InvoiceType = 1;
                    newItem.RefUSIN = null;
                    items.Add(newItem);

                    // Each modifier becomes its own line, with its own discount.
                    foreach (var modifier in product.AssignedModifiers.Where(x => !x.Deleted))
                    {
                        // Modifier lines repeat the item's tax rules exactly; their discount is
                        // looked up by the modifier's own id in the same dictionary.
                        Item newMod = new Item()
                        {
                            Discount = discountSumByItemId.TryGetValue(modifier.Id, out var modDiscount) ? modDiscount : 0
                        };

                        newMod.ItemCode = modifier.Id.ToString();
                        newMod.ItemName = modifier.Product.Name;
                        newMod.Quantity = modifier.Amount;
                        newMod.PCTCode = "11001010";
                        newMod.TotalAmount = modifier.ResultSum;

                        if (!AppSettings.Default.PriceIncludesVAT)
                        {
                            newMod.SaleValue = modifier.Cost - newMod.Discount;
                            if (modifier.TaxPercent != null && modifier.TaxPercent != 0)
                            {
                                newMod.TaxRate = modifier.TaxPercent.Value;

                                if (!AppSettings.Default.CalculateTaxBeforeDiscount)
                                {
                                    newMod.TaxCharged = Math.Round(newMod.SaleValue / 100 * modifier.TaxPercent.Value, 2);
                                }
                                else
                                {
                                    newMod.TaxCharged = Math.Round(modifier.Cost / 100 * modifier.TaxPercent.Value, 2);
                                }
                            }
                            else
                            {
                                newMod.TaxRate = 0;
                                newMod.TaxCharged = 0;
                            }
                        }
                        else
                        {
                            if (modifier.TaxPercent != null && modifier.TaxPercent != 0)
                            {
                                newMod.TaxRate = modifier.TaxPercent.Value;

                                if (!AppSettings.Default.CalculateTaxBeforeDiscount)
                                {
                                    newMod.TaxCharged = Math.Round((modifier.ResultSum * modifier.TaxPercent.Value) / (100 + modifier.TaxPercent.Value), 2);
                                }
                                else
                                {
                                    newMod.TaxCharged = Math.Round((modifier.Cost * modifier.TaxPercent.Value) / (100 + modifier.TaxPercent.Value), 2);
                                }
                            }
                            else
                            {
                                newMod.TaxRate = 0;
                                newMod.TaxCharged = 0;
                            }
                            newMod.SaleValue = modifier.ResultSum - newMod.TaxCharged;
                        }

                        newMod.FurtherTax = 0;
                        newMod.InvoiceType = 1;
                        newMod.RefUSIN = null;
                        items.Add(newMod);
                    }
                }

                // InvoiceNumber is sent empty because the service's response supplies it. USIN is
                // the order number and DateTime is local time. With VAT-inclusive prices
                // TotalSaleValue sums the line SaleValues; otherwise it is total amount minus
                // total tax.
                var invoiceObj = new ObjInvoiceDTO
                {
                    InvoiceNumber = string.Empty,
                    POSID = AppSettings.Default.POSID,
                    USIN = order.Number,
                    DateTime = DateTime.Now,
                    BuyerNTN = AppSettings.Default.BuyerNTN,
                    BuyerCNIC = AppSettings.Default.BuyerCNIC,
                    BuyerName = AppSettings.Default.BuyerName,
                    BuyerPhoneNumber = AppSettings.Default.BuyerPhoneNumber,
                    TotalBillAmount = items.Sum(i => i.TotalAmount), // Сумма, которая уже со скидкой
                    TotalQuantity = items.Sum(i => i.Quantity), // Суммарное количество
                    TotalTaxCharged = items.Sum(i => i.TaxCharged), // Сумма налога
                    TotalSaleValue = AppSettings.Default.PriceIncludesVAT ? items.Sum(i => i.SaleValue) : items.Sum(i => i.TotalAmount) - items.Sum(i => i.TaxCharged), // Стоимость продажи без налога
                    Discount = DiscountSum, // Размер скидки на чек
                    FurtherTax = 0,
                    PaymentMode = 1,
                    RefUSIN = null,
                    InvoiceType = 1,
                    Items = items
                };

                #region debug logging to see order prices from iiko
                // Logs the full request body, including the buyer settings, before sending.
                PluginContext.Log.Info("Request body " + JsonConvert.SerializeObject(invoiceObj));
                PluginContext.Log.Info(String.Format("Order prices from iiko\n" +
                    "ResultSum: {0}\t" +
                    "FullSum: {1}",
                    order.ResultSum,
                    order.FullSum));
                #endregion debug logging to see order prices from iiko

                var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AppSettings.Default.Token ?? "");
                var content = new StringContent(JsonConvert.SerializeObject(invoiceObj), System.Text.Encoding.UTF8, "application/json");
                // Blocks until the response arrives. The body is parsed whatever the status code,
                // and any failure in reading or parsing lands in the catch and yields null.
                var response =
                    client.PostAsync(
                            AppSettings.Default.urlEndPoint + "/api/IMSFiscal/GetInvoiceNumberByModel", content)
                        .Result;

                PluginContext.Log.Info("Response:\n" + response.Content.ReadAsStringAsync().Result);
                PluginContext.Log.Info(String.Format("Order prices from iiko\n" +
                    "ResultSum: {0}\t" +
                    "FullSum: {1}",
                    order.ResultSum,
                    order.FullSum));

                StreamReader reader = new StreamReader(response.Content.ReadAsStreamAsync().Result);

                var text = reader.ReadToEnd();

                var asInvoice = JsonConvert.DeserializeObject<ResponseGetFiscalDTO>(text);
                // Attaching the number runs in the background; the number is returned even if
                // attaching later fails.
                SaveInvoiceExternalDataAsync(order, asInvoice.InvoiceNumber);
                return asInvoice.InvoiceNumber;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Обёртка для асинхронного метода сохранения ЭФД. Будет ожидать освобождения заказа, а не вернёт false.
        /// </summary>
        private static async Task SaveInvoiceExternalDataAsync(IOrder order, string invoiceNumber)
        {
            // At most 5 attempts. EntityModifiedException and EntityAlreadyInUseException wait 5
            // seconds and retry, for up to about 25 seconds of waiting. Any other exception is
            // logged and stops the loop. After the fifth failed attempt the loop ends without a
            // log entry.
            int attempt = 1;
            while (attempt <= 5)
            {
                try
                {
                    // The order is fetched again on each attempt so the edit applies to its
                    // current state rather than the snapshot passed in.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // The number is stored under the key "srb_invoice", using credentials from a
                    // fresh PIN authentication on every attempt.
                    PluginContext.Operations.AddOrderExternalData("srb_invoice", invoiceNumber, order, PluginContext.Operations.AuthenticateByPin(AppSettings.Default.AdminPin));
                    PluginContext.Log.Info($"Invoice {invoiceNumber} successfully attached to order {order.Id} on attempt {attempt}");
                    break;
                }
                catch (EntityModifiedException)
                {
                    await Task.Delay(5000);
                }
                catch (EntityAlreadyInUseException)
                {
                    await Task.Delay(5000);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"{ex}");
                    break;
                }

                attempt++;
            }
        }

        /// <summary>
        /// Looks in the plugin's data storage directory. If ChequeContent.json is absent, default
        /// lines are built, written to that file and used. If present, it is deserialized; a parse
        /// error is logged and chequeDTO keeps its earlier value.
        /// </summary>
        private static void CreateChequeDTOAndSerializeToJson()
        {
            var pathToJsonConfig = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ChequeContent.json");

            if (!File.Exists(pathToJsonConfig))
            {
                chequeDTO = new ChequeDTO
                {
                    ChequeLinesBefore = new List<ChequeLine>
                    {
                        new ChequeLine("FBR ELECTRONIC INVOICE NUMBER", 0)
                    },

                    ChequeLinesAfter = new List<ChequeLine>
                    {
                        new ChequeLine("Verify this invoice through FBR", 0),
                        new ChequeLine("TaxAsaan MobileApp or", 0),
                        new ChequeLine("SMS at 9966 and win exciting price in draw", 0)
                    }
                };
                // Writing the defaults as indented JSON gives a file that can be edited by hand;
                // later calls read it instead of these defaults.
                using (StreamWriter sw = new StreamWriter(pathToJsonConfig))
                {
                    var str = JsonConvert.SerializeObject(chequeDTO, Formatting.Indented);
                    sw.WriteLine(str);
                }
            }
            else
            {
                try
                {
                    using (StreamReader sr = new StreamReader(pathToJsonConfig))
                    {
                        chequeDTO = JsonConvert.DeserializeObject<ChequeDTO>(sr.ReadToEnd());
                    }
                }
                catch (Exception error)
                {
                    PluginContext.Log.Error($"Error DeserializeObject ChequeContent.json: \"{error.Message}\"");
                }
            }
        }

        /// <summary>
        /// Each line is centered in font 0, 1 or 2. A line with any other size is dropped with a
        /// log warning rather than an on-screen notification. A null list throws.
        /// </summary>
        private static List<XElement> MakeTextLinesQr(List<ChequeLine> ChequeLines)
        {
            var textLinesQr = new List<XElement>();

            foreach (ChequeLine chequeLine in ChequeLines)
            {
                switch (chequeLine.FontSize)
                {
                    case 0:
                        textLinesQr.Add(new Center(new F0(chequeLine.Text)));
                        break;
                    case 1:
                        textLinesQr.Add(new Center(new F1(chequeLine.Text)));
                        break;
                    case 2:
                        textLinesQr.Add(new Center(new F2(chequeLine.Text)));
                        break;
                    default:
                        PluginContext.Log.Warn($"The font size in the configuration must be 0, 1 or 2. Check the configuration file");
                        break;
                }
            }

            return textLinesQr;
        }
    }
}
