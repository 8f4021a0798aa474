/*
 * Turns an HTML string into A4 PDF bytes. iTextSharp's HtmlWorker parses the HTML into a document
 * with 40-point margins, and a PrintHeaderFooter page event receives the title. The finished
 * output is then copied out of a memory stream.
 */
using System.IO;
using System.Web;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;


namespace Fab2ApprovalSystem.PdfGenerator
{
    public class StandardPdfRenderer
    {
        private const int HorizontalMargin = 40;
        private const int VerticalMargin = 40;

        public byte[] Render(string htmlText, string pageTitle)
        {
            var pdfBytes = new byte[0];
            using (MemoryStream ms = new MemoryStream())
            {
                using (var document = new Document(PageSize.A4, HorizontalMargin, HorizontalMargin, VerticalMargin, VerticalMargin))
                {
                    var writer = PdfWriter.GetInstance(document, ms);
                    // Keeps the memory stream open when the document is disposed, so its bytes can
                    // still be read afterwards.
                    writer.CloseStream = false;
                    writer.PageEvent = new PrintHeaderFooter { Title = pageTitle };
                    document.Open();

                    using (var reader = new StringReader(htmlText))
                    {
                        using (var worker = new HtmlWorker(document))
                        {
                            worker.Parse(reader);
                        }
                    }
                }

                // After writing, the stream position sits at the end of the output, so it equals
                // the PDF's length in bytes.
                pdfBytes = new byte[ms.Position];
                ms.Position = 0;
                ms.Read(pdfBytes, 0, pdfBytes.Length);
            }
            return pdfBytes;
        }
    }
}
