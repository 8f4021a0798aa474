using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Fab2ApprovalSystem.PdfGenerator
{
    /// <summary>
    /// Writes the title at the top and the page number at the bottom of every page.
    /// </summary>
    public class PrintHeaderFooter : PdfPageEventHelper
    {
        public string Title { get; set; }

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            Rectangle page = document.PageSize;
            ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_CENTER, new Phrase(Title ?? ""),
                page.Width / 2, page.Height - document.TopMargin / 2, 0);
            ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_CENTER, new Phrase("Page " + writer.PageNumber),
                page.Width / 2, document.BottomMargin / 2, 0);
        }
    }
}
