/*
 * Holds one line of text for the printed QR block and the font size it is printed at.
 */
namespace LormeDor.Plugin.Front.FBR.DTOs
{
    public class ChequeLine
    {
        public ChequeLine(string text, int fontSize)
        {
            Text = text;
            FontSize = fontSize;
        }

        public string Text { get; set; }
        /// <summary>
        /// 0, 1 or 2.
        /// </summary>
        public int FontSize { get; set; }
    }
}
