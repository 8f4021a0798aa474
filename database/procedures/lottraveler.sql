-- Procedures of Special Work Requests and Lot Travelers (document type 6).

-- The current revision of every work request, for the Home list; IssueID is the SWR number (the list
-- opens its lots by SWR number), WorkRequestID the current revision's ID (the list opens it).
CREATE FUNCTION LTGetWorkRequests()
RETURNS TABLE (IssueID integer, WorkRequestID integer, DocumentType text, Title text, Originator text, IssueDate timestamp,
    SubmitedDate timestamp, CloseDate timestamp, ExpirationDate timestamp, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT WR.SWRNumber, WR.ID, D.DocumentType, D.Title, D.Originator, D.IssueDate, D.SubmitedDate,
        D.CloseDate, D.ExpirationDate, D.Status, D.PendingApprovers
    FROM vDocuments D
    INNER JOIN LTWorkRequest WR ON WR.ID = D.IssueID
    WHERE D.DocumentTypeID = 6
    ORDER BY WR.SWRNumber DESC;
$$;

-- Work requests. A request's revisions share its SWRNumber; one is current. Its approval: step 1 the
-- sub-roles of its departments, modules and flags (WorkflowDMO.LotTravelerAndApprove), step 2 the fab planners, step 3 its
-- execution, when operations may revise it; the approval of step 3 closes it.

-- Whether the user may see the request: an export-controlled one (IsITAR) only a user with ITAR access may.
CREATE FUNCTION LTAllowedITAR(_WorkRequestID integer, _UserID integer) RETURNS integer
LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM LTWorkRequest WHERE ID = _WorkRequestID AND IsITAR)
                 AND NOT EXISTS (SELECT 1 FROM Users U INNER JOIN SAMUsers S ON S.UserID = U.LoginID
                                 WHERE U.UserID = _UserID AND S.HasITARAccess = '1')
           THEN 0 ELSE 1 END;
$$;

-- Whether the user holds the edit lock of the request.
CREATE FUNCTION LTHoldsLock(_WorkRequestID integer, _UserID integer) RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT EXISTS (SELECT 1 FROM LTWorkRequest WHERE ID = _WorkRequestID AND RecordLockIndicator AND RecordLockedBy = _UserID);
$$;

