namespace LormeDor.Plugin.Front.FBR.DTOs
{
    /// <summary>
    /// The fiscal service's answer to a posted invoice.
    /// </summary>
    public class ResponseGetFiscalDTO
    {
        public string InvoiceNumber { get; set; }
    }
}
