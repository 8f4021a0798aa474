/*
 * Defines lot records and two MRB-related row types. Lot gathers a wafer lot's identity, part
 * numbers, counts, costs, status and linked dispositions, and its Display names and UIHint drive
 * MVC labels and templates. Its constructor fills the two nested objects so that views can reach
 * their members without null checks. MRBHoldFlagReport is a flat row of prior and current hold
 * data for each transaction. MRBLotsTobeSentToSPN tracks a lot's MRB number, dispo type and send
 * state.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel.DataAnnotations;
using Fab2ApprovalSystem.ViewModels;

namespace Fab2ApprovalSystem.Models
{
    public class Lot
    {
        public int LotID { get; set; }

        [Display(Name = "Wafer Lot#")]
        public string LotNumber { get; set; }

        public string ParentLotNumber { get; set; }

        public int MRBNumber { get; set; }

        public string MRBDispoType { get; set; }

        public bool GoodToSubmit { get; set; }

        public string SubmitErrorMessage { get; set; }

        public int IssueID { get; set; }

        public string IssueIDWithoutMRB { get; set; }

        public string DieLotNumber { get; set; }

        public string Description { get; set; }

        [Display(Name = "New PN#")]
        public string NewPartNo { get; set; }

        [Display(Name = "WIP PN#")]
        public string WipPartNo { get; set; }

        [Display(Name = "Die PN#")]
        public string DiePartNo { get; set; }

        [Display(Name = "Device Type")]
        public string ProductFamily { get; set; }

        public string Gen { get; set; }

        public string Channel { get; set; }

        public string Hexsize { get; set; }

        public double Voltage { get; set; }

        public int WaferCount { get; set; }

        public int ReleaseCount { get; set; }

        public int ScrapCount { get; set; }

        public int DieCount { get; set; }

        public string Location { get; set; }

        public double TotalCost { get; set; }

        public int LotStatusOptionID { get; set; }

        public string LotStatusOptionName { get; set; }

        public double WaferCost { get; set; }

        public double DieCost { get; set; }

        /// <summary>
        /// UIHint makes MVC's EditorFor and DisplayFor look for a template named
        /// LotStatusOptionTemplate instead of the default template for this type.
        /// </summary>
        [UIHint("LotStatusOptionTemplate")]
        [Display(Name = "Lot Status")]
        public LotStatusOptionViewModel LotStatusOption { get; set; }

        public ScrapLot ScrapLotWafer { get; set; }

        /// <summary>
        /// OtherLotDispos and LotDispositionsLinkedToLot share the label "Lot Dispos", just as
        /// OtherMRBs and MRBsLinkedToLot share "MRBs", so the labels alone do not tell these pairs
        /// apart in a view.
        /// </summary>
        [Display(Name = "Lot Dispos")]
        public string OtherLotDispos { get; set; }

        /// <summary>
        /// Nullable, so a lot with no dispo type assigned holds null rather than a default
        /// character.
        /// </summary>
        public char? DispoType{ get; set; } 

        [Display(Name = "Lot Dispos")]
        public string LotDispositionsLinkedToLot { get; set; }

        [Display(Name = "MRBs")]
        public string MRBsLinkedToLot { get; set; }

        public string Status { get; set; }

        public int OpenIssueWithExistingLots { get; set; }

        public string QualityCode { get; set; }

        [Display(Name = "Source Lot#")]
        public string SourceLot { get; set; }

        public string SourceAction { get; set; }

        public DateTime? SourceActionTime { get; set; }

        public DateTime? SPNTransmitTime { get; set; }

        public string SPNTransmitMsg { get; set; }

        [Display(Name = "MRBs")]
        public string OtherMRBs { get; set; } //For Wafer Concerns

        /// <summary>
        /// Creates both nested objects, so a new Lot never has them null unless code later sets
        /// them to null.
        /// </summary>
        public Lot()
        {
            LotStatusOption = new LotStatusOptionViewModel();
            ScrapLotWafer = new ScrapLot();
        }

        public bool IsDirty { get; set; } // To Track Changes
    }

    public class MRBHoldFlagReport{
        public string LotNo { get; set; }
        public string TransactionType{ get; set; }
        public string PartNo { get; set; }
        public string CurrentLocation { get; set; }
        public string CurrentOperation { get; set; }
        public int StartQty { get; set; }
        public int CurrentQty { get; set; }
        public string LotStatus { get; set; }
        public string OperStatus { get; set; }
        public string Successful { get; set; }
        public string Comment { get; set; }
        public string PriorMRBHoldLocation { get; set; }
        public string PriorMRBHoldOperation { get; set; }
        public string PriorMRB_DispoType { get; set; }
        public string CurrentMRBHoldLocation { get; set; }
        public string CurrentMRBHoldOperation { get; set; }
        public string CurrentMRB_DispoType { get; set; }
        public string MRB_DispoType { get; set; }
        /// <summary>
        /// Not nullable, so an unset transaction time reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime TransactionDateTime { get; set; }
        public string MRBLocation { get; set; }
        public string MRBOperation { get; set; }
        public bool Reprocess { get; set; }
        public bool HasErrors { get; set; }

    }

    public class MRBLotsTobeSentToSPN
    {
        public string LotNumber { get; set; }
        public int MRBNumber { get; set; }
        public char? DispoType { get; set; }

        /// <summary>
        /// Not nullable, so a flag that is never set holds the null character '\0' rather than a
        /// blank.
        /// </summary>
        public char AddRemoveChangeMRBFlag { get; set; } // this could be set so that you know whay action you have to take when sending it to SPN for making changes to user level MRB access.

        public bool IsDirty { get; set; } //TO track changes once added to DB - like record locked for ex.
        public bool SentToSPN { get; set; }

        /// <summary>
        /// Not nullable, so when left unset it reads as DateTime.MinValue, which is not a real send
        /// time.
        /// </summary>
        public DateTime MRBLotLastSentToSPNDatetime { get; set; } 
    }
}
