/*
 * Describes how one report parameter appears on a form: which of four control kinds, its prompt,
 * name, HTML id, default value, visibility and selectable items.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Fab2ApprovalSystem.ViewModels
{
    public enum ParameterControlTypes
    {
        Multiselect,
        Dropdown,
        DatePicker,
        Textbox
    }

    public class ReportParameterViewModel
    {
        public bool Visible { get; set; }
        public string Prompt { get; set; }
        public string Name { get; set; }
        public string HtmlID { get; set; }
        public ParameterControlTypes ControlType { get; set; }
        public List<SelectListItem> SelectList { get; set; }
        public string DefaultValue { get; set; }
    }
}
