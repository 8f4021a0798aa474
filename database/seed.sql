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

-- Sub-role categories: the departments first (ids 1 to 4), then the approver items of the parts (the
-- yield engineering items are those of vFamilyGenYESubRole).
INSERT INTO SubRoleCategory (SubRoleCategory, SubRoleCategoryItem) VALUES
    ('Department', 'Engineering'), ('Department', 'Fab'), ('Department', 'Probe'), ('Department', 'Quality'),
    ('MRB', 'MRBApprover'), ('ECN', 'QA Pre Approver'), ('ECN', 'Document Control Admin'),
    ('FabPlanner', 'Fab Planner'), ('ChangeControl', 'PCRB'), ('CorrectiveAction', 'Quality / Probe'), ('CorrectiveAction', '8D QA'),
    ('PartsRequest', 'Originator'), ('PartsRequest', 'Approver'), ('PartsRequest', 'Tech Lead'), ('PartsRequest', 'Buyer'),
    ('YE', 'YE HEXFET'), ('YE', 'YE IGBT'), ('LotDisposition', 'QA'), ('MRB', 'MRB QA'),
    ('ECN', 'Etch'), ('ECN', 'Litho'), ('ECN', 'Environment'), ('ECN', 'Training Notification'), ('ECN', 'Operations'),
    ('LotTraveler', 'Integration / YE');

INSERT INTO Role (RoleName) VALUES
    ('Lot Disposition'), ('MRB'), ('ECN QA'), ('Lot Traveler'), ('Change Control'), ('Corrective Action'), ('Parts Request'),
    ('Lot Disposition QA'), ('MRB QA'), ('ECN Approval'), ('ECN Document Control'), ('E-TECN'),
    ('Lot Traveler Planner'), ('Lot Traveler Execution'), ('Parts Request Approval'), ('Parts Request Purchasing'), ('8D QA');

INSERT INTO SubRole (RoleID, SubRoleCategoryID)
SELECT R.RoleID, C.SubRoleCategoryID
FROM (VALUES ('Lot Disposition', 'Engineering'), ('Lot Disposition', 'Fab'), ('Lot Disposition', 'Probe'),
        ('Lot Disposition', 'Quality'), ('MRB', 'MRBApprover'), ('ECN QA', 'QA Pre Approver'),
        ('ECN Document Control', 'Document Control Admin'), ('Lot Traveler Planner', 'Fab Planner'), ('Change Control', 'PCRB'),
        ('Corrective Action', 'Quality / Probe'), ('Parts Request', 'Originator'), ('Parts Request', 'Tech Lead'),
        ('Parts Request Approval', 'Approver'), ('Parts Request Purchasing', 'Buyer'), ('8D QA', '8D QA'))
    AS S (RoleName, Item)
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN SubRoleCategory C ON C.SubRoleCategoryItem = S.Item
ORDER BY R.RoleID, C.SubRoleCategoryID;

-- The lot disposition sub-roles of yield engineering, and QA's (and MRB's); the sub-roles an ECN routes to by its
-- departments, modules and flags (WorkflowDMO.ECN), and those of an E-TECN's picked approvers; those a work request
-- routes to (WorkflowDMO.LotTravelerAndApprove).
INSERT INTO SubRole (RoleID, SubRoleCategoryID)
SELECT R.RoleID, C.SubRoleCategoryID
FROM (VALUES ('Lot Disposition', 'YE HEXFET'), ('Lot Disposition', 'YE IGBT'), ('Lot Disposition QA', 'QA'),
        ('MRB QA', 'MRB QA'), ('ECN Approval', 'Engineering'), ('ECN Approval', 'Quality'), ('ECN Approval', 'Etch'),
        ('ECN Approval', 'Litho'), ('ECN Approval', 'Environment'), ('ECN Approval', 'Training Notification'),
        ('E-TECN', 'Engineering'), ('E-TECN', 'Operations'), ('Lot Traveler', 'Engineering'), ('Lot Traveler', 'Operations'),
        ('Lot Traveler', 'Etch'), ('Lot Traveler', 'Integration / YE'), ('Lot Traveler Execution', 'Operations'))
    AS S (RoleName, Item)
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN SubRoleCategory C ON C.SubRoleCategoryItem = S.Item
ORDER BY C.SubRoleCategoryID;