-- Whether the user may change the request: takes its edit lock for the user unless someone else holds it (the
-- user's own reloaded page may have released it), then whether the user holds it.
CREATE FUNCTION LTTakeLock(_WorkRequestID integer, _UserID integer) RETURNS boolean
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE LTWorkRequest SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE ID = _WorkRequestID AND NOT RecordLockIndicator;
    RETURN LTHoldsLock(_WorkRequestID, _UserID);
END $$;

-- A new draft (SWR number: the next one), locked for its originator.
CREATE FUNCTION LTInsertWorkRequest(INOUT _ID integer, _OriginatorID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO LTWorkRequest (SWRNumber, OriginatorID, OriginatedDate, RecordLockIndicator, RecordLockedBy, RecordLockedDate,
        RevisionCreatedBy, LastUpdateBy, LastUpdateDate)
    SELECT COALESCE(max(SWRNumber), 0) + 1, _OriginatorID, now(), true, _OriginatorID, now(), _OriginatorID, _OriginatorID, now()
    FROM LTWorkRequest
    RETURNING ID INTO _ID;
END $$;

-- A request for reading: the header with its originator, lock holder and number of lots, then the ids of its
-- departments and modules.
CREATE FUNCTION LTGetWorkRequestItemForRead(_WorkRequestID integer, _UserID integer, INOUT _IsITAR integer,
    OUT _Header refcursor, OUT _Departments refcursor, OUT _Modules refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    _IsITAR := LTAllowedITAR(_WorkRequestID, _UserID);
    OPEN _Header FOR
        SELECT W.*, O.FirstName || ' ' || O.LastName AS OriginatorName, L.FirstName || ' ' || L.LastName AS RecordLockByName,
            (SELECT count(*)::integer FROM LTLot WHERE WorkRequestID = W.ID) AS LotCount
        FROM LTWorkRequest W LEFT JOIN Users O ON O.UserID = W.OriginatorID LEFT JOIN Users L ON L.UserID = W.RecordLockedBy
        WHERE W.ID = _WorkRequestID;
    OPEN _Departments FOR SELECT DepartmentID FROM LTAffectedDepartment WHERE LTWorkRequestID = _WorkRequestID ORDER BY 1;
    OPEN _Modules FOR SELECT ModuleID FROM LTAffectedModule WHERE LTWorkRequestID = _WorkRequestID ORDER BY 1;
END $$;

-- The same, for editing: first takes the edit lock for the user unless someone else holds it.
CREATE FUNCTION LTGetWorkRequestItem(_WorkRequestID integer, _UserID integer, INOUT _IsITAR integer,
    OUT _Header refcursor, OUT _Departments refcursor, OUT _Modules refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE LTWorkRequest SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE ID = _WorkRequestID AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID);
    SELECT * INTO _IsITAR, _Header, _Departments, _Modules FROM LTGetWorkRequestItemForRead(_WorkRequestID, _UserID, _IsITAR);
END $$;

CREATE FUNCTION LTReleaseLockOnDocuments(_WorkRequestID integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LTWorkRequest SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE ID = _WorkRequestID AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

CREATE FUNCTION LTIsWorkRequestDocLockedByUser(_WorkRequestID integer, _UserID integer) RETURNS TABLE (Locked integer)
LANGUAGE sql AS 'SELECT LTHoldsLock(_WorkRequestID, _UserID)::integer';

-- Saves the header; _Result -1 (and nothing saved) when someone else holds the edit lock.
CREATE FUNCTION LTUpdateWorkRequest(_LTWorkRequestID integer, _Title text, _LotType text, _EngLotStartRequired integer,
    _LotTypeConversion integer, _QualLot integer, _PurposeOfRequest text, _PlannedLotStartDate timestamp,
    _PlannedScheduledCloseDate timestamp, _ChargeDepartment text, _AllocationToUse text, _PredictedCyleTime integer,
    _DeptChargedForRawWafers text, _StartQty integer, _TotalQty integer, _WIPArea text, _LotStartDate timestamp, _LotNumber text,
    _WIPPartNumber text, _PartDescription text, _DefaultEPISiliconPartNumber text, _RecordSiliconLotInSPNTapeTagTotrav integer,
    _SiliconLotNoCassette1 text, _ProcessFlow text, _EmployeeID text, _VerbComment text, _SiliconOnHand boolean,
    _SiliconExpectedDueDate timestamp, _SiliconComments text, _ReticleOnHand boolean, _ReticleExpectedDueDate timestamp,
    _ReticleComments text, _SPNTransferOnHand boolean, _SPNTransferExpectedDueDate timestamp, _SPNTransferComments text,
    _ProbeCardOnHand boolean, _ProbeCardExpectedDueDate timestamp, _ProbeCardComments text, _ProbeRecipeOnHand boolean,
    _ProbeRecipeExpectedDueDate timestamp, _ProbeRecipeComments text, _ProcessChangeDetailsOnHand boolean,
    _ProcessChangeDetailsDueDate timestamp, _LotStartCheckListComments text, _PCRBNumber text, _LastUpdateBy integer,
    INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT LTTakeLock(_LTWorkRequestID, _LastUpdateBy) THEN
        _Result := -1;
        RETURN;
    END IF;
    UPDATE LTWorkRequest SET Title = _Title, LotType = NULLIF(_LotType, ''), EngLotStartRequired = COALESCE(_EngLotStartRequired, 0),
        LotTypeConversion = COALESCE(_LotTypeConversion, 0), QualLot = _QualLot, PurposeOfRequest = _PurposeOfRequest,
        PlannedLotStartDate = _PlannedLotStartDate, PlannedScheduledCloseDate = _PlannedScheduledCloseDate,
        ChargeDepartment = _ChargeDepartment, AllocationToUse = _AllocationToUse, PredictedCyleTime = _PredictedCyleTime,
        DeptChargedForRawWafers = _DeptChargedForRawWafers, StartQty = _StartQty, TotalQty = _TotalQty, WIPArea = _WIPArea,
        LotStartDate = _LotStartDate, LotNumber = _LotNumber, WIPPartNumber = _WIPPartNumber,
        PartDescription = _PartDescription, DefaultEPISiliconPartNumber = _DefaultEPISiliconPartNumber,
        RecordSiliconLotInSPNTapeTagTotrav = _RecordSiliconLotInSPNTapeTagTotrav, SiliconLotNoCassette1 = _SiliconLotNoCassette1,
        ProcessFlow = _ProcessFlow, EmployeeID = _EmployeeID, VerbComment = _VerbComment, SiliconOnHand = _SiliconOnHand,
        SiliconExpectedDueDate = _SiliconExpectedDueDate, SiliconComments = _SiliconComments, ReticleOnHand = _ReticleOnHand,
        ReticleExpectedDueDate = _ReticleExpectedDueDate, ReticleComments = _ReticleComments,
        SPNTransferOnHand = _SPNTransferOnHand, SPNTransferExpectedDueDate = _SPNTransferExpectedDueDate,
        SPNTransferComments = _SPNTransferComments, ProbeCardOnHand = _ProbeCardOnHand,
        ProbeCardExpectedDueDate = _ProbeCardExpectedDueDate, ProbeCardComments = _ProbeCardComments,
        ProbeRecipeOnHand = _ProbeRecipeOnHand, ProbeRecipeExpectedDueDate = _ProbeRecipeExpectedDueDate,
        ProbeRecipeComments = _ProbeRecipeComments, ProcessChangeDetailsOnHand = _ProcessChangeDetailsOnHand,
        ProcessChangeDetailsDueDate = _ProcessChangeDetailsDueDate, LotStartCheckListComments = _LotStartCheckListComments,
        PCRBNumber = _PCRBNumber, LastUpdateBy = _LastUpdateBy, LastUpdateDate = now()
    WHERE ID = _LTWorkRequestID;
    _Result := 1;
END $$;

CREATE FUNCTION LTDeleteAffectedDepartments(_WorkRequestID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTAffectedDepartment WHERE LTWorkRequestID = _WorkRequestID';
CREATE FUNCTION LTInsertAffectedDepartments(_WorkRequestID integer, _DepartmentID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO LTAffectedDepartment (LTWorkRequestID, DepartmentID) VALUES (_WorkRequestID, _DepartmentID)';
CREATE FUNCTION LTDeleteAffectedModules(_WorkRequestID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTAffectedModule WHERE LTWorkRequestID = _WorkRequestID';
CREATE FUNCTION LTInsertAffectedModules(_WorkRequestID integer, _ModuleID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO LTAffectedModule (LTWorkRequestID, ModuleID) VALUES (_WorkRequestID, _ModuleID)';

-- A request for an export-controlled WIP part is ITAR.
CREATE FUNCTION LTUpdateIsITAR(_WorkRequestID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LTWorkRequest W SET IsITAR = EXISTS (SELECT 1 FROM vWIPPartData P WHERE P.PartNumber = W.WIPPartNumber AND P.IsITAR)
    WHERE W.ID = _WorkRequestID;
$$;

-- The lookups of the form: the departments and the modules.
CREATE FUNCTION GetDepartments() RETURNS TABLE (DepartmentID integer, DepartmentName text)
LANGUAGE sql AS $$
    SELECT C.SubRoleCategoryID, C.SubRoleCategoryItem FROM SubRoleCategory C WHERE C.SubRoleCategory = 'Department'
    ORDER BY C.SubRoleCategoryItem;
$$;

CREATE FUNCTION GetModules() RETURNS SETOF Module
LANGUAGE sql AS 'SELECT * FROM Module ORDER BY ModuleName';

-- Materials: changed only by the holder of the request's edit lock (_Result -1 otherwise).
CREATE FUNCTION LTGetMaterialDetails(_workRequestID integer) RETURNS SETOF LTMaterial
LANGUAGE sql AS 'SELECT * FROM LTMaterial WHERE LTWorkRequestID = _workRequestID ORDER BY ID';

CREATE FUNCTION LTInsertMaterialDetail(INOUT _LTMaterialID integer, _EPISiliconPartNumber text, _Quantity integer,
    _Source text, _Supplier text, _LTWorkRequestID integer, _UpdatedBy integer, INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT LTTakeLock(_LTWorkRequestID, _UpdatedBy) THEN
        _Result := -1;
        RETURN;
    END IF;
    INSERT INTO LTMaterial (LTWorkRequestID, WIPPartNumber, EPISiliconPartNumber, Quantity, Source, Supplier, UpdatedBy)
    SELECT _LTWorkRequestID, WIPPartNumber, _EPISiliconPartNumber, _Quantity, _Source, _Supplier, _UpdatedBy
    FROM LTWorkRequest WHERE ID = _LTWorkRequestID
    RETURNING ID INTO _LTMaterialID;
    _Result := 1;
END $$;

CREATE FUNCTION LTUpdateMaterialDetail(_LTMaterialID integer, _EPISiliconPartNumber text, _Quantity integer, _Source text,
    _Supplier text, _UpdatedBy integer, INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT LTTakeLock((SELECT LTWorkRequestID FROM LTMaterial WHERE ID = _LTMaterialID), _UpdatedBy) THEN
        _Result := -1;
        RETURN;
    END IF;
    UPDATE LTMaterial SET EPISiliconPartNumber = _EPISiliconPartNumber, Quantity = _Quantity, Source = _Source,
        Supplier = _Supplier, UpdatedBy = _UpdatedBy
    WHERE ID = _LTMaterialID;
    _Result := 1;
END $$;

CREATE FUNCTION LTDeleteMaterial(_LTMaterialID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTMaterial WHERE ID = _LTMaterialID';

-- In a new revision: the copy of the material, hold step or attachment of the revision before it.
CREATE FUNCTION LTUpdateMaterialDetailRevision(_LTMaterialID integer, _EPISiliconPartNumber text, _Quantity integer,
    _Source text, _Supplier text, _PreviousMaterialID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LTMaterial SET EPISiliconPartNumber = _EPISiliconPartNumber, Quantity = _Quantity, Source = _Source, Supplier = _Supplier
    WHERE PreviousMaterialID = _PreviousMaterialID;
$$;

CREATE FUNCTION LTDeleteMaterialRevision(_MaterialID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTMaterial WHERE PreviousMaterialID = _MaterialID';

-- Hold steps, with the names of their files.
CREATE FUNCTION LTGetHoldSteps(_workRequestID integer)
RETURNS TABLE (ID integer, LTWorkRequestID integer, BaseFlow text, Location text, OperSequence text, Operation text,
    OperationDescription text, ChangeInstructions text, UpdatedBy integer, PreviousHoldStepID integer, FileNames text,
    Revision integer, SWRNumber integer, currentStep integer)
LANGUAGE sql AS $$
    SELECT H.ID, H.LTWorkRequestID, H.BaseFlow, H.Location, H.OperSequence, H.Operation, H.OperationDescription,
        H.ChangeInstructions, H.UpdatedBy, H.PreviousHoldStepID,
        (SELECT string_agg(A.FileName, ', ' ORDER BY A.ID) FROM LTWorkRequestAttachment A WHERE A.LTHoldStepID = H.ID),
        W.Revision, W.SWRNumber, W.CurrentStep
    FROM LTHoldStep H INNER JOIN LTWorkRequest W ON W.ID = H.LTWorkRequestID
    WHERE H.LTWorkRequestID = _workRequestID
    ORDER BY H.OperSequence, H.ID;
$$;

CREATE FUNCTION LTGetHoldStep(_HoldStepID integer)
RETURNS TABLE (ID integer, LTWorkRequestID integer, BaseFlow text, Location text, OperSequence text, Operation text,
    OperationDescription text, ChangeInstructions text, UpdatedBy integer, PreviousHoldStepID integer, FileNames text,
    Revision integer, SWRNumber integer, currentStep integer)
LANGUAGE sql AS $$
    SELECT S.* FROM LTHoldStep H, LTGetHoldSteps(H.LTWorkRequestID) S WHERE H.ID = _HoldStepID AND S.ID = H.ID;
$$;

CREATE FUNCTION LTInsertHoldStep(INOUT _LTHoldStepID integer, _BaseFlow text, _BaseFlowLocation text,
    _BaseFlowOperationSeq text, _BaseFlowOperation text, _OperationDescription text, _ChangeInstruction text,
    _LTWorkRequestID integer, _UpdatedBy integer, INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO LTHoldStep (LTWorkRequestID, BaseFlow, Location, OperSequence, Operation, OperationDescription, ChangeInstructions,
        UpdatedBy)
    VALUES (_LTWorkRequestID, _BaseFlow, _BaseFlowLocation, _BaseFlowOperationSeq, _BaseFlowOperation, _OperationDescription,
        _ChangeInstruction, _UpdatedBy)
    RETURNING ID INTO _LTHoldStepID;
    _Result := 1;
END $$;

CREATE FUNCTION LTUpdateHoldStep(INOUT _LTHoldStepID integer, _BaseFlow text, _BaseFlowOperationSeq text,
    _BaseFlowLocation text, _BaseFlowOperation text, _OperationDescription text, _ChangeInstruction text,
    _LTWorkRequestID integer, _UpdatedBy integer)
LANGUAGE sql AS $$
    UPDATE LTHoldStep SET BaseFlow = _BaseFlow, Location = _BaseFlowLocation, OperSequence = _BaseFlowOperationSeq,
        Operation = _BaseFlowOperation, OperationDescription = _OperationDescription, ChangeInstructions = _ChangeInstruction,
        UpdatedBy = _UpdatedBy
    WHERE ID = _LTHoldStepID
    RETURNING ID;
$$;

CREATE FUNCTION LTDeleteHoldStep(_HoldStepID integer, _UpdatedBy integer, INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT LTTakeLock((SELECT LTWorkRequestID FROM LTHoldStep WHERE ID = _HoldStepID), _UpdatedBy) THEN
        _Result := -1;
        RETURN;
    END IF;
    DELETE FROM LTWorkRequestAttachment WHERE LTHoldStepID = _HoldStepID;
    DELETE FROM LTHoldStep WHERE ID = _HoldStepID;
    _Result := 1;
END $$;

CREATE FUNCTION LTInsertHoldStepRevision(INOUT _LTHoldStepID integer, _BaseFlow text, _BaseFlowLocation text,
    _BaseFlowOperationSeq text, _BaseFlowOperation text, _OperationDescription text, _ChangeInstruction text,
    _LTWorkRequestID integer, _UpdatedBy integer)
LANGUAGE sql AS $$
    INSERT INTO LTHoldStep (LTWorkRequestID, BaseFlow, Location, OperSequence, Operation, OperationDescription, ChangeInstructions,
        UpdatedBy)
    VALUES (_LTWorkRequestID, _BaseFlow, _BaseFlowLocation, _BaseFlowOperationSeq, _BaseFlowOperation, _OperationDescription,
        _ChangeInstruction, _UpdatedBy)
    RETURNING ID;
$$;

CREATE FUNCTION LTUpdateHoldStepRevision(INOUT _LTHoldStepID integer, _BaseFlowLocation text, _BaseFlowOperationSeq text,
    _BaseFlowOperation text, _OperationDescription text, _ChangeInstruction text, _LTWorkRequestID integer,
    _UpdatedBy integer)
LANGUAGE sql AS $$
    UPDATE LTHoldStep SET Location = _BaseFlowLocation, OperSequence = _BaseFlowOperationSeq, Operation = _BaseFlowOperation,
        OperationDescription = _OperationDescription, ChangeInstructions = _ChangeInstruction, UpdatedBy = _UpdatedBy
    WHERE PreviousHoldStepID = _LTHoldStepID AND LTWorkRequestID = _LTWorkRequestID
    RETURNING ID;
$$;

CREATE FUNCTION LTDeleteHoldStepRevision(_HoldStepID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM LTWorkRequestAttachment WHERE LTHoldStepID IN (SELECT ID FROM LTHoldStep WHERE PreviousHoldStepID = _HoldStepID);
    DELETE FROM LTHoldStep WHERE PreviousHoldStepID = _HoldStepID;
$$;

-- Attachments of requests (LTHoldStepID -1) and of hold steps, with who uploaded them.
CREATE VIEW vLTWorkRequestAttachment AS
    SELECT A.ID, A.FileGUID, A.FileName, A.DocType, A.Comments, A.UploadDateTime, A.LTHoldStepID,
        U.FirstName || ' ' || U.LastName AS UploadedByName, A.UploadedByID, W.Revision, A.WorkRequestID, W.SWRNumber,
        substring(A.FileName FROM '\.[^.]*$') AS FileExtension, A.PreviousWorkRequestAttachmentID
    FROM LTWorkRequestAttachment A
    INNER JOIN LTWorkRequest W ON W.ID = A.WorkRequestID
    LEFT JOIN Users U ON U.UserID = A.UploadedByID;

CREATE FUNCTION LTGetWorkRequestAttachments(_WorkRequestID integer) RETURNS SETOF vLTWorkRequestAttachment
LANGUAGE sql AS 'SELECT * FROM vLTWorkRequestAttachment WHERE WorkRequestID = _WorkRequestID AND LTHoldStepID = -1 ORDER BY ID';

CREATE FUNCTION LTGetHoldStepAttachments(_HoldStepID integer) RETURNS SETOF vLTWorkRequestAttachment
LANGUAGE sql AS 'SELECT * FROM vLTWorkRequestAttachment WHERE LTHoldStepID = _HoldStepID ORDER BY ID';

CREATE FUNCTION LTInsertWorkRequestAttachment(_WorkRequestID integer, _FileName text, _FileGUID text, _DocType text,
    _UploadedByID integer, _Comments text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LTWorkRequestAttachment (WorkRequestID, FileName, FileGUID, DocType, UploadedByID, Comments)
    VALUES (_WorkRequestID, _FileName, _FileGUID, _DocType, _UploadedByID, _Comments);
$$;

CREATE FUNCTION LTInsertHoldStepAttachment(_HoldStepID integer, _FileName text, _FileGUID text, _DocType text,
    _UploadedByID integer, _Comments text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LTWorkRequestAttachment (WorkRequestID, LTHoldStepID, FileName, FileGUID, DocType, UploadedByID, Comments)
    SELECT LTWorkRequestID, ID, _FileName, _FileGUID, _DocType, _UploadedByID, _Comments FROM LTHoldStep WHERE ID = _HoldStepID;
$$;

CREATE FUNCTION LTUpdateWorkRequestAttachment(_WorkRequestAttachmentID integer, _DocType text, _Comments text) RETURNS void
LANGUAGE sql AS 'UPDATE LTWorkRequestAttachment SET DocType = _DocType, Comments = _Comments WHERE ID = _WorkRequestAttachmentID';

CREATE FUNCTION LTDeleteWorkRequestAttachment(_WorkRequestAttachmentID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTWorkRequestAttachment WHERE ID = _WorkRequestAttachmentID';

CREATE FUNCTION LTGetFileName(_FileGUID text, _TypeOfDoc integer) RETURNS TABLE (FileName text)
LANGUAGE sql AS $$
    SELECT FileName FROM LTWorkRequestAttachment WHERE FileGUID = _FileGUID AND _TypeOfDoc <> 1
    UNION ALL
    SELECT FileName FROM LTLotTravAttachment WHERE FileGUID = _FileGUID AND _TypeOfDoc = 1
    LIMIT 1;
$$;

-- In the new revision of a request (the first change of a revising session): the copies of the revision
-- before it, found by the row they came from (_WorkRequestID and _HoldStepID are the old ones).
CREATE FUNCTION LTInsertWorkRequestAttachmentRevision(_WorkRequestID integer, _FileName text, _FileGUID text, _DocType text,
    _UploadedByID integer, _Comments text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LTWorkRequestAttachment (WorkRequestID, FileName, FileGUID, DocType, UploadedByID, Comments)
    SELECT ID, _FileName, _FileGUID, _DocType, _UploadedByID, _Comments FROM LTWorkRequest WHERE PreviousWorkRequestID = _WorkRequestID;
$$;

CREATE FUNCTION LTInsertHoldStepAttachmentRevision(_HoldStepID integer, _FileName text, _FileGUID text, _DocType text,
    _UploadedByID integer, _Comments text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LTWorkRequestAttachment (WorkRequestID, LTHoldStepID, FileName, FileGUID, DocType, UploadedByID, Comments)
    SELECT LTWorkRequestID, ID, _FileName, _FileGUID, _DocType, _UploadedByID, _Comments
    FROM LTHoldStep WHERE PreviousHoldStepID = _HoldStepID;
$$;

CREATE FUNCTION LTUpdateWorkRequestAttachmentRevision(_WorkRequestAttachmentID integer, _FileName text, _DocType text,
    _Comments text, _PreviousWorkRequestAttachmentID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LTWorkRequestAttachment SET DocType = _DocType, Comments = _Comments
    WHERE PreviousWorkRequestAttachmentID = _PreviousWorkRequestAttachmentID;
$$;

CREATE FUNCTION LTDeleteWorkRequestAttachmentRevision(_WorkRequestAttachmentID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTWorkRequestAttachment WHERE PreviousWorkRequestAttachmentID = _WorkRequestAttachmentID';

-- Makes a new revision of an approved request (revision + 1, the current one) from the fields given and its
-- lists, locked for the user, who revises it: its departments, modules, materials, hold steps and
-- attachments are copied, its lots and pending approvals move to it.
CREATE FUNCTION LTCreateWorkRequestRevision(_UserID integer, _ChangeComments text, _CurrentStep integer,
    _LTWorkRequestID integer, _Title text, _LotType text, _EngLotStartRequired integer, _LotTypeConversion integer,
    _QualLot integer, _PurposeOfRequest text, _PlannedLotStartDate timestamp, _PlannedScheduledCloseDate timestamp,
    _ChargeDepartment text, _AllocationToUse text, _PredictedCyleTime integer, _DeptChargedForRawWafers text,
    _StartQty integer, _TotalQty integer, _WIPArea text, _LotStartDate timestamp, _LotNumber text, _WIPPartNumber text,
    _PartDescription text, _DefaultEPISiliconPartNumber text, _ProcessFlow text, _EmployeeID text, _VerbComment text,
    _RecordSiliconLotInSPNTapeTagTotrav integer, _SiliconLotNoCassette1 text, _SiliconOnHand boolean,
    _SiliconExpectedDueDate timestamp, _SiliconComments text, _ReticleOnHand boolean, _ReticleExpectedDueDate timestamp,
    _ReticleComments text, _SPNTransferOnHand boolean, _SPNTransferExpectedDueDate timestamp, _SPNTransferComments text,
    _ProbeCardOnHand boolean, _ProbeCardExpectedDueDate timestamp, _ProbeCardComments text, _ProbeRecipeOnHand boolean,
    _ProbeRecipeExpectedDueDate timestamp, _ProbeRecipeComments text, _LotStartCheckListComments text,
    _ProcessChangeDetailsOnHand boolean, _ProcessChangeDetailsDueDate timestamp, _PCRBNumber text,
    INOUT _NewWorkRequestID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO LTWorkRequest (SWRNumber, Revision, IsCurrentRevision, PreviousWorkRequestID, RecordLockIndicator, RecordLockedBy,
        RecordLockedDate, CurrentStep, WorkFlowNumber, Status, OriginatorID, OriginatedDate, SubmitedDate, IsITAR, Title, LotType,
        PCRBNumber, EngLotStartRequired, LotTypeConversion, QualLot, PurposeOfRequest, PlannedLotStartDate,
        PlannedScheduledCloseDate, ChargeDepartment, AllocationToUse, PredictedCyleTime, DeptChargedForRawWafers, StartQty,
        TotalQty, WIPArea, LotStartDate, LotNumber, WIPPartNumber, PartDescription, DefaultEPISiliconPartNumber, ProcessFlow,
        EmployeeID, VerbComment, RecordSiliconLotInSPNTapeTagTotrav, SiliconLotNoCassette1, SiliconOnHand,
        SiliconExpectedDueDate, SiliconComments, ReticleOnHand, ReticleExpectedDueDate, ReticleComments, SPNTransferOnHand,
        SPNTransferExpectedDueDate, SPNTransferComments, ProbeCardOnHand, ProbeCardExpectedDueDate, ProbeCardComments,
        ProbeRecipeOnHand, ProbeRecipeExpectedDueDate, ProbeRecipeComments, ProcessChangeDetailsOnHand,
        ProcessChangeDetailsDueDate, LotStartCheckListComments, LastUpdateBy, LastUpdateDate, RevisionComments,
        RevisionCreatedBy)
    SELECT SWRNumber, Revision + 1, true, ID, true, _UserID, now(), COALESCE(NULLIF(_CurrentStep, 0), CurrentStep),
        WorkFlowNumber, Status, OriginatorID, OriginatedDate, SubmitedDate, IsITAR, _Title, NULLIF(_LotType, ''), _PCRBNumber,
        COALESCE(_EngLotStartRequired, 0), COALESCE(_LotTypeConversion, 0), _QualLot, _PurposeOfRequest, _PlannedLotStartDate,
        _PlannedScheduledCloseDate, _ChargeDepartment, _AllocationToUse, _PredictedCyleTime, _DeptChargedForRawWafers,
        _StartQty, _TotalQty, _WIPArea, _LotStartDate, _LotNumber, _WIPPartNumber, _PartDescription,
        _DefaultEPISiliconPartNumber, _ProcessFlow, _EmployeeID, _VerbComment, _RecordSiliconLotInSPNTapeTagTotrav,
        _SiliconLotNoCassette1, _SiliconOnHand, _SiliconExpectedDueDate, _SiliconComments, _ReticleOnHand,
        _ReticleExpectedDueDate, _ReticleComments, _SPNTransferOnHand, _SPNTransferExpectedDueDate, _SPNTransferComments,
        _ProbeCardOnHand, _ProbeCardExpectedDueDate, _ProbeCardComments, _ProbeRecipeOnHand, _ProbeRecipeExpectedDueDate,
        _ProbeRecipeComments, _ProcessChangeDetailsOnHand, _ProcessChangeDetailsDueDate, _LotStartCheckListComments,
        _UserID, now(), _ChangeComments, _UserID
    FROM LTWorkRequest WHERE ID = _LTWorkRequestID AND IsCurrentRevision
    RETURNING ID INTO _NewWorkRequestID;
    IF _NewWorkRequestID IS NULL THEN
        RAISE EXCEPTION 'Work request % is not the current revision', _LTWorkRequestID;
    END IF;
    UPDATE LTWorkRequest SET IsCurrentRevision = false, RecordLockIndicator = false, RecordLockedBy = NULL
    WHERE ID = _LTWorkRequestID;

    INSERT INTO LTAffectedDepartment (LTWorkRequestID, DepartmentID)
    SELECT _NewWorkRequestID, DepartmentID FROM LTAffectedDepartment WHERE LTWorkRequestID = _LTWorkRequestID;
    INSERT INTO LTAffectedModule (LTWorkRequestID, ModuleID)
    SELECT _NewWorkRequestID, ModuleID FROM LTAffectedModule WHERE LTWorkRequestID = _LTWorkRequestID;
    INSERT INTO LTMaterial (LTWorkRequestID, WIPPartNumber, EPISiliconPartNumber, Quantity, Supplier, Source, UpdatedBy,
        PreviousMaterialID)
    SELECT _NewWorkRequestID, WIPPartNumber, EPISiliconPartNumber, Quantity, Supplier, Source, UpdatedBy, ID
    FROM LTMaterial WHERE LTWorkRequestID = _LTWorkRequestID;
    INSERT INTO LTHoldStep (LTWorkRequestID, BaseFlow, Location, OperSequence, Operation, OperationDescription,
        ChangeInstructions, UpdatedBy, PreviousHoldStepID)
    SELECT _NewWorkRequestID, BaseFlow, Location, OperSequence, Operation, OperationDescription, ChangeInstructions,
        UpdatedBy, ID
    FROM LTHoldStep WHERE LTWorkRequestID = _LTWorkRequestID;
    INSERT INTO LTWorkRequestAttachment (WorkRequestID, LTHoldStepID, FileGUID, FileName, DocType, Comments, UploadedByID,
        UploadDateTime, PreviousWorkRequestAttachmentID)
    SELECT _NewWorkRequestID, COALESCE(H.ID, -1), A.FileGUID, A.FileName, A.DocType, A.Comments, A.UploadedByID,
        A.UploadDateTime, A.ID
    FROM LTWorkRequestAttachment A LEFT JOIN LTHoldStep H ON H.PreviousHoldStepID = A.LTHoldStepID AND H.LTWorkRequestID = _NewWorkRequestID
    WHERE A.WorkRequestID = _LTWorkRequestID;
    UPDATE LTLot SET WorkRequestID = _NewWorkRequestID WHERE WorkRequestID = _LTWorkRequestID;
    UPDATE Approval SET IssueID = _NewWorkRequestID WHERE DocumentTypeID = 6 AND IssueID = _LTWorkRequestID AND ItemStatus = 0;
    PERFORM InsertApprovalLogByDocument(_NewWorkRequestID, _UserID, 'Revision', NULL, _ChangeComments, 6);
END $$;

-- Submits a draft: step 1 with its approvals for the sub-roles of the clause, unless the user may not submit an
-- export-controlled request (_AllowedITAR 0).
CREATE FUNCTION LTSubmitForApproval(_WorkRequestID integer, _UserID integer, _DocumentTypeID integer,
    _SubRoleCategoriesClause text, OUT _AppoverCount integer, OUT _AllowedITAR integer)
LANGUAGE plpgsql AS $$
DECLARE
    _WorkFlowNumber integer;
BEGIN
    _AppoverCount := 0;
    _AllowedITAR := LTAllowedITAR(_WorkRequestID, _UserID);
    IF _AllowedITAR = 0 THEN
        RETURN;
    END IF;
    UPDATE LTWorkRequest SET SubmitedDate = now(), CurrentStep = 1, LastUpdateBy = _UserID, LastUpdateDate = now()
    WHERE ID = _WorkRequestID AND CurrentStep = 0
    RETURNING WorkFlowNumber INTO _WorkFlowNumber;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Work request % is not a draft', _WorkRequestID;
    END IF;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _WorkRequestID, _WorkFlowNumber, 1, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_WorkRequestID, _UserID, 'Submit', NULL, 'Submitted for approval', _DocumentTypeID);
END $$;

-- The originator, told of a rejection.
CREATE FUNCTION LTGetRejectionOrginatorEmailList(_WorkRequestID integer) RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT U.Email FROM LTWorkRequest W INNER JOIN Users U ON U.UserID = W.OriginatorID
    WHERE W.ID = _WorkRequestID AND U.Email IS NOT NULL;
$$;

-- Who is told of a request's approval, revisions and travelers: its originator and approvers (of all its
-- revisions), but for the user who made the change when _ExcludeUser.
CREATE FUNCTION LTNotifyList(_WorkRequestID integer, _UserID integer, _ExcludeUser boolean) RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT U.Email FROM Users U
    WHERE U.Email IS NOT NULL AND NOT (_ExcludeUser AND U.UserID = _UserID)
        AND U.UserID IN (SELECT W.OriginatorID FROM LTWorkRequest W
                         INNER JOIN LTWorkRequest R ON R.SWRNumber = W.SWRNumber WHERE R.ID = _WorkRequestID
                         UNION
                         SELECT A.UserID FROM Approval A INNER JOIN LTWorkRequest W ON W.ID = A.IssueID
                         INNER JOIN LTWorkRequest R ON R.SWRNumber = W.SWRNumber
                         WHERE A.DocumentTypeID = 6 AND R.ID = _WorkRequestID)
    ORDER BY U.UserID;
$$;

CREATE FUNCTION LTGetWorkRequestApprovedNotifyList(_NotificationType integer, _UserID integer, _WorkRequestID integer)
RETURNS TABLE (Email text)
LANGUAGE sql AS 'SELECT * FROM LTNotifyList(_WorkRequestID, _UserID, false)';

CREATE FUNCTION LTGetWorkRequestRevisionNotifyList(_NotificationType integer, _UserID integer, _WorkRequestID integer)
RETURNS TABLE (Email text)
LANGUAGE sql AS 'SELECT * FROM LTNotifyList(_WorkRequestID, _UserID, true)';

CREATE FUNCTION LTGetLotTravelerCreationAndRevisionNotifyList(_LotID integer, _UserID integer, _WorkRequestID integer)
RETURNS TABLE (Email text)
LANGUAGE sql AS 'SELECT * FROM LTNotifyList(_WorkRequestID, _UserID, true)';

-- The approval log of a request's revisions, and its revisions (who made each, when, why).
CREATE FUNCTION LTGetWorkRequestApprovalLogHistory(_SWRNumber integer)
RETURNS TABLE (ApprovalLogID integer, FullName text, Operation text, SubRole text, OperationTime timestamp)
LANGUAGE sql AS $$
    SELECT L.ApprovalLogID, U.FirstName || ' ' || U.LastName, L.OperationType || COALESCE(': ' || NULLIF(L.OperationLog, ''), ''),
        V.SubRoleCategoryItem, L.OperationTime
    FROM ApprovalLog L
    INNER JOIN LTWorkRequest W ON W.ID = L.IssueID AND L.DocumentTypeID = 6
    LEFT JOIN Users U ON U.UserID = L.UserID
    LEFT JOIN vSubRoles V ON V.SubRoleID = L.SubRoleID
    WHERE W.SWRNumber = _SWRNumber
    ORDER BY L.OperationTime, L.ApprovalLogID;
$$;

CREATE FUNCTION LTGetWorkRequestRevHistory(_SWRNumber integer)
RETURNS TABLE (ID integer, RevisionedBy text, Comments text, RevisionCreateDate timestamp)
LANGUAGE sql AS $$
    SELECT W.Revision, U.FirstName || ' ' || U.LastName, W.RevisionComments, W.RevisionCreateDate
    FROM LTWorkRequest W LEFT JOIN Users U ON U.UserID = W.RevisionCreatedBy
    WHERE W.SWRNumber = _SWRNumber
    ORDER BY W.Revision;
$$;

-- The request as its PDF shows it: the header, the names of its departments and modules, its materials and
-- its hold steps.
CREATE FUNCTION LTGetWorkRequestItemPDF(_WorkRequestID integer, OUT _Header refcursor, OUT _Departments refcursor,
    OUT _Modules refcursor, OUT _Materials refcursor, OUT _HoldSteps refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    OPEN _Header FOR
        SELECT W.*, O.FirstName || ' ' || O.LastName AS OriginatorName
        FROM LTWorkRequest W LEFT JOIN Users O ON O.UserID = W.OriginatorID WHERE W.ID = _WorkRequestID;
    OPEN _Departments FOR
        SELECT C.SubRoleCategoryItem FROM LTAffectedDepartment A INNER JOIN SubRoleCategory C ON C.SubRoleCategoryID = A.DepartmentID
        WHERE A.LTWorkRequestID = _WorkRequestID ORDER BY 1;
    OPEN _Modules FOR
        SELECT M.ModuleName FROM LTAffectedModule A INNER JOIN Module M ON M.ModuleID = A.ModuleID
        WHERE A.LTWorkRequestID = _WorkRequestID ORDER BY 1;
    OPEN _Materials FOR SELECT * FROM LTMaterial WHERE LTWorkRequestID = _WorkRequestID ORDER BY ID;
    OPEN _HoldSteps FOR SELECT * FROM LTGetHoldSteps(_WorkRequestID);
END $$;

-- Gives the request to another originator, and logs it.
CREATE FUNCTION LTReassignOriginator(_WorkRequestID integer, _NewOriginatorID integer, _Comments text, _UserID integer)
RETURNS void
LANGUAGE sql AS $$
    UPDATE LTWorkRequest SET OriginatorID = _NewOriginatorID WHERE SWRNumber = (SELECT SWRNumber FROM LTWorkRequest WHERE ID = _WorkRequestID);
    SELECT InsertApprovalLogByDocument(_WorkRequestID, _UserID, 'Originator re-assigned', NULL,
        'To user ' || _NewOriginatorID || COALESCE(': ' || NULLIF(_Comments, ''), ''), 6);
$$;

-- Lots of a request and their travelers.

-- Adds a lot (with what SPN gives of it) to the request; _WRWithExistingLot: the SWR number of another request
-- that has the lot (0 if none).
CREATE FUNCTION LTInsertLTLot(_WorkRequestID integer, _LotNumber text, _WIPPartNumber text, _WaferQty integer,
    _PartDescription text, _Process text, _Location text, _Operation text, _LotStatus text, _UploadedBy integer,
    OUT _WRWithExistingLot integer)
LANGUAGE plpgsql AS $$
BEGIN
    SELECT COALESCE(min(W.SWRNumber), 0) INTO _WRWithExistingLot
    FROM LTLot L INNER JOIN LTWorkRequest W ON W.ID = L.WorkRequestID
    WHERE L.LotNumber = _LotNumber AND W.SWRNumber <> (SELECT SWRNumber FROM LTWorkRequest WHERE ID = _WorkRequestID);
    INSERT INTO LTLot (WorkRequestID, LotNumber, WIPPartNumber, WaferQty, PartDescription, Process, Location, Operation, LotStatus,
        LotUploadedBy)
    VALUES (_WorkRequestID, _LotNumber, _WIPPartNumber, COALESCE(_WaferQty, 0), _PartDescription, _Process, _Location,
        _Operation, _LotStatus, _UploadedBy);
END $$;

CREATE FUNCTION LTDeleteLot(_LTLotID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTLot WHERE ID = _LTLotID';

-- A traveler's steps, with who signed them off, their revision and files, and their request.
CREATE VIEW vLTLotTravelerHoldSteps AS
    SELECT S.ID, S.Location, S.Operation, S.OperSequence, S.OperationDescription AS Description, S.OperationDescription,
        S.ChangeInstructions, S.OLHoldInSPN, S.ExecutionTaskComments, S.EmployeeID, S.Completed, S.SignOffTime, S.SignedOffBy,
        U.FirstName || ' ' || U.LastName AS SignedOffByName, S.LotTravelerRevisionID, R.Comments AS RevisionComments,
        S.UpdatedDateTime, S.UpdatedBy, R.RevisionNumber AS CurrentRevision,
        (SELECT string_agg(A.FileName, ', ' ORDER BY A.ID) FROM LTLotTravAttachment A WHERE A.LTLotTravHoldStepID = S.ID) AS FileNames,
        W.SWRNumber, L.WorkRequestID, S.LTLotID, R.IsCurrentRevision, S.PreviousLotTravHoldStepID
    FROM LTLotTravelerHoldSteps S
    INNER JOIN LTLotTravelerRevisionAttrib R ON R.ID = S.LotTravelerRevisionID
    INNER JOIN LTLot L ON L.ID = S.LTLotID
    INNER JOIN LTWorkRequest W ON W.ID = L.WorkRequestID
    LEFT JOIN Users U ON U.UserID = S.SignedOffBy;

-- The revision of the lot's traveler by number (-1: the current one).
CREATE FUNCTION LTTravelerRevision(_LTLotID integer, _RevisionNumber integer) RETURNS integer
LANGUAGE sql STABLE AS $$
    SELECT ID FROM LTLotTravelerRevisionAttrib
    WHERE LTLotID = _LTLotID AND (RevisionNumber = _RevisionNumber OR (_RevisionNumber = -1 AND IsCurrentRevision));
$$;

-- Generates the lot's traveler: revision 1 with the request's hold steps and their files.
CREATE FUNCTION LTCreateLotTraveler(_LTLotID integer, _WorkRequestID integer, _UserID integer) RETURNS void
LANGUAGE plpgsql AS $$
DECLARE
    _RevisionID integer;
BEGIN
    UPDATE LTLot SET IsTravelerGenerated = true, LotTravelerCurrentRevision = 1 WHERE ID = _LTLotID AND NOT IsTravelerGenerated;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Lot % has a traveler already', _LTLotID;
    END IF;
    INSERT INTO LTLotTravelerRevisionAttrib (LTLotID, RevisionNumber, Comments, TravelerLastUpdatedBy)
    VALUES (_LTLotID, 1, 'Traveler generated', _UserID)
    RETURNING ID INTO _RevisionID;
    WITH Steps AS (
        INSERT INTO LTLotTravelerHoldSteps (LotTravelerRevisionID, LTLotID, Location, OperSequence, Operation, OperationDescription,
            ChangeInstructions, UpdatedBy, UpdatedDateTime, PreviousLotTravHoldStepID)
        SELECT _RevisionID, _LTLotID, Location, OperSequence, Operation, OperationDescription, ChangeInstructions, _UserID, now(), ID
        FROM LTHoldStep WHERE LTWorkRequestID = _WorkRequestID
        RETURNING ID, PreviousLotTravHoldStepID)
    INSERT INTO LTLotTravAttachment (LotTravelerRevisionID, LTLotTravHoldStepID, FileGUID, FileName, DocType, Comments, UploadedByID,
        UploadTime)
    SELECT _RevisionID, S.ID, A.FileGUID, A.FileName, A.DocType, A.Comments, A.UploadedByID, A.UploadDateTime
    FROM Steps S INNER JOIN LTWorkRequestAttachment A ON A.LTHoldStepID = S.PreviousLotTravHoldStepID;
    -- A traveler step keeps the step it came from only within the traveler's revisions.
    UPDATE LTLotTravelerHoldSteps SET PreviousLotTravHoldStepID = NULL WHERE LotTravelerRevisionID = _RevisionID;
END $$;

-- The traveler's header for the revision by number (-1: the current one).
CREATE TYPE LTLotTravelerHeaderRow AS (ID integer, SWRNumber integer, LotNumber text, Title text, Status text, Originator text,
    WIPPartNumber text, PartDescription text, BaseFlow text, IsITAR boolean, LastUpdate timestamp, LastUpdatedBy text,
    PurposeOfRequest text, LotTravCurrentRevision integer, IsCurrentRevision boolean, LTWorkRequestID integer,
    LotTravRevID integer, RecordLockIndicator boolean, RecordLockedBy integer, TravelerClosed boolean,
    TravelerClosedDate timestamp, TravelerClosedBy text, TravelerClosedReason text, WorkReqRevision integer);

CREATE FUNCTION LTGetLotTravelerHeaderForReadOnly(_LTLotID integer, _RevisionNumber integer)
RETURNS SETOF LTLotTravelerHeaderRow
LANGUAGE sql STABLE AS $$
    SELECT L.ID, W.SWRNumber, L.LotNumber, W.Title, CASE WHEN L.TravelerClosed THEN 'Closed' ELSE 'Open' END,
        O.FirstName || ' ' || O.LastName, COALESCE(L.WIPPartNumber, W.WIPPartNumber), COALESCE(L.PartDescription, W.PartDescription),
        W.ProcessFlow, W.IsITAR, R.TraverlerLastUpdatedDatetime, U.FirstName || ' ' || U.LastName, W.PurposeOfRequest,
        L.LotTravelerCurrentRevision, R.IsCurrentRevision, W.ID, R.ID, R.RecordLockIndicator, COALESCE(R.RecordLockedBy, 0),
        L.TravelerClosed, L.TravelerClosedDate, C.FirstName || ' ' || C.LastName, L.TravelerClosedReason, W.Revision
    FROM LTLot L
    INNER JOIN LTWorkRequest W ON W.ID = L.WorkRequestID
    INNER JOIN LTLotTravelerRevisionAttrib R ON R.ID = LTTravelerRevision(L.ID, _RevisionNumber)
    LEFT JOIN Users O ON O.UserID = W.OriginatorID
    LEFT JOIN Users U ON U.UserID = R.TravelerLastUpdatedBy
    LEFT JOIN Users C ON C.UserID = L.TravelerClosedBy
    WHERE L.ID = _LTLotID;
$$;

-- The header of the current revision, for revising or executing it: takes its edit lock for the user unless
-- someone else holds it.
CREATE FUNCTION LTGetLotTravelerHeaderForUpdate(_LTLotID integer, _UserID integer) RETURNS SETOF LTLotTravelerHeaderRow
LANGUAGE sql AS $$
    UPDATE LTLotTravelerRevisionAttrib SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE ID = LTTravelerRevision(_LTLotID, -1) AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID);
    SELECT * FROM LTGetLotTravelerHeaderForReadOnly(_LTLotID, -1);
$$;

CREATE FUNCTION LTReleaseLockOnLTUpdateDoc(_LTLotID integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LTLotTravelerRevisionAttrib SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE LTLotID = _LTLotID AND IsCurrentRevision AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

-- The steps of the current revision (all, pending or completed) or of a revision by number.
CREATE FUNCTION LTGetLotTravelerHoldSteps(_LTLotID integer) RETURNS SETOF vLTLotTravelerHoldSteps
LANGUAGE sql AS 'SELECT * FROM vLTLotTravelerHoldSteps WHERE LTLotID = _LTLotID AND IsCurrentRevision ORDER BY OperSequence, ID';
CREATE FUNCTION LTGetLotTravelerHoldStepsPending(_LTLotID integer) RETURNS SETOF vLTLotTravelerHoldSteps
LANGUAGE sql AS 'SELECT * FROM LTGetLotTravelerHoldSteps(_LTLotID) WHERE NOT Completed';
CREATE FUNCTION LTGetLotTravelerHoldStepsCompleted(_LTLotID integer) RETURNS SETOF vLTLotTravelerHoldSteps
LANGUAGE sql AS 'SELECT * FROM LTGetLotTravelerHoldSteps(_LTLotID) WHERE Completed';
CREATE FUNCTION LTGetLotTravelerHoldStepsByRevision(_LTLotID integer, _RevisionNumber integer)
RETURNS SETOF vLTLotTravelerHoldSteps
LANGUAGE sql AS $$
    SELECT * FROM vLTLotTravelerHoldSteps WHERE LotTravelerRevisionID = LTTravelerRevision(_LTLotID, _RevisionNumber)
    ORDER BY OperSequence, ID;
$$;
CREATE FUNCTION LTGetLotTravHoldStep(_LotTravHoldStepID integer) RETURNS SETOF vLTLotTravelerHoldSteps
LANGUAGE sql AS 'SELECT * FROM vLTLotTravelerHoldSteps WHERE ID = _LotTravHoldStepID';

-- Makes a new revision of the lot's traveler (the current one, locked for the user) from its current one:
-- its steps and their files are copied, each copy keeping the step it came from.
CREATE FUNCTION LTCreateLotTravHoldStepsRevision(_CurrLotTravelerRevisionID integer, _LTLotID integer, _NewUpdatedBy integer,
    _ChangeComments text, INOUT _NewLotTravelerRevisionID integer)
LANGUAGE plpgsql AS $$
DECLARE
    _Current integer := LTTravelerRevision(_LTLotID, -1);
BEGIN
    UPDATE LTLotTravelerRevisionAttrib SET IsCurrentRevision = false, RecordLockIndicator = false, RecordLockedBy = NULL
    WHERE ID = _Current;
    INSERT INTO LTLotTravelerRevisionAttrib (LTLotID, RevisionNumber, Comments, RecordLockIndicator, RecordLockedBy, RecordLockedDate,
        TravelerLastUpdatedBy)
    SELECT _LTLotID, RevisionNumber + 1, _ChangeComments, true, _NewUpdatedBy, now(), _NewUpdatedBy
    FROM LTLotTravelerRevisionAttrib WHERE ID = _Current
    RETURNING ID INTO _NewLotTravelerRevisionID;
    UPDATE LTLot SET LotTravelerCurrentRevision = LotTravelerCurrentRevision + 1 WHERE ID = _LTLotID;
    WITH Steps AS (
        INSERT INTO LTLotTravelerHoldSteps (LotTravelerRevisionID, LTLotID, Location, OperSequence, Operation,
            OperationDescription, ChangeInstructions, OLHoldInSPN, ExecutionTaskComments, EmployeeID, Completed, SignOffTime,
            SignedOffBy, UpdatedDateTime, UpdatedBy, PreviousLotTravHoldStepID)
        SELECT _NewLotTravelerRevisionID, LTLotID, Location, OperSequence, Operation, OperationDescription, ChangeInstructions,
            OLHoldInSPN, ExecutionTaskComments, EmployeeID, Completed, SignOffTime, SignedOffBy, UpdatedDateTime, UpdatedBy, ID
        FROM LTLotTravelerHoldSteps WHERE LotTravelerRevisionID = _Current
        RETURNING ID, PreviousLotTravHoldStepID)
    INSERT INTO LTLotTravAttachment (LotTravelerRevisionID, LTLotTravHoldStepID, FileGUID, FileName, DocType, Comments, UploadedByID,
        UploadTime)
    SELECT _NewLotTravelerRevisionID, S.ID, A.FileGUID, A.FileName, A.DocType, A.Comments, A.UploadedByID, A.UploadTime
    FROM Steps S INNER JOIN LTLotTravAttachment A ON A.LTLotTravHoldStepID = S.PreviousLotTravHoldStepID;
END $$;

-- Undoes a new revision whose change failed: it goes, and the one before it is current again.
CREATE FUNCTION LTRestoreLotTravToPrevRevision(_PrevLotTravelerRevisionID integer, _NewLotTravelerRevisionID integer)
RETURNS void
LANGUAGE plpgsql AS $$
DECLARE
    _LTLotID integer;
BEGIN
    DELETE FROM LTLotTravelerRevisionAttrib WHERE ID = _NewLotTravelerRevisionID RETURNING LTLotID INTO _LTLotID;
    UPDATE LTLotTravelerRevisionAttrib SET IsCurrentRevision = true
    WHERE ID = (SELECT ID FROM LTLotTravelerRevisionAttrib WHERE LTLotID = _LTLotID ORDER BY RevisionNumber DESC LIMIT 1);
    UPDATE LTLot SET LotTravelerCurrentRevision = LotTravelerCurrentRevision - 1 WHERE ID = _LTLotID;
END $$;

-- Whether the lot has gone past the step of the operation sequence in its process flow (SPN).
CREATE FUNCTION LTStepPassed(_LTLotID integer, _OperSequence text) RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT F.SEQ::integer > _OperSequence::integer
                     FROM LTLot L
                     INNER JOIN LTWorkRequest W ON W.ID = L.WorkRequestID
                     INNER JOIN vFAB2SPN_WP_RECORD P ON P.WP_LOT_NO = L.LotNumber
                     INNER JOIN vSPNPDB_FLOWLOCS F ON F.PROCESS = COALESCE(W.ProcessFlow, P.WP_PROCESS)
                         AND F.LOC = P.WP_CURRENT_LOCATION AND F.OPER = P.WP_OPER_NO
                     WHERE L.ID = _LTLotID LIMIT 1), false);
$$;

-- _Result -1 when the lot is already past the step, else 1.
CREATE FUNCTION LTCanAddLocationOperation(_LTLotID integer, _Location text, _OperSequence text, _Operation text,
    INOUT _Result integer)
LANGUAGE sql AS 'SELECT CASE WHEN LTStepPassed(_LTLotID, _OperSequence) THEN -1 ELSE 1 END';

-- Adds a step to the current revision of the lot's traveler (_Result -1, and nothing added, when the lot is
-- past it).
CREATE FUNCTION LTInsertLotTravelerHoldStep(_LTLotTravHoldStepID integer, _LTLotID integer, _Location text, _OperSequence text,
    _Operation text, _OperationDescription text, _ChangeInstructions text, _UpdatedBy integer, INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF LTStepPassed(_LTLotID, _OperSequence) THEN
        _Result := -1;
        RETURN;
    END IF;
    INSERT INTO LTLotTravelerHoldSteps (LotTravelerRevisionID, LTLotID, Location, OperSequence, Operation, OperationDescription,
        ChangeInstructions, UpdatedBy, UpdatedDateTime)
    VALUES (LTTravelerRevision(_LTLotID, -1), _LTLotID, _Location, _OperSequence, _Operation, _OperationDescription,
        _ChangeInstructions, _UpdatedBy, now());
    _Result := 1;
END $$;

-- Changes a step of the current revision (the step itself, or its copy in a new revision): _Result -1 when
-- the lot is past its new place; a step signed off cannot be changed.
CREATE FUNCTION LTUpdateTravelerStep(_StepID integer, _NewLocation text, _NewOperSequence text, _NewOperation text,
    _NewOperationDescription text, _NewChangeInstructions text, _NewUpdatedBy integer) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    S record;
BEGIN
    SELECT * INTO S FROM LTLotTravelerHoldSteps WHERE ID = _StepID;
    IF NOT FOUND OR S.Completed THEN
        RAISE EXCEPTION 'Step % is signed off or not in the current revision', _StepID;
    END IF;
    IF LTStepPassed(S.LTLotID, _NewOperSequence) THEN
        RETURN -1;
    END IF;
    UPDATE LTLotTravelerHoldSteps SET Location = _NewLocation, OperSequence = _NewOperSequence, Operation = _NewOperation,
        OperationDescription = _NewOperationDescription, ChangeInstructions = _NewChangeInstructions, UpdatedBy = _NewUpdatedBy,
        UpdatedDateTime = now()
    WHERE ID = _StepID;
    RETURN 1;
END $$;

CREATE FUNCTION LTUpdateLotTravelerHoldStep(_LotTravHoldStepID integer, _NewLocation text, _NewOperSequence text,
    _NewOperation text, _NewOperationDescription text, _NewChangeInstructions text, _NewUpdatedBy integer, INOUT _Result integer)
LANGUAGE sql AS $$
    SELECT LTUpdateTravelerStep(_LotTravHoldStepID, _NewLocation, _NewOperSequence, _NewOperation, _NewOperationDescription,
        _NewChangeInstructions, _NewUpdatedBy);
$$;

CREATE FUNCTION LTUpdateRevisedLotTravelerHoldStep(_LotTravHoldStepID integer, _NewLocation text, _NewOperSequence text,
    _NewOperation text, _NewOperationDescription text, _NewChangeInstructions text, _NewUpdatedBy integer, INOUT _Result integer)
LANGUAGE sql AS $$
    SELECT LTUpdateTravelerStep((SELECT ID FROM vLTLotTravelerHoldSteps WHERE PreviousLotTravHoldStepID = _LotTravHoldStepID
                                     AND IsCurrentRevision),
        _NewLocation, _NewOperSequence, _NewOperation, _NewOperationDescription, _NewChangeInstructions, _NewUpdatedBy);
$$;

CREATE FUNCTION LTDeleteLotTravHoldStep(_LotTravHoldStepID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM LTLotTravelerHoldSteps WHERE ID = _LotTravHoldStepID';

CREATE FUNCTION LTDeleteLotTravHoldStepRevision(_LotTravHoldStepID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM LTLotTravelerHoldSteps WHERE PreviousLotTravHoldStepID = _LotTravHoldStepID
        AND LotTravelerRevisionID IN (SELECT ID FROM LTLotTravelerRevisionAttrib WHERE IsCurrentRevision);
$$;

-- The files of a traveler's step, in the shape of a request's.
CREATE FUNCTION LTGetLotTravHoldStepAttachments(_LTHoldStepID integer) RETURNS SETOF vLTWorkRequestAttachment
LANGUAGE sql AS $$
    SELECT A.ID, A.FileGUID, A.FileName, A.DocType, A.Comments, A.UploadTime, A.LTLotTravHoldStepID,
        U.FirstName || ' ' || U.LastName, A.UploadedByID, R.RevisionNumber, L.WorkRequestID, W.SWRNumber,
        substring(A.FileName FROM '\.[^.]*$'), NULL::integer
    FROM LTLotTravAttachment A
    INNER JOIN LTLotTravelerRevisionAttrib R ON R.ID = A.LotTravelerRevisionID
    INNER JOIN LTLot L ON L.ID = R.LTLotID
    INNER JOIN LTWorkRequest W ON W.ID = L.WorkRequestID
    LEFT JOIN Users U ON U.UserID = A.UploadedByID
    WHERE A.LTLotTravHoldStepID = _LTHoldStepID
    ORDER BY A.ID;
$$;

CREATE FUNCTION LTInsertLotTravHoldStepAttachment(_LTHoldStepID integer, _FileName text, _FileGUID text, _DocType text,
    _UploadedByID integer, _LotTravelerRevisionID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LTLotTravAttachment (LotTravelerRevisionID, LTLotTravHoldStepID, FileGUID, FileName, DocType, UploadedByID)
    SELECT LotTravelerRevisionID, ID, _FileGUID, _FileName, _DocType, _UploadedByID FROM LTLotTravelerHoldSteps WHERE ID = _LTHoldStepID;
$$;

CREATE FUNCTION LTInsertLotTravHoldStepAttachmentRevision(_LTHoldStepID integer, _FileName text, _FileGUID text, _DocType text,
    _UploadedByID integer, _LotTravelerRevisionID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LTLotTravAttachment (LotTravelerRevisionID, LTLotTravHoldStepID, FileGUID, FileName, DocType, UploadedByID)
    SELECT LotTravelerRevisionID, ID, _FileGUID, _FileName, _DocType, _UploadedByID FROM LTLotTravelerHoldSteps
    WHERE PreviousLotTravHoldStepID = _LTHoldStepID AND LotTravelerRevisionID = _LotTravelerRevisionID;
$$;

-- Signs a step off (or takes the sign-off back).
CREATE FUNCTION LTUpdateLotTravlerExecution(_LotTravHoldStepID integer, _TaskComments text, _CompletedFlag boolean,
    _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LTLotTravelerHoldSteps SET ExecutionTaskComments = _TaskComments, Completed = _CompletedFlag,
        SignOffTime = CASE WHEN _CompletedFlag THEN now() END, SignedOffBy = CASE WHEN _CompletedFlag THEN _UserID END,
        UpdatedBy = _UserID, UpdatedDateTime = now()
    WHERE ID = _LotTravHoldStepID;
$$;

-- Closes the lot's traveler with the reason; _Result 1 once it is closed.
CREATE FUNCTION LTCloseTraveler(_LtLotID integer, _UserID integer, _Reason text, INOUT _Result integer)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE LTLot SET TravelerClosed = true, TravelerClosedDate = now(), TravelerClosedBy = _UserID, TravelerClosedReason = _Reason
    WHERE ID = _LtLotID AND IsTravelerGenerated AND NOT TravelerClosed;
    _Result := CASE WHEN EXISTS (SELECT 1 FROM LTLot WHERE ID = _LtLotID AND TravelerClosed) THEN 1 ELSE 0 END;
END $$;

-- The traveler as its PDF shows it: the header of the revision by number (-1: current), then its steps.
CREATE FUNCTION LTGetLotTravelerForPDF(_LTLotID integer, _RevisionNumber integer, OUT _Header refcursor, OUT _Steps refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    OPEN _Header FOR SELECT * FROM LTGetLotTravelerHeaderForReadOnly(_LTLotID, _RevisionNumber);
    OPEN _Steps FOR SELECT * FROM LTGetLotTravelerHoldStepsByRevision(_LTLotID, _RevisionNumber);
END $$;

-- The revisions of a lot's traveler: who made each, when, why.
CREATE FUNCTION LTGetLotTravelerRevHistory(_LotID integer)
RETURNS TABLE (ID integer, RevisionedBy text, Comments text, RevisionCreateDate timestamp)
LANGUAGE sql AS $$
    SELECT R.RevisionNumber, U.FirstName || ' ' || U.LastName, R.Comments, R.TraverlerLastUpdatedDatetime
    FROM LTLotTravelerRevisionAttrib R LEFT JOIN Users U ON U.UserID = R.TravelerLastUpdatedBy
    WHERE R.LTLotID = _LotID
    ORDER BY R.RevisionNumber;
$$;
