using System.Collections.Generic;

namespace LormeDor.Plugin.Front.FBR.DTOs
{
    /// <summary>
    /// The text lines printed before and after the QR code, kept in ChequeContent.json.
    /// </summary>
    public class ChequeDTO
    {
        public List<ChequeLine> ChequeLinesBefore { get; set; }
        public List<ChequeLine> ChequeLinesAfter { get; set; }
    }
}