-- One workflow for each document type that is approved, of one step but for Lot Disposition's two (the
-- sub-roles its lots call for (WorkflowDMO.LotDisposition's clause), then QA), MRB's two (the MRB approvers, then QA) and the
-- corrective action's two (its QA (the 'Quality / Probe' sub-role), then 8D QA), the
-- ECN's three (QA pre-approval, the sub-roles of the notice's departments, modules and flags, document control).
-- A TECN's cancellation or expiration goes to document control. A work request goes to the sub-roles of its
-- departments, modules and flags, then to the fab planners, then to operations for its execution (step 3), when
-- they may revise it and make its lots' travelers; the approval of step 3 closes it. A parts request goes to its
-- tech lead, then to the approvers, then to the buyers.
INSERT INTO Workflows (DocumentTypeID, WorkFlowNumber) VALUES (1, 1), (2, 1), (3, 1), (4, 1), (5, 1), (6, 1), (7, 1), (9, 1), (10, 1);

INSERT INTO WorkflowSteps (WorkflowID, WorkflowStepNumber, WorkFlowStepName, RoleID, RulesApply, AllowReject)
SELECT W.WorkflowID, S.StepNumber, S.StepName, R.RoleID, S.RulesApply, true
FROM (VALUES (1, 1, 'Disposition', 'Lot Disposition', true), (1, 2, 'QA', 'Lot Disposition QA', false),
        (2, 1, 'MRB Approval', 'MRB', false), (2, 2, 'MRB QA', 'MRB QA', false), (3, 1, 'QA Pre-Approval', 'ECN QA', false),
        (3, 2, 'Affected Areas Approval', 'ECN Approval', true), (3, 3, 'Document Control', 'ECN Document Control', false),
        (4, 1, 'E-TECN Approval', 'E-TECN', false),
        (5, 1, 'Cancellation / Expiration Approval', 'ECN Document Control', false),
        (6, 1, 'Work Request Approval', 'Lot Traveler', true), (6, 2, 'Fab Planner Approval', 'Lot Traveler Planner', false),
        (6, 3, 'Execution', 'Lot Traveler Execution', false), (7, 1, 'PCRB Approval', 'Change Control', false),
        (9, 1, 'QA Approval', 'Corrective Action', true),
        (9, 2, '8D QA Approval', '8D QA', false), (10, 1, 'Tech Lead Approval', 'Parts Request', false),
        (10, 2, 'Approval', 'Parts Request Approval', false), (10, 3, 'Purchasing', 'Parts Request Purchasing', false))
    AS S (DocumentTypeID, StepNumber, StepName, RoleName, RulesApply)
INNER JOIN Workflows W ON W.DocumentTypeID = S.DocumentTypeID AND W.WorkFlowNumber = 1
INNER JOIN Role R ON R.RoleName = S.RoleName
ORDER BY W.WorkflowID, S.StepNumber;

-- Adam and Beth approve (lot dispositions: Adam yield engineering, Beth fab and probe; Ada is QA, of MRBs too); Olivia may
-- create parts requests, whose approval goes to their tech lead, then to Beth (approver, then buyer).
INSERT INTO UserSubRole (UserID, SubRoleID)
SELECT U.UserID, V.SubRoleID
FROM (VALUES ('adam', 'Lot Disposition', 'Engineering'), ('adam', 'Lot Disposition', 'YE HEXFET'),
        ('adam', 'Lot Disposition', 'YE IGBT'), ('beth', 'Lot Disposition', 'Probe'),
        ('admin', 'Lot Disposition QA', 'QA'), ('admin', 'MRB QA', 'MRB QA'), ('adam', 'MRB', 'MRBApprover'),
        ('adam', 'ECN QA', 'QA Pre Approver'), ('adam', 'ECN Approval', 'Engineering'), ('beth', 'ECN Approval', 'Etch'),
        ('admin', 'ECN Approval', 'Quality'), ('admin', 'ECN Approval', 'Litho'), ('admin', 'ECN Approval', 'Environment'),
        ('admin', 'ECN Approval', 'Training Notification'), ('adam', 'Change Control', 'PCRB'),
        ('adam', 'Corrective Action', 'Quality / Probe'), ('beth', '8D QA', '8D QA'),
        ('beth', 'Lot Disposition', 'Fab'), ('beth', 'MRB', 'MRBApprover'), ('beth', 'ECN Document Control', 'Document Control Admin'),
        ('beth', 'Lot Traveler Planner', 'Fab Planner'), ('adam', 'Lot Traveler', 'Engineering'), ('adam', 'Lot Traveler', 'Etch'),
        ('admin', 'Lot Traveler', 'Operations'), ('admin', 'Lot Traveler Execution', 'Operations'), ('beth', 'Parts Request Approval', 'Approver'), ('beth', 'Parts Request Purchasing', 'Buyer'),
        ('olivia', 'Parts Request', 'Originator'))
    AS S (LoginID, RoleName, Item)
