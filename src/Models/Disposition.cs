/*
 * Describes one disposition on an MRB, with labelled type, description and notes. The close-to-QDB
 * choice is stored both as a numeric ID and as a view model shown through a named editor template,
 * and a read-only property turns the ID into Yes or No text.
 */
using System;
using System.Web;
using Fab2ApprovalSystem.ViewModels;

namespace Fab2ApprovalSystem.Models
{
    public class Disposition
    {
        public int DispositionID { get; set; }

        public int MRBNumber { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Type")]
        public String DispositionType { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Dispo Desc")]
        public String DispositionName { get; set; }

        public String DispositionNotes { get; set; }

        public int CloseToQDBOption_ID { get; set; }
        [System.ComponentModel.DataAnnotations.UIHint("CloseToQDBTemplate")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Close To QDB(Yes/No)")]
        public CloseToQDBOptionViewModel CloseToQDBOption { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "MRB Flag to SPN")]
        public String CloseToQDBOptionString
        {
            get
            {
                // Only ID 1 reads as Yes; 0 and every other value, such as 2 or -1, fall through
                // to No.
                switch (CloseToQDBOption_ID)
                {
                    case 0: return "No";
                    case 1: return "Yes";
                    default: return "No";
                }
            }
        }

    }
}
