using System.IO;
using System.Web.Mvc;

namespace Fab2ApprovalSystem.PdfGenerator
{
    /// <summary>
    /// A controller whose views can be sent or saved as PDF: the view is rendered to HTML and the
    /// HTML laid out by StandardPdfRenderer.
    /// </summary>
    public class PdfViewController : Controller
    {
        protected ActionResult ViewPdf(string pageTitle, string viewName, object model)
        {
            return File(RenderPdf(pageTitle, viewName, model), "application/pdf");
        }

        protected void SavePdf(string fileName, string viewName, object model)
        {
            System.IO.File.WriteAllBytes(fileName, RenderPdf("", viewName, model));
        }

        private byte[] RenderPdf(string pageTitle, string viewName, object model)
        {
            ViewData.Model = model;
            using (var writer = new StringWriter())
            {
                ViewEngineResult result = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
                var context = new ViewContext(ControllerContext, result.View, ViewData, TempData, writer);
                result.View.Render(context, writer);
                result.ViewEngine.ReleaseView(ControllerContext, result.View);
                return new StandardPdfRenderer().Render(writer.ToString(), pageTitle);
            }
        }
    }
}