INNER JOIN Users U ON U.LoginID = S.LoginID
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN vSubRoles V ON V.RoleID = R.RoleID AND V.SubRoleCategoryItem = S.Item;

-- Lot disposition lookups, numbered as GlobalVars.LotStatusOption.
INSERT INTO LotStatusOption (LotStatusOptionID, LotStatusOption) VALUES
    (1, 'Release'), (2, 'Scrap'), (3, 'Not Available'), (4, 'M Suffix'), (5, 'Select Wafers'), (6, 'Close To QDB'),
    (7, 'Split Off Hold');

INSERT INTO Responsibility (ResponsibilityName) VALUES ('Fab'), ('Probe'), ('Supplier');
INSERT INTO ResponsibilityIssue (ResponsibilityID, Issue) VALUES
    (1, 'Litho'), (1, 'Etch'), (1, 'Implant'), (2, 'Probe Card'), (2, 'Tester'), (3, 'Wafer Quality');

-- SPN lots: three in the fab (below location 6300), two at probe (6400, 6600), one in the die bank (QDB), with
-- the standard costs of their parts (wafer cost, or die cost for lots counted in dies) and the yield
-- engineering sub-role of their family and generation.
INSERT INTO SPNLot (WP_LOT_NO, WP_STATUS, WP_PART_NUMBER, MP_PRODUCT_FAMILY, MP_DESCRIPTION, WP_CURRENT_QTY,
    WP_CURRENT_LOCATION, DieLotNumber, DiePartNo, DieCount, MP_QUALITY_CODE) VALUES
    ('L12340.1', 'Active', 'WIP-2001', 'HEXFET', 'HEXFET,GBP,G7,N,100V,TO220,HEX4', 25, '2100', 'D12340', 'DIE-2001', 0, 'A'),
    ('L12341.1', 'Hold', 'WIP-2001', 'HEXFET', 'HEXFET,GBP,G7,N,100V,TO220,HEX4', 24, '4200', 'D12341', 'DIE-2001', 0, 'A'),
    ('L12346.1', 'Hold', 'WIP-2001', 'HEXFET', 'HEXFET,GBP,G7,N,100V,TO220,HEX4', 25, '5100', 'D12346', 'DIE-2001', 0, 'A'),
    ('L12342.1', 'Hold', 'WIP-3001', 'IGBT', 'IGBT,GBP,G5,N,600V,TO247,HEX6', 25, '6400', 'D12342', 'DIE-3001', 12000, 'A'),
    ('L12343.1', 'Hold', 'WIP-3001', 'IGBT', 'IGBT,GBP,G5,N,600V,TO247,HEX6', 25, '6600', 'D12343', 'DIE-3001', 0, 'B'),
    ('L12344.1', 'Hold', 'WIP-2002', 'HEXFET', 'HEXFET,GBP,G8,P,60V,DPAK,HEX2', 0, 'QDB', 'D12344', 'DIE-2002', 5000, 'Q');

INSERT INTO StdCost (WIPWaferNo, DiePartNo, SourceFAB, Diameter, Silicon, Gen, Layers, HexSize, Voltage, Channel, Type,
    WaferCost, DieCost) VALUES
    ('WIP-2001', 'DIE-2001', 'FAB2', '200', 'EPI', '7', '4', 'HEX4', 100, 'N', 'HEXFET', 120.50, 0.02),
    ('WIP-3001', 'DIE-3001', 'FAB2', '200', 'FZ', '5', '5', 'HEX6', 600, 'N', 'IGBT', 150.00, 0.05),
    ('WIP-2002', 'DIE-2002', 'FAB2', '200', 'EPI', '8', '4', 'HEX2', 60, 'P', 'HEXFET', 95.00, 0.12);

