/*
 * Defines the plain data shapes for change controls, their meetings and approval history.
 * CCChangeControl and CCMeeting are the main records. The attachment, attendee, action-item and
 * decision-summary types point back to them through PlanNumber or MeetingID. The remaining types
 * are flat ID-and-text pairs or list rows, and their IDs are often strings. Apart from the empty
 * lists started in ParentChildModel and CCMeeting, none of these classes hold logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Fab2ApprovalSystem.Models
{
    /// <summary>
    /// Nodes form a tree through both parentid and the Children list. Children is a public field
    /// initialized empty, so a new node has no children rather than a null list.
    /// </summary>
    public class ParentChildModel
    {
        public int id { get; set; }
        public int parentid { get; set; }
        public string text { get; set; }
        public string value { get; set; }
        public List<ParentChildModel> Children = new List<ParentChildModel>();
    }

    /// <summary>
    /// Uses public fields, not properties, so reflection over properties finds none of these
    /// values.
    /// </summary>
    public class ApprovalLog
    {
        public int ApprovalLogID;
        public int IssueID;
        public int UserID;
        public string OperationType;
        public int SubRoleID;
        public string OperationLog;
        public int DocumentTypeID;
    }

    /// <summary>
    /// Holds names and an operation time as text and a date, where ApprovalLog holds UserID and
    /// SubRoleID numbers.
    /// </summary>
    public class ApprovalLogHistory
    {
        public int ApprovalLogID { get; set; }
        public string FullName { get; set; }
        public string Operation { get; set; }
        public string SubRole { get; set; }
        public DateTime OperationTime { get; set; }
    }

    public class CCChangeControl
    {
        public int PlanNumber { get; set; }
        public int OwnerID { get; set; }
        /// <summary>
        /// A byte, so a step value can only range from 0 to 255.
        /// </summary>
        public byte CurrentStep { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// DisplayFormat applies when the value is rendered through DisplayFor, giving
        /// month/day/year with two-digit month and day. Editors ignore it because
        /// ApplyFormatInEditMode is left false.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? ClosedDate { get; set; }
        public int ChangeLevel { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// These four flags are ints, not bools, so their allowed values depend on the code that
        /// sets them.
        /// </summary>
        public int IsITAR { get; set; }
        public int IsMedical { get; set; }
        public int IsRadHard { get; set; }
        public int IsAutomotive { get; set; }
        public string Title { get; set; }
        public string PartNumbers { get; set; }
        public string ToolTypes { get; set; }
        /// <summary>
        /// RecordLockIndicator and RecordLocked are separate flags. RecordLockedDate is not
        /// nullable, so an unset lock date reads as DateTime.MinValue.
        /// </summary>
        public bool RecordLockIndicator { get; set; }
        public int RecordLockedBy { get; set; }
        public bool RecordLocked { get; set; }
        public DateTime RecordLockedDate { get; set; }
        public string ReasonForChange { get; set; }
        public string ChangeDescription { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }

    public class CCAttachment
    {
        public int ID { get; set; }
        public string FileGUID { get; set; }
        public string FileName { get; set; }
        public int UploadedByID { get; set; }
        public string UploadedByName { get; set; }
        /// <summary>
        /// Nullable here, unlike CCMeetingAttachment.UploadDateTime, so a missing upload time stays
        /// null.
        /// </summary>
        public DateTime? UploadDateTime { get; set; }
        public string Title { get; set; }
        public string RequirementsNotes { get; set; }
        public string Comments { get; set; }
        public int PlanNumber { get; set; }
    }

    public class CCGeneration
    {
        public int GenerationID { get; set; }
        public string Generation { get; set; }
    }

    public class CCLogistics
    {
        public int LogisticsID { get; set; }
        public string Logistics { get; set; }
    }

    public class CCProcess
    {
        public int ProcessID { get; set; }
        public string Process { get; set; }
    }

    public class CCPartNumber
    {
        public string PartNumberID { get; set; }
        public string PartNumber { get; set; }
    }

    public class CCMeeting
    {
        public int MeetingID { get; set; }
        /// <summary>
        /// Holds IDs as strings, matching PCRValue.PCRValueID.
        /// </summary>
        public List<string> PCRValueIDs { get; set; }
        public int PlanNumber { get; set; }
        public byte CurrentStep { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Nullable here, though CCChangeControl.ChangeLevel is a plain int, so a meeting may carry
        /// no change level at all.
        /// </summary>
        public int? ChangeLevel { get; set; }
        public string PCRB { get; set; }
        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? MeetingDate { get; set; }
        public int Decision { get; set; }
        public string Notes { get; set; }
        public int Status { get; set; }
        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? ClosedDate { get; set; }
        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? CancelledDate { get; set; }
        public bool RecordLockIndicator { get; set; }
        public int RecordLockedBy { get; set; }
        public DateTime RecordLockedDate { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string RecordLockByName { get; set; }
        public bool PCRBClosed { get; set; }

        /// <summary>
        /// Creates PCRValueIDs so a new meeting starts with an empty list, not null.
        /// </summary>
        public CCMeeting()
        {
            PCRValueIDs = new List<string>();
        }
    }

    public class CCMeetingAttendee
    {
        public int ID { get; set; }
        public int MeetingID { get; set; }
        public string AttendeeName { get; set; }
        public string JobTitle { get; set; }
        public string Location { get; set; }
    }

    public class CCMeetingAttachment
    {
        public int ID { get; set; }
        public string FileGUID { get; set; }
        public string FileName { get; set; }
        public int UploadedByID { get; set; }
        public string UploadedByName { get; set; }
        /// <summary>
        /// Not nullable, so an unset upload time reads as DateTime.MinValue instead of null.
        /// </summary>
        public DateTime UploadDateTime { get; set; }
        public string Title { get; set; }
        public int MeetingID { get; set; }
    }

    public class CCDecisionSummary
    {
        public int ID { get; set; }
        public int MeetingID { get; set; }
        public string DecisionNotes { get; set; }
        /// <summary>
        /// ECNLinks and LotDispoLinks are each a single string, while CCDecisionSummaryLink holds
        /// one link value on its own.
        /// </summary>
        public string ECNLinks { get; set; }
        public string LotDispoLinks { get; set; }
    }

    public class CCDecisionSummaryLink
    {
        public string Link { get; set; }
    }

    public class CCMeetingActionItem
    {
        public int ID { get; set; }
        public int MeetingID { get; set; }
        public string ActionItemName { get; set; }
        public string ResponsiblePerson { get; set; }
        public string Gating { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// A string here, matching ActionItemResponsible.ResponsibleID rather than a numeric user
        /// ID.
        /// </summary>
        public string ResponsibleID { get; set; }
    }

    /// <summary>
    /// Merges an action item with its closing and attachment details into one flat row. [Key] marks
    /// ID as the key for tooling that reads DataAnnotations.
    /// </summary>
    public class CCMeetingActionItemAll
    {
        [Key]
        public int ID { get; set; }
        public int MeetingID { get; set; }
        public string ActionItemName { get; set; }
        public string ResponsiblePerson { get; set; }
        public string Gating { get; set; }
        public DateTime? DueDate { get; set; }
        public string PCRB { get; set; }
        public string Updates { get; set; }
        public bool ClosedStatus { get; set; }
        public DateTime? ClosedDate { get; set; }
        public int ClosedBy { get; set; }
        public string FileGUID { get; set; }
        public string FileName { get; set; }
        public int UploadedByID { get; set; }
        public string UploadedByName { get; set; }
        public DateTime UploadDateTime { get; set; }
    }

    public class MeetingList
    {
        public int MeetingID { get; set; }
        public string MeetingInfo { get; set; }
    }

    public class MeetingDecisionSummaryList
    {
        public string PCRB { get; set; }
        public DateTime? MeetingDate { get; set; }
        public string DecisionNotes { get; set; }
        public string ECNLinks { get; set; }
        public string LotDispoLinks { get; set; }
    }

    public class UserList
    {
        public string AttendeeID { get; set; }
        public string AttendeeName { get; set; }
    }

    public class ActionItemResponsible
    {
        public string ResponsibleID { get; set; }
        public string ResponsibleName { get; set; }
    }

    public class SiteList
    {
        public string SiteID { get; set; }
        public string SiteName { get; set; }
    }

    /// <summary>
    /// Every column except the two dates is a string, including IssueID and ChangeLevel, even
    /// though ChangeLevel is an int on CCChangeControl.
    /// </summary>
    public class ChangeControlList
    {
        public string IssueID { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string ChangeLevel { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? StatusDate { get; set; }
        public string PCRBStatus { get; set; }
        public string Generations { get; set; }
        public string Logistics { get; set; }
        public string Processes { get; set; }
        public string ToolTypes { get; set; }
        public string ActionItemResponsibility { get; set; }
    }

    public class PCRValue
    {
        public string PCRValueID { get; set; }
        public string PCRValueName { get; set; }
    }
}
