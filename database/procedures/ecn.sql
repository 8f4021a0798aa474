-- Procedures of ECN, TECN and E-TECN (document types 3, 4 and 5).

-- All ECNs, TECNs and E-TECNs, for the Home list.
CREATE FUNCTION ECNGetECNList()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    WHERE D.DocumentTypeID = 3
    ORDER BY D.IssueID DESC;
$$;

-- The user's ECNs and TECNs that wait for an approval (of the notice, an extension, a cancellation or an expiration).
CREATE FUNCTION ECNGetECN_TECNPendingApprovalsByOriginator(_UserID integer)
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    WHERE D.DocumentTypeID = 3 AND D.OriginatorID = _UserID AND D.PendingApprovers IS NOT NULL
    ORDER BY D.IssueID DESC;
$$;

-- The user's approved TECNs and E-TECNs whose expiration (or extension) date passed in the last _DaysBefore days.
CREATE FUNCTION ECNGetExpiredTECNByOriginator(_UserID integer, _DaysBefore integer)
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    INNER JOIN ECN E ON E.ECNNumber = D.IssueID
    WHERE D.DocumentTypeID = 3 AND D.OriginatorID = _UserID AND E.CloseDate IS NOT NULL
        AND NOT E.Cancelled AND NOT E.Converted
        AND D.ExpirationDate < current_date AND D.ExpirationDate >= current_date - _DaysBefore
    ORDER BY D.ExpirationDate DESC;
$$;

-- The user's TECNs and E-TECNs converted to an ECN in the last _DaysBefore days.
CREATE FUNCTION ECNGetTECNConvertedToECNByOriginator(_UserID integer, _DaysBefore integer)
RETURNS TABLE (IssueID integer, DocumentType text, Title text, Originator text, IssueDate timestamp, SubmitedDate timestamp,
    CloseDate timestamp, ExpirationDate timestamp, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT D.IssueID, D.DocumentType, D.Title, D.Originator, D.IssueDate, D.SubmitedDate,
        D.CloseDate, D.ExpirationDate, 'Converted to ECN ' || E.ConvertedToNumber, D.PendingApprovers
    FROM vDocuments D
    INNER JOIN ECN E ON E.ECNNumber = D.IssueID
    INNER JOIN ECN N ON N.ECNNumber = E.ConvertedToNumber
    WHERE D.DocumentTypeID = 3 AND D.OriginatorID = _UserID AND (E.IsTECN OR E.IsEmergencyTECN)
        AND E.Converted AND N.IsECN AND N.IssueDate >= current_date - _DaysBefore
    ORDER BY N.IssueDate DESC;
$$;

-- The user's approved TECNs and E-TECNs that expire (or end their extension) within the next _DaysBefore days.
CREATE FUNCTION ECNGetExpiringTECNByOriginator(_UserID integer, _DaysBefore integer)
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    INNER JOIN ECN E ON E.ECNNumber = D.IssueID
    WHERE D.DocumentTypeID = 3 AND D.OriginatorID = _UserID AND E.CloseDate IS NOT NULL
        AND NOT E.Cancelled AND NOT E.Converted AND NOT E.ExpirationProcessed
        AND D.ExpirationDate >= current_date AND D.ExpirationDate < current_date + _DaysBefore + 1
    ORDER BY D.ExpirationDate;
$$;

-- Marks the notice deleted, ends its pending approvals and logs it.
CREATE FUNCTION ECNDeleteDocument(_UserID integer, _ECNNumber integer, _ECNType text) RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN SET Deleted = true, LastUpdatedBy = _UserID, LastUpdateDate = now() WHERE ECNNumber = _ECNNumber;
    UPDATE Approval SET ItemStatus = 6, CompletedDate = now()
    WHERE DocumentTypeID IN (3, 4, 5) AND IssueID = _ECNNumber AND ItemStatus = 0;
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    SELECT _ECNNumber, COALESCE((SELECT LoginID FROM Users WHERE UserID = _UserID), _UserID::text), _ECNType, 'Delete',
        _ECNType || ' ' || _ECNNumber || ' deleted';
$$;

-- Whether the user may see and submit the notice: one that is export controlled (RH only, not also AU,
-- industrial or MA) only a user with ITAR access (SAM) may.
CREATE FUNCTION ECNAllowedITAR(_ECNNumber integer, _UserID integer) RETURNS integer
LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM ECN E WHERE E.ECNNumber = _ECNNumber
                                 AND E.IsRH AND NOT E.IsAU AND NOT E.IsIndustrial AND NOT E.IsMA)
                 AND NOT EXISTS (SELECT 1 FROM Users U INNER JOIN SAMUsers S ON S.UserID = U.LoginID
                                 WHERE U.UserID = _UserID AND S.HasITARAccess = '1')
           THEN 0 ELSE 1 END;