-- MRB lookups, and SPN's tools. Lot L12350.1 went through etcher ETCH04 four days ago; L12350.2 split off it
-- after that (and L12350.3 off L12350.2), L12350.4 before it; L12350.5 split off after it but is scrapped (Z).
INSERT INTO Module (ModuleName) VALUES ('Etch'), ('Litho'), ('Implant');
INSERT INTO PartGroup (PartGroupName) VALUES ('HEXFET'), ('IGBT');
INSERT INTO RiskAssessment (RiskAssessmentName) VALUES ('Low'), ('Medium'), ('High');
INSERT INTO tblToolGroups2 (ToolID, ToolGroup) VALUES ('ETCH04 ', 'ETCH'), ('ETCH05', 'ETCH'), ('LITH01', 'LITHO');
INSERT INTO SPNLot (WP_LOT_NO, WP_STATUS, WP_PART_NUMBER, MP_PRODUCT_FAMILY, MP_DESCRIPTION, WP_CURRENT_QTY,
    WP_CURRENT_LOCATION, DieLotNumber, DiePartNo, DieCount, MP_QUALITY_CODE)
SELECT L.LotNo, L.Status, 'WIP-2001', 'HEXFET', 'HEXFET,GBP,G7,N,100V,TO220,HEX4', L.Qty, '4200', 'D12350', 'DIE-2001', 0, 'A'
FROM (VALUES ('L12350.1', 'Hold', 13), ('L12350.2', 'Active', 6), ('L12350.3', 'Active', 3), ('L12350.4', 'Active', 6),
        ('L12350.5', 'Z', 0)) AS L (LotNo, Status, Qty);
INSERT INTO vFAB2SPN_WO_RECORD (WO_LOT_NO, WO_STATION_ID, InTime, OutTime, WO_PARENT_LOT_NO, WO_ACTION) VALUES
    ('L12350.1', 'LITH01', current_date - 6, current_date - 6 + time '02:00', NULL, NULL),
    ('L12350.4', 'LITH01', current_date - 6 + time '03:00', current_date - 6 + time '05:00', 'L12350.1', 'SPLIT'),
    ('L12350.1', 'ETCH04', current_date - 4 + time '08:00', current_date - 4 + time '10:00', NULL, NULL),
    ('L12350.2', 'ETCH05', current_date - 3, current_date - 3 + time '01:00', 'L12350.1', 'SPLIT'),
    ('L12350.5', 'ETCH05', current_date - 3 + time '02:00', current_date - 3 + time '03:00', 'L12350.1', 'SPLIT'),
    ('L12350.3', 'LITH01', current_date - 2, current_date - 2 + time '01:00', 'L12350.2', 'SPLIT');

-- What an ECN may name.
INSERT INTO ECNModule (ModuleName) VALUES ('Etch'), ('Litho'), ('Implant');
INSERT INTO ECNArea (Area) VALUES ('Fab 1'), ('Fab 2');
INSERT INTO ECNTechnology (Technology) VALUES ('HEXFET'), ('IGBT');
INSERT INTO ECNAcknowledgementTrainingBy (AcknowledgementTrainingBy) VALUES ('Operators'), ('Technicians'), ('Engineers');
INSERT INTO ECNCategory (CategoryName) VALUES ('Process'), ('Equipment'), ('Material');
INSERT INTO ProductFamilies (ProductFamily) VALUES ('HEXFET'), ('IGBT');

-- SPN's HEXFET process flow, its parts and lots (L12345.1 is at oxidation, sequence 20), and the WIP parts with
-- their silicon (WIP-9001 is export controlled).
INSERT INTO vSPNPDB_FLOWLOCS (PROCESS, LOC, OPER, SEQ, OPDESC, AREA) VALUES
    ('HEXFET-FLOW', '1100', '1000', '10', 'Pre-clean', 'Diffusion'), ('HEXFET-FLOW', '2100', '1200', '20', 'Oxidation', 'Diffusion'),
    ('HEXFET-FLOW', '2100', '1300', '30', 'Anneal', 'Diffusion'), ('HEXFET-FLOW', '4200', '2000', '40', 'Gate etch', 'Etch'),
    ('HEXFET-FLOW', '5100', '3000', '50', 'Source implant', 'Implant');
INSERT INTO vFAB2SPN_MP_RECORD (MP_PART_NUMBER, MP_DESCRIPTION) VALUES
    ('WIP-1001', 'HEXFET,GBP,G7,N,100V,TO220,HEX4'), ('EPI-100', 'EPI silicon 100 mm'), ('EPI-200', 'EPI silicon 200 mm');
