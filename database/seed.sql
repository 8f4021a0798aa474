-- What the jobs need to run: a few users, the first one the admin.

INSERT INTO Users (LoginID, FirstName, LastName, Email, IsAdmin, IsActive) VALUES
    ('admin', 'Ada', 'Admin', 'admin@fab.example', true, true),
    ('olivia', 'Olivia', 'Originator', 'olivia@fab.example', false, true),
    ('adam', 'Adam', 'Approver', 'adam@fab.example', false, true),
    ('beth', 'Beth', 'Approver', 'beth@fab.example', false, true),
    ('gone', 'Gary', 'Gone', 'gone@fab.example', false, false);

-- The user who left handed their work to Adam.
UPDATE Users SET DelegatedTo = (SELECT UserID FROM Users WHERE LoginID = 'adam') WHERE LoginID = 'gone';

INSERT INTO SAMUsers (UserID, HasITARAccess) VALUES ('admin', '1'), ('olivia', '0');

-- Document types, numbered as GlobalVars.DocumentType.
INSERT INTO DocumentType (DocumentTypeID, DocumentType) VALUES
    (1, 'LotDisposition'), (2, 'MRB'), (3, 'ECN'), (4, 'EECN'), (5, 'TECNCancelledExpired'),
    (6, 'LotTraveler'), (7, 'ChangeControl'), (8, 'Audit'), (9, 'CorrectiveAction'), (10, 'PartsRequest');

-- Sub-role categories: the departments first (ids 1 to 4), then the approver items of the parts.
INSERT INTO SubRoleCategory (SubRoleCategory, SubRoleCategoryItem) VALUES
    ('Department', 'Engineering'), ('Department', 'Fab'), ('Department', 'Probe'), ('Department', 'Quality'),
    ('MRB', 'MRBApprover'), ('ECN', 'QA Pre Approver'), ('ECN', 'Document Control Admin'),
    ('FabPlanner', 'Fab Planner'), ('ChangeControl', 'PCRB'), ('CorrectiveAction', 'Quality / Probe'),
    ('PartsRequest', 'Originator'), ('PartsRequest', 'Approver');

INSERT INTO Role (RoleName) VALUES
    ('Lot Disposition'), ('MRB'), ('ECN'), ('Lot Traveler'), ('Change Control'), ('Corrective Action'), ('Parts Request');

INSERT INTO SubRole (RoleID, SubRoleCategoryID)
SELECT R.RoleID, C.SubRoleCategoryID
FROM (VALUES ('Lot Disposition', 'Engineering'), ('Lot Disposition', 'Fab'), ('Lot Disposition', 'Probe'),
        ('Lot Disposition', 'Quality'), ('MRB', 'MRBApprover'), ('ECN', 'QA Pre Approver'),
        ('ECN', 'Document Control Admin'), ('Lot Traveler', 'Fab Planner'), ('Change Control', 'PCRB'),
        ('Corrective Action', 'Quality / Probe'), ('Parts Request', 'Originator'), ('Parts Request', 'Approver'))
    AS S (RoleName, Item)
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN SubRoleCategory C ON C.SubRoleCategoryItem = S.Item
ORDER BY R.RoleID, C.SubRoleCategoryID;

-- One workflow of one step for each document type that is approved.
INSERT INTO Workflows (DocumentTypeID, WorkFlowNumber) VALUES (1, 1), (2, 1), (3, 1), (4, 1), (5, 1), (6, 1), (7, 1), (9, 1), (10, 1);

INSERT INTO WorkflowSteps (WorkflowID, WorkflowStepNumber, WorkFlowStepName, RoleID, AllowReject)
SELECT W.WorkflowID, 1, S.StepName, R.RoleID, true
FROM (VALUES (1, 'Department Approval', 'Lot Disposition'), (2, 'MRB Approval', 'MRB'), (3, 'ECN Approval', 'ECN'),
        (4, 'E-TECN Approval', 'ECN'), (5, 'Cancellation / Expiration Approval', 'ECN'),
        (6, 'Fab Planner Approval', 'Lot Traveler'), (7, 'PCRB Approval', 'Change Control'),
        (9, 'QA Approval', 'Corrective Action'), (10, 'Parts Request Approval', 'Parts Request'))
    AS S (DocumentTypeID, StepName, RoleName)
INNER JOIN Workflows W ON W.DocumentTypeID = S.DocumentTypeID AND W.WorkFlowNumber = 1
INNER JOIN Role R ON R.RoleName = S.RoleName
ORDER BY W.WorkflowID;

-- Adam and Beth approve; Olivia may create parts requests.
INSERT INTO UserSubRole (UserID, SubRoleID)
SELECT U.UserID, V.SubRoleID
FROM (VALUES ('adam', 'Lot Disposition', 'Engineering'), ('adam', 'MRB', 'MRBApprover'),
        ('adam', 'ECN', 'QA Pre Approver'), ('adam', 'Change Control', 'PCRB'),
        ('adam', 'Corrective Action', 'Quality / Probe'),
        ('beth', 'Lot Disposition', 'Fab'), ('beth', 'MRB', 'MRBApprover'), ('beth', 'ECN', 'Document Control Admin'),
        ('beth', 'Lot Traveler', 'Fab Planner'), ('beth', 'Parts Request', 'Approver'),
        ('olivia', 'Parts Request', 'Originator'))
    AS S (LoginID, RoleName, Item)