$$;

-- A new draft of the originator.
CREATE FUNCTION ECNInsertItem(INOUT _ECNNumber integer, _OriginatorID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO ECN (OriginatorID, IssueDate, LastUpdatedBy, LastUpdateDate) VALUES (_OriginatorID, now(), _OriginatorID, now())
    RETURNING ECNNumber INTO _ECNNumber;
END $$;

CREATE FUNCTION ECNUpdate(_ECNNumber integer, _Title text, _IsECN boolean, _IsTECN boolean, _IsEmergencyTECN boolean,
    _ExpirationDate timestamp, _ExtensionDate timestamp, _CancellationDate timestamp, _AcknowledgementRequired boolean,
    _TrainingRequired boolean, _AreaID integer, _TechnologyID integer, _PCRBRequired boolean, _PCRBNumber text,
    _TestProgramChangeRequired boolean, _MetrologyChangeRequired boolean, _SPCChangeRequired boolean,
    _NewPartFlowRequired boolean, _SPNChangeRequired boolean, _ImplementationDetails text, _ImpactOnEnvironment integer,
    _ImpactOnEnvironmentDescription text, _ImpactOnCapacity integer, _ImpactOnCapacityDescription text, _IsMA boolean,
    _IsRH boolean, _IsAU boolean, _IsIndustrial boolean, _MaterialConsumptionChangeRequired integer,
    _MaterialConsumptionChangeDescription text, _ReasonForChange text, _DescriptionOfChange text, _NotAFlowChange boolean,
    _AttachECN_TECNToLots boolean, _SPNFlowChangeAtSingleStep boolean, _SPNFlowChangeAtMultipleSteps boolean,
    _CategoryID integer, _FIChangeRequired boolean, _NumberOfLotsAffected text, _RecipeChange boolean, _IsDocEC boolean)
RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN SET Title = _Title, IsECN = _IsECN, IsTECN = _IsTECN, IsEmergencyTECN = _IsEmergencyTECN,
        ExpirationDate = _ExpirationDate, ExtensionDate = _ExtensionDate, CancellationDate = _CancellationDate,
        AcknowledgementRequired = _AcknowledgementRequired, TrainingRequired = _TrainingRequired, AreaID = _AreaID,
        TechnologyID = _TechnologyID, PCRBRequired = _PCRBRequired, PCRBNumber = _PCRBNumber,
        TestProgramChangeRequired = _TestProgramChangeRequired::integer, MetrologyChangeRequired = _MetrologyChangeRequired,
        SPCChangeRequired = _SPCChangeRequired::integer, NewPartFlowRequired = _NewPartFlowRequired::integer,
        SPNChangeRequired = _SPNChangeRequired::integer, ImplementationDetails = _ImplementationDetails,
        ImpactOnEnvironment = _ImpactOnEnvironment, ImpactOnEnvironmentDescription = _ImpactOnEnvironmentDescription,
        ImpactOnCapacity = _ImpactOnCapacity, ImpactOnCapacityDescription = _ImpactOnCapacityDescription, IsMA = _IsMA,
        IsRH = _IsRH, IsAU = _IsAU, IsIndustrial = _IsIndustrial,
        MaterialConsumptionChangeRequired = _MaterialConsumptionChangeRequired,
        MaterialConsumptionChangeDescription = _MaterialConsumptionChangeDescription, ReasonForChange = _ReasonForChange,
        DescriptionOfChange = _DescriptionOfChange, NotAFlowChange = _NotAFlowChange,
        AttachECN_TECNToLots = _AttachECN_TECNToLots, SPNFlowChangeAtSingleStep = _SPNFlowChangeAtSingleStep,
        SPNFlowChangeAtMultipleSteps = _SPNFlowChangeAtMultipleSteps, CategoryID = _CategoryID,
        FIChangeRequired = _FIChangeRequired::integer, NumberOfLotsAffected = _NumberOfLotsAffected,
        RecipeChange = _RecipeChange, IsDocEC = _IsDocEC, LastUpdateDate = now(), LastUpdateTimeStamp = now()
    WHERE ECNNumber = _ECNNumber;
$$;

-- The lists of a notice: each is deleted whole, then its items inserted one by one.
CREATE FUNCTION ECNDeleteAffectedDepartments(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAffectedDepartment WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertAffectedDepartments(_ECNNumber integer, _DepartmentID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAffectedDepartment VALUES (_ECNNumber, _DepartmentID) ON CONFLICT DO NOTHING';
CREATE FUNCTION ECNDeleteAffectedModules(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAffectedModule WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertAffectedModules(_ECNNumber integer, _ModuleID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAffectedModule VALUES (_ECNNumber, _ModuleID) ON CONFLICT DO NOTHING';
CREATE FUNCTION ECNDeleteAffectedAreas(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAffectedArea WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertAffectedAreas(_ECNNumber integer, _AreaID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAffectedArea VALUES (_ECNNumber, _AreaID) ON CONFLICT DO NOTHING';
CREATE FUNCTION ECNDeleteAffectedTechnologies(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAffectedTechnology WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertAffectedTechnologies(_ECNNumber integer, _TechnologyID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAffectedTechnology VALUES (_ECNNumber, _TechnologyID) ON CONFLICT DO NOTHING';
CREATE FUNCTION ECNDeleteAcknowledgementBy(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAcknowledgementBy WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertAcknowledgementBy(_ECNNumber integer, _AcknowledgementByID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAcknowledgementBy VALUES (_ECNNumber, _AcknowledgementByID) ON CONFLICT DO NOTHING';
CREATE FUNCTION ECNDeleteTrainingBy(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNTrainingBy WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertTrainingBy(_ECNNumber integer, _TrainingByID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNTrainingBy VALUES (_ECNNumber, _TrainingByID) ON CONFLICT DO NOTHING';
CREATE FUNCTION ECNDeleteAffectedProductFamilies(_ECNNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAffectedProductFamily WHERE ECNNumber = _ECNNumber';
CREATE FUNCTION ECNInsertAffectedProductFamilies(_ECNNumber integer, _ProductFamilyID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAffectedProductFamily VALUES (_ECNNumber, _ProductFamilyID) ON CONFLICT DO NOTHING';

-- A notice for reading: the header with the names of its originator and of the holder of its edit lock, then
-- the ids of its departments, modules, areas, technologies, acknowledgements, trainings and product families.
CREATE FUNCTION ECNGetItemForRead(_ECNNumber integer, _UserID integer, INOUT _IsITAR integer, OUT _Header refcursor,
    OUT _Departments refcursor, OUT _Modules refcursor, OUT _Areas refcursor, OUT _Technologies refcursor,
    OUT _Acknowledgements refcursor, OUT _Trainings refcursor, OUT _ProductFamilies refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    _IsITAR := ECNAllowedITAR(_ECNNumber, _UserID);
    OPEN _Header FOR
        SELECT E.*, O.FirstName || ' ' || O.LastName AS OriginatorName, L.FirstName || ' ' || L.LastName AS RecordLockByName
        FROM ECN E LEFT JOIN Users O ON O.UserID = E.OriginatorID LEFT JOIN Users L ON L.UserID = E.RecordLockedBy
        WHERE E.ECNNumber = _ECNNumber;
    OPEN _Departments FOR SELECT DepartmentID FROM ECNAffectedDepartment WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Modules FOR SELECT ModuleID FROM ECNAffectedModule WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Areas FOR SELECT AreaID FROM ECNAffectedArea WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Technologies FOR SELECT TechnologyID FROM ECNAffectedTechnology WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Acknowledgements FOR SELECT AcknowledgementByID FROM ECNAcknowledgementBy WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Trainings FOR SELECT TrainingByID FROM ECNTrainingBy WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _ProductFamilies FOR SELECT ProductFamilyID FROM ECNAffectedProductFamily WHERE ECNNumber = _ECNNumber ORDER BY 1;
END $$;

-- The same, for editing: first takes the edit lock for the user unless someone else holds it.
CREATE FUNCTION ECNGetItem(_ECNNumber integer, _UserID integer, INOUT _IsITAR integer, OUT _Header refcursor,
    OUT _Departments refcursor, OUT _Modules refcursor, OUT _Areas refcursor, OUT _Technologies refcursor,
    OUT _Acknowledgements refcursor, OUT _Trainings refcursor, OUT _ProductFamilies refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE ECN SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE ECNNumber = _ECNNumber AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID);
    SELECT * INTO _IsITAR, _Header, _Departments, _Modules, _Areas, _Technologies, _Acknowledgements, _Trainings,
        _ProductFamilies
    FROM ECNGetItemForRead(_ECNNumber, _UserID, _IsITAR);
END $$;

-- Releases the edit lock the user holds (_UserID -1: whoever holds it).
CREATE FUNCTION ECNReleaseLockOnECNDocuments(_IssueID integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE ECNNumber = _IssueID AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

-- The header alone.
CREATE FUNCTION ECNGetECNData(_ECNNumber integer) RETURNS SETOF ECN
LANGUAGE sql AS 'SELECT * FROM ECN WHERE ECNNumber = _ECNNumber';

-- _Result: 1 when a change control plan (PCRB) of that number exists, else 0.
CREATE FUNCTION ECNPCRBExists(_PCRB integer, INOUT _Result integer)
LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM CCChangeControl WHERE PlanNumber = _PCRB) THEN 1 ELSE 0 END;
$$;

-- The lookups of the form.
CREATE FUNCTION ECNGetDepartments() RETURNS TABLE (DepartmentID integer, DepartmentName text)
LANGUAGE sql AS $$
    SELECT C.SubRoleCategoryID, C.SubRoleCategoryItem FROM SubRoleCategory C WHERE C.SubRoleCategory = 'Department'
    ORDER BY C.SubRoleCategoryItem;
$$;

CREATE FUNCTION ECNGetModules() RETURNS SETOF ECNModule
LANGUAGE sql AS 'SELECT * FROM ECNModule ORDER BY ModuleName';
CREATE FUNCTION ECNGetCategories() RETURNS SETOF ECNCategory
LANGUAGE sql AS 'SELECT * FROM ECNCategory ORDER BY CategoryName';
CREATE FUNCTION ECNGetProductFamilies() RETURNS SETOF ProductFamilies
LANGUAGE sql AS 'SELECT * FROM ProductFamilies ORDER BY ProductFamily';

-- The notice's approval log (of its approval, extensions, cancellation and expiration), oldest first.
CREATE FUNCTION ECNGetECNApprovalLogHistory(_ECNNumber integer)
RETURNS TABLE (ApprovalLogID integer, FullName text, Operation text, SubRole text, OperationTime timestamp, Comments text)
LANGUAGE sql AS $$
    SELECT L.ApprovalLogID, U.FirstName || ' ' || U.LastName, L.OperationType, V.SubRoleCategoryItem, L.OperationTime,
        L.OperationLog
    FROM ApprovalLog L
    LEFT JOIN Users U ON U.UserID = L.UserID
    LEFT JOIN vSubRoles V ON V.SubRoleID = L.SubRoleID
    WHERE L.IssueID = _ECNNumber AND L.DocumentTypeID IN (3, 4, 5)
    ORDER BY L.OperationTime, L.ApprovalLogID;
$$;

-- The notice as its PDF shows it: the header, then the names of its departments and modules, its attachments,
-- its approval log, and the names of its areas, technologies, acknowledgements, trainings and product families.
CREATE FUNCTION ECNGetPdfItem(_ECNNumber integer, OUT _Header refcursor, OUT _Departments refcursor,
    OUT _Modules refcursor, OUT _Attachments refcursor, OUT _ApprovalLog refcursor, OUT _Areas refcursor,
    OUT _Technologies refcursor, OUT _Acknowledgements refcursor, OUT _Trainings refcursor,
    OUT _ProductFamilies refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    OPEN _Header FOR
        SELECT E.*, O.FirstName || ' ' || O.LastName AS OriginatorName
        FROM ECN E LEFT JOIN Users O ON O.UserID = E.OriginatorID WHERE E.ECNNumber = _ECNNumber;
    OPEN _Departments FOR
        SELECT C.SubRoleCategoryItem FROM ECNAffectedDepartment A INNER JOIN SubRoleCategory C ON C.SubRoleCategoryID = A.DepartmentID
        WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Modules FOR
        SELECT M.ModuleName FROM ECNAffectedModule A INNER JOIN ECNModule M ON M.ModuleID = A.ModuleID
        WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Attachments FOR SELECT FileName FROM ECNAttachment WHERE ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _ApprovalLog FOR SELECT * FROM ECNGetECNApprovalLogHistory(_ECNNumber);
    OPEN _Areas FOR
        SELECT R.Area FROM ECNAffectedArea A INNER JOIN ECNArea R ON R.AreaID = A.AreaID WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Technologies FOR
        SELECT T.Technology FROM ECNAffectedTechnology A INNER JOIN ECNTechnology T ON T.TechnologyID = A.TechnologyID
        WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Acknowledgements FOR
        SELECT T.AcknowledgementTrainingBy FROM ECNAcknowledgementBy A
        INNER JOIN ECNAcknowledgementTrainingBy T ON T.AcknowledgementTrainingByID = A.AcknowledgementByID
        WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _Trainings FOR
        SELECT T.AcknowledgementTrainingBy FROM ECNTrainingBy A
        INNER JOIN ECNAcknowledgementTrainingBy T ON T.AcknowledgementTrainingByID = A.TrainingByID
        WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
    OPEN _ProductFamilies FOR
        SELECT P.ProductFamily FROM ECNAffectedProductFamily A INNER JOIN ProductFamilies P ON P.ProductFamilyID = A.ProductFamilyID
        WHERE A.ECNNumber = _ECNNumber ORDER BY 1;
END $$;

-- Attachments.
CREATE FUNCTION ECNInsertAttachment(_ECNNumber integer, _UserID integer, _FileName text) RETURNS void
LANGUAGE sql AS 'INSERT INTO ECNAttachment (ECNNumber, UserID, FileName) VALUES (_ECNNumber, _UserID, _FileName)';
CREATE FUNCTION ECNDeleteAttachment(_AttachmentID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM ECNAttachment WHERE AttachmentID = _AttachmentID';
CREATE FUNCTION ECNGetFileName(_AttachmentID text) RETURNS TABLE (FileName text)
LANGUAGE sql AS 'SELECT FileName FROM ECNAttachment WHERE AttachmentID = _AttachmentID::integer';

-- Whom the approval steps, and the end of a notice, are told to.

-- The originator, told of a rejection.
CREATE FUNCTION ECNGetRejectionOrginatorEmailList(_ECNNumber integer) RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT U.Email FROM ECN E INNER JOIN Users U ON U.UserID = E.OriginatorID
    WHERE E.ECNNumber = _ECNNumber AND U.Email IS NOT NULL;
$$;

-- Who is told that a notice's approval, cancellation or expiration ended: its originator and its approvers.
CREATE FUNCTION ECNGetETECNApprovalNotificationList(_ECNNumber integer) RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT U.Email FROM Users U
    WHERE U.Email IS NOT NULL AND (U.UserID IN (SELECT OriginatorID FROM ECN WHERE ECNNumber = _ECNNumber)
        OR U.UserID IN (SELECT UserID FROM Approval WHERE IssueID = _ECNNumber AND DocumentTypeID IN (3, 4, 5)))
    ORDER BY U.UserID;
$$;

CREATE FUNCTION ECN_TECNCancelledApprovalNotifyList(_ECNNumber integer) RETURNS TABLE (Email text)
LANGUAGE sql AS 'SELECT * FROM ECNGetETECNApprovalNotificationList(_ECNNumber)';

-- Submits a draft: step 1 with its approvals, unless the user may not submit an export-controlled notice
-- (_AllowedITAR 0). An E-TECN's approvers are those its originator picks (ECNInsertEmergencyECNApprovers).
CREATE FUNCTION ECNSubmitForApproval(_ECNNumber integer, _UserID integer, _DocumentTypeID integer,
    _SubRoleCategoriesClause text, OUT _AppoverCount integer, OUT _AllowedITAR integer)
LANGUAGE plpgsql AS $$
DECLARE
    _WorkFlowNumber integer;
BEGIN
    _AppoverCount := 0;
    _AllowedITAR := ECNAllowedITAR(_ECNNumber, _UserID);
    IF _AllowedITAR = 0 THEN
        RETURN;
    END IF;
    UPDATE ECN SET SubmitedDate = now(), CurrentStep = 1, LastUpdatedBy = _UserID, LastUpdateDate = now()
    WHERE ECNNumber = _ECNNumber AND CurrentStep = 0 AND NOT Deleted
    RETURNING WorkFlowNumber INTO _WorkFlowNumber;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'ECN % is not a draft', _ECNNumber;
    END IF;
    IF _DocumentTypeID <> 4 THEN
        _AppoverCount := InsertStepApprovals(_DocumentTypeID, _ECNNumber, _WorkFlowNumber, 1, _SubRoleCategoriesClause);
    END IF;
    PERFORM InsertApprovalLogByDocument(_ECNNumber, _UserID, 'Submit', NULL, 'Submitted for approval', _DocumentTypeID);
END $$;

-- Adds a picked approver (an id as text; '' adds nobody) of an E-TECN at the step, under the E-TECN sub-role of
-- the item (Engineering or Operations); returns his e-mail.
CREATE FUNCTION ECNInsertEmergencyECNApprovers(_ECNNumber integer, _Step integer, _UserID text, _DocumentTypeID integer,
    _SubRoleCategoryName text, INOUT _Email text)
LANGUAGE plpgsql AS $$
DECLARE
    _Approver integer := NULLIF(trim(_UserID), '')::integer;
BEGIN
    IF _Approver IS NULL THEN
        RETURN;
    END IF;
    SELECT Email INTO _Email FROM Users WHERE UserID = _Approver AND IsActive;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % is not an active user', _Approver;
    END IF;
    INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, SubRoleID, ItemStatus, NotifyDate, AssignedDate, RoleAssignedDate)
    SELECT _ECNNumber, _DocumentTypeID, _Step, _Approver,
        (SELECT V.SubRoleID FROM Workflows W INNER JOIN WorkflowSteps S ON S.WorkflowID = W.WorkflowID
             INNER JOIN vSubRoles V ON V.RoleID = S.RoleID
         WHERE W.DocumentTypeID = _DocumentTypeID AND S.WorkflowStepNumber = _Step
             AND V.SubRoleCategoryItem = _SubRoleCategoryName LIMIT 1),
        0, now(), now(), now()
    WHERE NOT EXISTS (SELECT 1 FROM Approval WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _ECNNumber
                          AND Step = _Step AND UserID = _Approver AND ItemStatus = 0);
END $$;

-- Converts the notice (an approved TECN) to a new notice of the given type: a copy of it with the new description,
-- reason and category, submitted at step 1. The old one is locked as converted until the new one is approved
-- (ECNCancelECN) or rejected (ECNResetTECNAtRejection).
CREATE FUNCTION ECNReSubmitForApproval(_ECNNumber integer, _UserID integer, _DocumentTypeID integer,
    _SubRoleCategoriesClause text, OUT _AppoverCount integer, _DescriptionOfChange text, _ReasonForChange text,
    _NewECNTypeString text, OUT _NewECNNumber integer, _CategoryID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO ECN (Title, IssueDate, SubmitedDate, OriginatorID, IsECN, IsTECN, IsEmergencyTECN, ExpirationDate,
        AcknowledgementRequired, TrainingRequired, AreaID, TechnologyID, PCRBRequired, PCRBNumber, TestProgramChangeRequired,
        SPCChangeRequired, NewPartFlowRequired, SPNChangeRequired, FIChangeRequired, MetrologyChangeRequired,
        ImplementationDetails, ImpactOnEnvironment, ImpactOnEnvironmentDescription, ImpactOnCapacity,
        ImpactOnCapacityDescription, IsMA, IsRH, IsAU, IsIndustrial, MaterialConsumptionChangeRequired,
        MaterialConsumptionChangeDescription, ReasonForChange, DescriptionOfChange, NotAFlowChange, AttachECN_TECNToLots,
        SPNFlowChangeAtSingleStep, SPNFlowChangeAtMultipleSteps, CurrentStep, ConvertedFromNumber, CategoryID,
        NumberOfLotsAffected, RecipeChange, IsDocEC, LastUpdatedBy, LastUpdateDate)
    SELECT Title, now(), now(), OriginatorID, _NewECNTypeString = 'ECN', _NewECNTypeString = 'TECN',
        _NewECNTypeString = 'E-TECN', CASE WHEN _NewECNTypeString <> 'ECN' THEN ExpirationDate END,
        AcknowledgementRequired, TrainingRequired, AreaID, TechnologyID, PCRBRequired, PCRBNumber, TestProgramChangeRequired,
        SPCChangeRequired, NewPartFlowRequired, SPNChangeRequired, FIChangeRequired, MetrologyChangeRequired,
        ImplementationDetails, ImpactOnEnvironment, ImpactOnEnvironmentDescription, ImpactOnCapacity,
        ImpactOnCapacityDescription, IsMA, IsRH, IsAU, IsIndustrial, MaterialConsumptionChangeRequired,
        MaterialConsumptionChangeDescription, _ReasonForChange, _DescriptionOfChange, NotAFlowChange, AttachECN_TECNToLots,
        SPNFlowChangeAtSingleStep, SPNFlowChangeAtMultipleSteps, 1, ECNNumber, NULLIF(_CategoryID, 0),
        NumberOfLotsAffected, RecipeChange, IsDocEC, _UserID, now()
    FROM ECN WHERE ECNNumber = _ECNNumber AND CloseDate IS NOT NULL AND NOT Converted AND NOT Cancelled
    RETURNING ECNNumber INTO _NewECNNumber;
    IF _NewECNNumber IS NULL THEN
        RAISE EXCEPTION 'ECN % is not an approved notice that may be converted', _ECNNumber;
    END IF;
    INSERT INTO ECNAffectedDepartment SELECT _NewECNNumber, DepartmentID FROM ECNAffectedDepartment WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNAffectedModule SELECT _NewECNNumber, ModuleID FROM ECNAffectedModule WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNAffectedArea SELECT _NewECNNumber, AreaID FROM ECNAffectedArea WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNAffectedTechnology SELECT _NewECNNumber, TechnologyID FROM ECNAffectedTechnology WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNAcknowledgementBy SELECT _NewECNNumber, AcknowledgementByID FROM ECNAcknowledgementBy WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNTrainingBy SELECT _NewECNNumber, TrainingByID FROM ECNTrainingBy WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNAffectedProductFamily
    SELECT _NewECNNumber, ProductFamilyID FROM ECNAffectedProductFamily WHERE ECNNumber = _ECNNumber;
    INSERT INTO ECNAttachment (ECNNumber, FileName, UserID, UploadDate)
    SELECT _NewECNNumber, FileName, UserID, UploadDate FROM ECNAttachment WHERE ECNNumber = _ECNNumber;

    UPDATE ECN SET Converted = true, ConvertedToNumber = _NewECNNumber, ConvertedToType = _NewECNTypeString,
        ReSubmitted = true, LockedForConversion = true, ConversionApprovalInProgress = true, ConversionRejected = false
    WHERE ECNNumber = _ECNNumber;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _NewECNNumber, 1, 1, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_NewECNNumber, _UserID, 'Submit', NULL,
        'Converted from ' || _ECNNumber || ' and submitted for approval', _DocumentTypeID);
END $$;

-- The source TECN of an approved conversion is cancelled.
CREATE FUNCTION ECNCancelECN(_IssueID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN SET Cancelled = true, CancellationApproved = true, CancellationApprovalDate = now(),
        LockedForConversion = false, ConversionApprovalInProgress = false
    WHERE ECNNumber = _IssueID;
$$;

-- The conversion of the source TECN of a rejected ECN is undone: the TECN stands as it was.
CREATE FUNCTION ECNResetTECNAtRejection(_ECNNumber integer, _UserID integer, _DocumentTypeID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN T SET Converted = false, ConvertedToNumber = NULL, ConvertedToType = NULL, ReSubmitted = false,
        LockedForConversion = false, ConversionApprovalInProgress = false, ConversionRejected = true
    FROM ECN N WHERE N.ECNNumber = _ECNNumber AND T.ECNNumber = N.ConvertedFromNumber;
$$;

-- Starts the approval of a TECN's cancellation (_OperationType 1) or expiration (2) at the step.
CREATE FUNCTION ECNSubmitCancellation_Expiration(_ECNNumber integer, _UserID integer, _DocumentTypeID integer, _ECNType text,
    _Step integer, _SubRoleCategoriesClause text, _OperationType integer, OUT _AppoverCount integer)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE ECN SET CurrentStep = _Step,
        CancellationInProgress = _OperationType = 1, CancellationDate = CASE WHEN _OperationType = 1 THEN now() ELSE CancellationDate END,
        ExpirationInProgress = _OperationType = 2, LastUpdatedBy = _UserID, LastUpdateDate = now()
    WHERE ECNNumber = _ECNNumber AND CloseDate IS NOT NULL AND NOT Cancelled AND NOT ExpirationProcessed
        AND NOT CancellationInProgress AND NOT ExpirationInProgress;
    IF NOT FOUND THEN
        RAISE EXCEPTION '% % is not an approved notice in force', _ECNType, _ECNNumber;
    END IF;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _ECNNumber, 1, _Step, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_ECNNumber, _UserID, CASE WHEN _OperationType = 1 THEN 'Cancel' ELSE 'Expire' END,
        NULL, 'Submitted for approval', _DocumentTypeID);
END $$;

-- Asks for the extension of an approved TECN to the date: its approval starts again at step 1.
CREATE FUNCTION ECN_TECNExtensionSubmitForApproval(_ECNNumber integer, _UserID integer, _DocumentTypeID integer,
    _TECNExtensionDate timestamp, _SubRoleCategoriesClause text, OUT _AppoverCount integer)
LANGUAGE plpgsql AS $$
DECLARE
    _WorkFlowNumber integer;
BEGIN
    UPDATE ECN SET TECNExtensionState = true, PendingExtensionDate = _TECNExtensionDate, CurrentStep = 1,
        LastUpdatedBy = _UserID, LastUpdateDate = now()
    WHERE ECNNumber = _ECNNumber AND (IsTECN OR IsEmergencyTECN) AND CloseDate IS NOT NULL AND NOT TECNExtensionState
        AND NOT Cancelled AND NOT Converted AND NOT ExpirationProcessed AND NOT CancellationInProgress
        AND NOT ExpirationInProgress
    RETURNING WorkFlowNumber INTO _WorkFlowNumber;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'TECN % is not an approved TECN in force', _ECNNumber;
    END IF;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _ECNNumber, _WorkFlowNumber, 1, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_ECNNumber, _UserID, 'Extension', NULL,
        'Extension to ' || to_char(_TECNExtensionDate, 'YYYY-MM-DD') || ' submitted for approval', _DocumentTypeID);
END $$;

CREATE FUNCTION ECN_TECNExtensionLogUpdate(_ECNNumber integer, _ExtensionDate timestamp) RETURNS void
LANGUAGE sql AS 'INSERT INTO TECNExtensionLog (ECNNumber, ExtensionDate) VALUES (_ECNNumber, _ExtensionDate)';

-- Rejects a TECN's extension: its pending approvals end, and the TECN stands approved as it was.
CREATE FUNCTION ECN_TECNExtensionRejection(_ECNNumber integer, _CurrentStep integer, _UserID integer,
    _DocumentTypeID integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE Approval SET ItemStatus = CASE WHEN UserID = _UserID AND Step = _CurrentStep THEN 2 ELSE 6 END,
        CompletedDate = now()
    WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _ECNNumber AND ItemStatus = 0;
    UPDATE ECN SET TECNExtensionState = false, PendingExtensionDate = NULL WHERE ECNNumber = _ECNNumber;
    PERFORM InsertApprovalLogByDocument(_ECNNumber, _UserID, 'Reject', NULL, 'Extension rejected at step ' || _CurrentStep,
        _DocumentTypeID);
END $$;

-- _TECNExtensionState: whether an extension of the notice is in approval (it may not be submitted then).
CREATE FUNCTION ECNCanSubmitECN(_ECNNumber integer, INOUT _TECNExtensionState boolean)
LANGUAGE sql AS 'SELECT COALESCE((SELECT TECNExtensionState FROM ECN WHERE ECNNumber = _ECNNumber), false)';

CREATE FUNCTION ECNSaveAfterSubmitByApprover(_ECNNumber integer, _ImplementationDetails text) RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN SET ImplementationDetails = _ImplementationDetails, LastUpdateDate = now() WHERE ECNNumber = _ECNNumber;
$$;

-- Gives the notice to another originator, and logs it.
CREATE FUNCTION ECNReassignOriginator(_ECNNumber integer, _NewOriginatorID integer, _Comments text, _UserID integer)
RETURNS void
LANGUAGE sql AS $$
    UPDATE ECN SET OriginatorID = _NewOriginatorID, LastUpdatedBy = _UserID, LastUpdateDate = now()
    WHERE ECNNumber = _ECNNumber;
    SELECT InsertApprovalLogByDocument(_ECNNumber, _UserID, 'Originator re-assigned', NULL,
        'To user ' || _NewOriginatorID || COALESCE(': ' || NULLIF(_Comments, ''), ''), 3);
$$;

CREATE FUNCTION ECNInsertECNTypeChangeLog(_ECNNumber integer, _UserID integer, _ECNTypeFrom text, _ECNTypeTo text)
RETURNS void
LANGUAGE sql AS $$
    INSERT INTO ECNTypeChangeLog (ECNNumber, UserID, ECNTypeFrom, ECNTypeTo) VALUES (_ECNNumber, _UserID, _ECNTypeFrom, _ECNTypeTo);
$$;