INSERT INTO vFAB2SPN_WP_RECORD (WP_LOT_NO, WP_CURRENT_QTY, WP_PART_NUMBER, WP_PROCESS, WP_CURRENT_LOCATION, WP_OPER_NO, WP_STATUS)
VALUES ('L12345.1', 25, 'WIP-1001', 'HEXFET-FLOW', '2100', '1200', 'Active'),
    ('L12347.1', 25, 'WIP-1001', 'HEXFET-FLOW', '1100', '1000', 'Active'),
    ('L12348.1', 20, 'WIP-1001', 'HEXFET-FLOW', '4200', '2000', 'Active');
INSERT INTO vWIPPartData (PartNumber, SiliconPart, ProcessFlow, PartDescription, IsITAR) VALUES
    ('WIP-1001', 'EPI-100', 'HEXFET-FLOW', 'HEXFET G7 100V', false),
    ('WIP-9001', 'EPI-200', 'HEXFET-FLOW', 'Radiation hardened HEXFET', true);

-- What a change control plan and its meetings name.
INSERT INTO CCGeneration (Generation) VALUES ('Gen 5'), ('Gen 7'), ('Gen 8');
INSERT INTO CCLogistics (Logistics) VALUES ('Wafer'), ('Die'), ('Package');
INSERT INTO CCProcess (Process) VALUES ('Litho'), ('Etch'), ('Implant'), ('Diffusion');
INSERT INTO CCPCRValue (PCRValueID, PCRValueName) VALUES ('PCR1', 'Qualification plan'), ('PCR2', 'Qualification results'),
    ('PCR3', 'Release');
INSERT INTO CCSite (SiteID, SiteName) VALUES ('FAB2', 'Fab 2'), ('ASSY', 'Assembly'), ('TEST', 'Test');

INSERT INTO vFamilyGenYESubRole (FamilyGen, SubRoleCategoryItem) VALUES
    ('HEXFET-7', 'YE HEXFET'), ('HEXFET-8', 'YE HEXFET'), ('IGBT-5', 'YE IGBT'), ('IGBT_MA-5', 'YE IGBT');

-- A few of Olivia's documents, number 1 of each type (ECN 2 is a TECN expiring in five days; ECN 3 a TECN that
-- expired yesterday, its expiration waiting for document control's approval). Lot disposition 1
-- has lot L12340.1, five of its wafers scrapped, the rest released: its routing calls for 'YE HEXFET' (Adam)
-- and 'Fab' (Beth), who have yet to approve step 1; then Ada approves step 2 (QA).
INSERT INTO LotDisposition (Title, IssueDescription, IssueDate, SubmitedDate, OriginatorID, ReasonForDisposition,
    ResponsibilityID, ResponsibilityIssueID, CurrentStep, LastUpdatedBy, LastUpdateDate)
VALUES ('Scratched wafers after litho rework', 'Scratches on lot L12340.1 after rework at litho.',
    now() - interval '3 days', now() - interval '2 days', 2, 'Five wafers scratched through; the others are in spec.',
    1, 1, 1, 2, now() - interval '2 days');
INSERT INTO LotDispositionDepartment (IssueID, DepartmentID) VALUES (1, 2);
INSERT INTO Lot (IssueID, LotNumber, DieLotNumber, Description, WipPartNo, DiePartNo, ProductFamily, Gen, Channel, Hexsize,
    Voltage, WaferCount, DieCount, Location, TotalCost, LotStatusOptionID, QualityCode)
VALUES (1, 'L12340.1', 'D12340', 'HEXFET,GBP,G7,N,100V,TO220,HEX4', 'WIP-2001', 'DIE-2001', 'HEXFET', '7', 'N', 'HEX4',
    100, 25, 0, '2100', 3012.50, 5, 'A');
INSERT INTO ScrapLot (IssueID, LotNo, ScrapCount, ReleaseCount, Lot1State, Lot2State, Lot3State, Lot4State, Lot5State,
    Lot6State, Lot7State, Lot8State, Lot9State, Lot10State, Lot11State, Lot12State, Lot13State, Lot14State, Lot15State,
    Lot16State, Lot17State, Lot18State, Lot19State, Lot20State, Lot21State, Lot22State, Lot23State, Lot24State, Lot25State)