INNER JOIN Users U ON U.LoginID = S.LoginID
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN vSubRoles V ON V.RoleID = R.RoleID AND V.SubRoleCategoryItem = S.Item;

-- A few of Olivia's documents, number 1 of each type (ECN 2 is a TECN expiring in five days).
INSERT INTO LotDisposition (Title, IssueDescription, IssueDate, SubmitedDate, OriginatorID, CurrentStep, LastUpdatedBy, LastUpdateDate)
VALUES ('Scratched wafers after litho rework', 'Scratches on lot L12340.1 after rework at litho.',
    now() - interval '3 days', now() - interval '2 days', 2, 1, 2, now() - interval '2 days');
INSERT INTO LotDispositionDepartment (IssueID, DepartmentID) VALUES (1, 2);

INSERT INTO MRB (Title, OriginatorID, Owner, MRBRaisedDate, ApprovalStatus, IssueDescription, CurrentStep)
VALUES ('Etch chamber particle excursion', 2, 2, now() - interval '5 days', 0, 'Particles on lots through etcher 4.', 1);

INSERT INTO ECN (Title, IssueDate, SubmitedDate, OriginatorID, IsECN, CurrentStep, ReasonForChange, DescriptionOfChange)
VALUES ('New anneal recipe for metal 2', now() - interval '2 days', now() - interval '1 day', 2, true, 1,
    'Lower via resistance.', 'Anneal at 400 C instead of 420 C.');
INSERT INTO ECN (Title, IssueDate, SubmitedDate, CloseDate, OriginatorID, IsTECN, CurrentStep, ExpirationDate,
    ReasonForChange, DescriptionOfChange)
VALUES ('Skip second particle inspection on line 2', now() - interval '20 days', now() - interval '19 days',
    now() - interval '18 days', 2, true, 1, current_date + 5, 'Inspection tool down.', 'Skip the step until it is back.');

INSERT INTO LTWorkRequest (SWRNumber, Title, OriginatorID, OriginatedDate, SubmitedDate, CurrentStep, PurposeOfRequest)
VALUES (1, 'Split lot for implant dose study', 2, now() - interval '4 days', now() - interval '3 days', 1,
    'Compare three implant doses.');
INSERT INTO LTLot (WorkRequestID, LotNumber, WIPPartNumber, WaferQty, Location, Operation, LotStatus, LotUploadedBy)
VALUES (1, 'L12345.1', 'WIP-1001', 25, '2100', '1200', 'Active', 2);

INSERT INTO CCChangeControl (OwnerID, Title, ChangeLevel, StartDate, ReasonForChange, ChangeDescription)
VALUES (2, 'Second photoresist supplier', 2, now() - interval '10 days', 'Supply risk.', 'Qualify a second supplier.');
INSERT INTO CCMeeting (PlanNumber, MeetingDate) VALUES (1, now() - interval '7 days');
INSERT INTO CCMeetingActionItem (MeetingID, ActionItemName, ResponsibleID, Gating, DueDate)
VALUES (1, 'Run the new resist on three lots', '3', 'Yes', current_date + 14);

INSERT INTO _8DCorrectiveAction (CATitle, RequestorID, IssueDate, CAType, D1AssigneeID, D8DueDate)
VALUES ('Unlabelled chemicals at the wet benches', 2, now() - interval '5 days', '8D', 3, current_date + 30);

INSERT INTO _8DAudit (OriginatorID, AuditTitle, AuditScore, AuditDate, Auditees)
VALUES (2, 'Cleanroom 5S audit', 85, now() - interval '6 days', 'Wet etch area');
INSERT INTO _8DAuditFinding (AuditNo, Findings, FindingType, CANo) VALUES (1, 'Chemicals stored without labels', 'Minor', 1);

INSERT INTO PartsRequest (Title, CreateDate, SubmitDate, OriginatorID, RequestorID, TechLeadID, Description, CurrentStep)
VALUES ('Spare end effector for robot 3', now() - interval '2 days', now() - interval '1 day', 2, 2, 3,
    'The spare broke during maintenance.', 1);

-- Step 1 approvals: pending for Adam and Beth (Adam has approved MRB 1 already).
INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, SubRoleID, ItemStatus, NotifyDate, AssignedDate, CompletedDate)
SELECT S.IssueID, S.DocumentTypeID, 1, U.UserID, V.SubRoleID, S.ItemStatus, now() - interval '1 day', now() - interval '1 day',
    CASE WHEN S.ItemStatus = 1 THEN now() END
FROM (VALUES (1, 1, 'adam', 'Lot Disposition', 'Engineering', 0), (1, 1, 'beth', 'Lot Disposition', 'Fab', 0),
        (1, 2, 'adam', 'MRB', 'MRBApprover', 1), (1, 2, 'beth', 'MRB', 'MRBApprover', 0),
        (1, 3, 'adam', 'ECN', 'QA Pre Approver', 0), (1, 6, 'beth', 'Lot Traveler', 'Fab Planner', 0),
        (1, 10, 'beth', 'Parts Request', 'Approver', 0))
    AS S (IssueID, DocumentTypeID, LoginID, RoleName, Item, ItemStatus)
INNER JOIN Users U ON U.LoginID = S.LoginID
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN vSubRoles V ON V.RoleID = R.RoleID AND V.SubRoleCategoryItem = S.Item
ORDER BY S.DocumentTypeID, U.UserID;