VALUES (1, 'L12340.1', 5, 20, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);

INSERT INTO MRB (Title, OriginatorID, Owner, MRBRaisedDate, ApprovalStatus, IssueDescription, CurrentStep)
VALUES ('Etch chamber particle excursion', 2, 2, now() - interval '5 days', 0, 'Particles on lots through etcher 4.', 1);
-- MRB 1 holds lot L12340.1 (scrap), whose hold flag SPN has applied.
INSERT INTO MRBDisposition (MRBNumber, DispositionType, DispositionName, CloseToQDBOptionID) VALUES (1, 'S', 'Scrap', 0);
INSERT INTO MRBLot (MRBNumber, LotNumber, Status, DispoType, DieLotNumber, Description, WipPartNo, DiePartNo, ProductFamily,
    Gen, Channel, Hexsize, Voltage, WaferCount, Location, TotalCost, QualityCode)
VALUES (1, 'L12340.1', 'Active', 'S', 'D12340', 'HEXFET,GBP,G7,N,100V,TO220,HEX4', 'WIP-2001', 'DIE-2001', 'HEXFET', '7',
    'N', 'HEX4', 100, 25, '2100', 3012.50, 'A');
INSERT INTO MRBLotsToBeSentToSPN (MRBNumber, LotNumber, DispoType, AddRemoveChangeMRBFlag, IsDirty, SentToSPN,
    MRBLotLastSentToSPNDatetime)
VALUES (1, 'L12340.1', 'S', 'A', false, true, now() - interval '4 days');
INSERT INTO MRBHoldFlagReport (MRBNumber, LotNo, TransactionType, PartNo, CurrentLocation, CurrentOperation, StartQty,
    CurrentQty, LotStatus, OperStatus, Successful, Comment, CurrentMRBHoldLocation, CurrentMRBHoldOperation,
    CurrentMRB_DispoType, MRB_DispoType, TransactionDateTime)
VALUES (1, 'L12340.1', 'ADD', 'WIP-2001', '2100', '1200', 25, 25, 'Hold', 'Wait', 'Y', 'MRB hold set', '2100', '1200',
    'S', 'S', now() - interval '4 days');

INSERT INTO ECN (Title, IssueDate, SubmitedDate, OriginatorID, IsECN, CurrentStep, ReasonForChange, DescriptionOfChange)
VALUES ('New anneal recipe for metal 2', now() - interval '2 days', now() - interval '1 day', 2, true, 1,
    'Lower via resistance.', 'Anneal at 400 C instead of 420 C.');
INSERT INTO ECN (Title, IssueDate, SubmitedDate, CloseDate, OriginatorID, IsTECN, CurrentStep, ExpirationDate,
    ReasonForChange, DescriptionOfChange)
VALUES ('Skip second particle inspection on line 2', now() - interval '20 days', now() - interval '19 days',
    now() - interval '18 days', 2, true, 1, current_date + 5, 'Inspection tool down.', 'Skip the step until it is back.');
INSERT INTO ECN (Title, IssueDate, SubmitedDate, CloseDate, OriginatorID, IsTECN, CurrentStep, ExpirationDate,
    ExpirationInProgress, ReasonForChange, DescriptionOfChange)
VALUES ('Temporary etch recipe on etcher 5', now() - interval '40 days', now() - interval '39 days',
    now() - interval '38 days', 2, true, 1, current_date - 1, true, 'Chamber qualification pending.',
    'Run the backup recipe until the chamber is qualified.');

INSERT INTO LTWorkRequest (SWRNumber, Title, OriginatorID, OriginatedDate, SubmitedDate, CurrentStep, PurposeOfRequest,
    WIPPartNumber, ProcessFlow, RevisionCreatedBy, RevisionCreateDate)
VALUES (1, 'Split lot for implant dose study', 2, now() - interval '4 days', now() - interval '3 days', 1,
    'Compare three implant doses.', 'WIP-1001', 'HEXFET-FLOW', 2, now() - interval '4 days');
INSERT INTO LTLot (WorkRequestID, LotNumber, WIPPartNumber, WaferQty, Location, Operation, LotStatus, LotUploadedBy)
VALUES (1, 'L12345.1', 'WIP-1001', 25, '2100', '1200', 'Active', 2);

INSERT INTO CCChangeControl (OwnerID, Title, ChangeLevel, StartDate, ReasonForChange, ChangeDescription)
VALUES (2, 'Second photoresist supplier', 2, now() - interval '10 days', 'Supply risk.', 'Qualify a second supplier.');
INSERT INTO CCMeeting (PlanNumber, MeetingDate) VALUES (1, now() - interval '7 days');
INSERT INTO CCMeetingActionItem (MeetingID, ActionItemName, ResponsibleID, Gating, DueDate)
VALUES (1, 'Run the new resist on three lots', '3', 'Yes', current_date + 14);

-- Audit and corrective action lookups.
INSERT INTO _8DAuditType (AuditTypeName) VALUES ('Internal'), ('Customer'), ('5S');
INSERT INTO _8DAuditedArea (AuditedAreaName) VALUES ('Wet Etch'), ('Litho'), ('Warehouse');
INSERT INTO _8DAuditFindingCategory (AuditFindingCategoryName) VALUES ('Safety'), ('Documentation'), ('Housekeeping');
INSERT INTO _8DCASource (CASourceName) VALUES ('Audit'), ('Customer Complaint'), ('Internal');
INSERT INTO _8DRiskAssessmentArea (RiskAssessmentAreaName) VALUES ('Product'), ('Process'), ('Safety');
INSERT INTO _8DD5D6Improvement (D5D6ImprovementName) VALUES ('Poka-yoke'), ('Procedure'), ('Training');

INSERT INTO _8DCorrectiveAction (CATitle, RequestorID, IssueDate, CAType, D1AssigneeID, D8DueDate)
VALUES ('Unlabelled chemicals at the wet benches', 2, now() - interval '5 days', '8D', 3, current_date + 30);

INSERT INTO _8DAudit (OriginatorID, AuditTitle, AuditScore, AuditDate, Auditees)
VALUES (2, 'Cleanroom 5S audit', 85, now() - interval '6 days', 'Wet etch area');
INSERT INTO _8DAuditFinding (AuditNo, Findings, FindingType, AuditFindingCategoryID, CANo)
VALUES (1, 'Chemicals stored without labels', 'Minor', '1,3', 1);
UPDATE _8DCorrectiveAction SET RelatedAudit = 1, CASourceID = 1 WHERE CANo = 1;
INSERT INTO _8DAuditAuditor (AuditNo, AuditorID) VALUES (1, 3);
INSERT INTO _8DAuditAuditType (AuditNo, AuditTypeID) VALUES (1, 3);
INSERT INTO _8DAuditAuditedArea (AuditNo, AuditedAreaID) VALUES (1, 1);

INSERT INTO PartsRequest (Title, CreateDate, SubmitDate, OriginatorID, RequestorID, TechLeadID, Description, CurrentStep)
VALUES ('Spare end effector for robot 3', now() - interval '2 days', now() - interval '1 day', 2, 2, 3,
    'The spare broke during maintenance.', 1);

-- Step 1 approvals: pending for Adam and Beth (Adam has approved MRB 1 already).
INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, SubRoleID, ItemStatus, NotifyDate, AssignedDate, CompletedDate)
SELECT S.IssueID, S.DocumentTypeID, 1, U.UserID, V.SubRoleID, S.ItemStatus, now() - interval '1 day', now() - interval '1 day',
    CASE WHEN S.ItemStatus = 1 THEN now() END
FROM (VALUES (1, 1, 'adam', 'Lot Disposition', 'Engineering', 0), (1, 1, 'beth', 'Lot Disposition', 'Fab', 0),
        (1, 2, 'adam', 'MRB', 'MRBApprover', 1), (1, 2, 'beth', 'MRB', 'MRBApprover', 0),
        (1, 3, 'adam', 'ECN QA', 'QA Pre Approver', 0), (3, 5, 'beth', 'ECN Document Control', 'Document Control Admin', 0), (1, 6, 'beth', 'Lot Traveler Planner', 'Fab Planner', 0),
        (1, 10, 'adam', 'Parts Request', 'Tech Lead', 0))
    AS S (IssueID, DocumentTypeID, LoginID, RoleName, Item, ItemStatus)
INNER JOIN Users U ON U.LoginID = S.LoginID
INNER JOIN Role R ON R.RoleName = S.RoleName
INNER JOIN vSubRoles V ON V.RoleID = R.RoleID AND V.SubRoleCategoryItem = S.Item
ORDER BY S.DocumentTypeID, U.UserID;
