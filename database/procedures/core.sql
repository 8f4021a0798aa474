-- Procedures shared by every part: users and ITAR access, Home task lists, out of office, event log.

CREATE FUNCTION InsertUsers(INOUT _UserID integer, _LoginID text, _FirstName text, _LastName text, _Email text, _IsAdmin boolean)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO Users (LoginID, FirstName, LastName, Email, IsAdmin)
    VALUES (_LoginID, _FirstName, _LastName, _Email, _IsAdmin)
    RETURNING UserID INTO _UserID;
END $$;

CREATE FUNCTION ITARAccessUpdateInsert(_UserID text, _HasITARAccess text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO SAMUsers (UserID, HasITARAccess) VALUES (_UserID, _HasITARAccess)
    ON CONFLICT (UserID) DO UPDATE SET HasITARAccess = EXCLUDED.HasITARAccess;
$$;

-- The active users, to choose an owner of an action item from (MRB, corrective actions, audits).
CREATE FUNCTION _8DGetUserList() RETURNS TABLE (UserID integer, UserName text)
LANGUAGE sql AS $$
    SELECT U.UserID, U.FirstName || ' ' || U.LastName FROM Users U WHERE U.IsActive ORDER BY U.FirstName, U.LastName;
$$;

CREATE FUNCTION GetEmail(_UserID integer) RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT U.Email FROM Users U WHERE U.UserID = _UserID;
$$;

-- The documents waiting for the user's approval (pending approvals), one row per document and type.
CREATE FUNCTION GetTaskListByUser(_UserID integer)
RETURNS TABLE (IssueID integer, DocumentType text, Title text, Originator text, IssueDate timestamp, SubmitedDate timestamp,
    CloseDate timestamp, ExpirationDate timestamp, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT DISTINCT D.IssueID, DT.DocumentType, D.Title, D.Originator, D.IssueDate, D.SubmitedDate,
        D.CloseDate, D.ExpirationDate, D.Status, D.PendingApprovers
    FROM Approval A
    INNER JOIN DocumentType DT ON DT.DocumentTypeID = A.DocumentTypeID
    INNER JOIN vDocuments D ON D.IssueID = A.IssueID
        AND D.DocumentTypeID = CASE WHEN A.DocumentTypeID IN (4, 5) THEN 3 ELSE A.DocumentTypeID END
    WHERE A.UserID = _UserID AND A.ItemStatus = 0
    ORDER BY D.IssueDate DESC, D.IssueID DESC;
$$;

-- The user's open action items: those of corrective actions (D3, D5/D6, D7), of audits (CA findings)
-- and of change control meetings, until implemented or closed.
CREATE FUNCTION GetOpenActionItemsByUser(_UserID integer)
RETURNS TABLE (IssueID integer, DocumentType text, Title text, ActionItem text, DueDate timestamp)
LANGUAGE sql AS $$
    SELECT CA.CANo, 'CorrectiveAction', CA.CATitle, AI.ContainmentAction, AI.ECD
    FROM _8DD3ContainmentAction AI INNER JOIN _8DCorrectiveAction CA ON CA.CANo = AI.CANo
    WHERE AI.ResponsibilityOwnerID = _UserID AND AI.ImplementedDate IS NULL AND CA.ClosedDate IS NULL
    UNION ALL
    SELECT CA.CANo, 'CorrectiveAction', CA.CATitle, AI.CorrectiveAction, AI.ECD
    FROM _8DD5D6CorrectiveAction AI INNER JOIN _8DCorrectiveAction CA ON CA.CANo = AI.CANo
    WHERE AI.ResponsibilityOwnerID = _UserID AND AI.ImplementedDate IS NULL AND CA.ClosedDate IS NULL
    UNION ALL
    SELECT CA.CANo, 'CorrectiveAction', CA.CATitle, AI.PreventiveAction, AI.ECD
    FROM _8DD7PreventiveAction AI INNER JOIN _8DCorrectiveAction CA ON CA.CANo = AI.CANo
    WHERE AI.ResponsibilityOwnerID = _UserID AND AI.ImplementedDate IS NULL AND CA.ClosedDate IS NULL
    UNION ALL
    SELECT A.AuditNo, 'Audit', A.AuditTitle, F.CAFinding, F.ECD
    FROM _8DCAFindings F INNER JOIN _8DAudit A ON A.AuditNo = F.AuditNo
    WHERE F.ResponsibilityOwnerID = _UserID AND F.ImplementedDate IS NULL AND A.AuditStatus = 0
    UNION ALL
    SELECT P.PlanNumber, 'ChangeControl', P.Title, AI.ActionItemName, AI.DueDate
    FROM CCMeetingActionItem AI
    INNER JOIN CCMeeting M ON M.MeetingID = AI.MeetingID
    INNER JOIN CCChangeControl P ON P.PlanNumber = M.PlanNumber
    WHERE NOT AI.ClosedStatus AND P.ClosedDate IS NULL
        AND _UserID::text = ANY (string_to_array(replace(AI.ResponsibleID, ' ', ''), ','))
    ORDER BY 5 NULLS LAST, 1;
$$;

-- Every document of every type.
CREATE FUNCTION GetDocuments()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    ORDER BY D.IssueDate DESC, D.DocumentTypeID, D.IssueID DESC;
$$;

-- Puts the user out of office with a delegate from the start date: 3 (refused) when the delegate is
-- the user, no active user, or out of office in that time. Once started, the user's pending
-- approvals go to the delegate.
CREATE FUNCTION EnableOOOStatus(_OOOUserID integer, _DelegatedTo integer, _OOOStartDate timestamp,
    _OOOExpirationDate timestamp, OUT _ReturnValue integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF _DelegatedTo = _OOOUserID OR NOT EXISTS (
        SELECT 1 FROM Users D
        WHERE D.UserID = _DelegatedTo AND D.IsActive AND NOT D.OOO
            AND NOT (D.OOOStartDate IS NOT NULL AND D.OOOStartDate::date <= _OOOExpirationDate::date
                     AND COALESCE(D.OOOExpirationDate::date, 'infinity') >= _OOOStartDate::date)) THEN
        _ReturnValue := 3;
        RETURN;
    END IF;

    UPDATE Users SET OOO = _OOOStartDate::date <= current_date, OOOStartDate = _OOOStartDate,
        OOOExpirationDate = _OOOExpirationDate, DelegatedTo = _DelegatedTo
    WHERE UserID = _OOOUserID;

    -- Approvals others delegated to this user keep their own OOOUserID and follow him on.
    IF _OOOStartDate::date <= current_date THEN
        UPDATE Approval SET UserID = _DelegatedTo, Delegated = true, OOOUserID = COALESCE(OOOUserID, _OOOUserID)
        WHERE ItemStatus = 0 AND (UserID = _OOOUserID OR OOOUserID = _OOOUserID);
    END IF;
    _ReturnValue := 0;
END $$;

-- Ends the user's out of office and gives him back the pending approvals his delegation moved.
CREATE FUNCTION ExpireOOOStatus(_OOOUserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE Users SET OOO = false, OOOStartDate = NULL, OOOExpirationDate = NULL, DelegatedTo = NULL
    WHERE UserID = _OOOUserID;
    UPDATE Approval SET UserID = _OOOUserID, Delegated = false, OOOUserID = NULL
    WHERE OOOUserID = _OOOUserID AND ItemStatus = 0;
$$;

-- Hands the from-user's pending approvals of the issue to the to-user; returns the to-user's e-mail.
CREATE FUNCTION DelegateApproval(_IssueID integer, _DelegateFromUser integer, _DelegateToUser integer, INOUT _Email text)
LANGUAGE plpgsql AS $$
BEGIN
    SELECT Email INTO _Email FROM Users WHERE UserID = _DelegateToUser AND IsActive;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % is not an active user', _DelegateToUser;
    END IF;
    UPDATE Approval SET UserID = _DelegateToUser, Delegated = true
    WHERE IssueID = _IssueID AND UserID = _DelegateFromUser AND ItemStatus = 0;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % has no pending approval on document %', _DelegateFromUser, _IssueID;
    END IF;
END $$;

-- Writes one entry of the event log.
CREATE FUNCTION InsertEventLogByDocument(_IssueID integer, _UserID text, _DocumentType text, _OperationType text,
    _Comments text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    VALUES (_IssueID, _UserID, _DocumentType, _OperationType, _Comments);
$$;

-- The approval workflow engine, for every document type (GlobalVars.DocumentType): a document follows the
-- steps of its workflow (Workflows (DocumentTypeID, WorkFlowNumber), WorkflowSteps); each step has
-- approvals (Approval) of the users holding the sub-roles of the step's role.

-- Where a document type keeps its header: the table and its key, its submission date column (none for MRB,
-- corrective actions and a TECN's cancellation or expiration), what the end of its approval sets and how to
-- tell it ended. Change control and audits are not approved through the engine.
CREATE FUNCTION DocumentHeader(_DocumentTypeID integer, OUT HeaderTable text, OUT KeyColumn text,
    OUT SubmitColumn text, OUT ApprovedSet text, OUT ApprovedTest text)
LANGUAGE sql IMMUTABLE AS $$
    SELECT H.HeaderTable, H.KeyColumn, H.SubmitColumn, H.ApprovedSet, H.ApprovedTest
    FROM
        -- An ECN, TECN or E-TECN is approved once; the approval of a TECN's extension then sets its new date.
        (SELECT 'CloseDate = COALESCE(CloseDate, now()), TECNExtensionState = false, '
                'ExtensionDate = CASE WHEN TECNExtensionState THEN PendingExtensionDate ELSE ExtensionDate END, '
                'PendingExtensionDate = NULL' AS ApprovedSet,
            'CloseDate IS NOT NULL AND NOT TECNExtensionState' AS ApprovedTest) AS ECNApproved
    CROSS JOIN LATERAL (VALUES
        (1, 'LotDisposition', 'IssueID', 'SubmitedDate', 'CloseDate = now()', 'CloseDate IS NOT NULL'),
        (2, 'MRB', 'MRBNumber', NULL, 'ApprovalStatus = 1, ApprovalDate = now()', 'ApprovalStatus <> 0'),
        (3, 'ECN', 'ECNNumber', 'SubmitedDate', ECNApproved.ApprovedSet, ECNApproved.ApprovedTest),
        (4, 'ECN', 'ECNNumber', 'SubmitedDate', ECNApproved.ApprovedSet, ECNApproved.ApprovedTest),
        (5, 'ECN', 'ECNNumber', NULL,
            'Cancelled = Cancelled OR CancellationInProgress, CancellationApproved = CancellationApproved OR CancellationInProgress, '
            'CancellationApprovalDate = CASE WHEN CancellationInProgress THEN now() ELSE CancellationApprovalDate END, '
            'ExpirationProcessed = ExpirationProcessed OR ExpirationInProgress, '
            'ExpirationProcessedlDate = CASE WHEN ExpirationInProgress THEN now() ELSE ExpirationProcessedlDate END, '
            'CancellationInProgress = false, ExpirationInProgress = false',
            'NOT (CancellationInProgress OR ExpirationInProgress)'),
        (6, 'LTWorkRequest', 'ID', 'SubmitedDate', 'Status = 1, CloseDate = now()', 'Status = 1'),
        (9, '_8DCorrectiveAction', 'CANo', NULL, 'ApprovedDate = now(), ClosedDate = now()',
            'ClosedDate IS NOT NULL'),
        (10, 'PartsRequest', 'PRNumber', 'SubmitDate', 'CloseDate = now()', 'CloseDate IS NOT NULL'))
        AS H (DocumentTypeID, HeaderTable, KeyColumn, SubmitColumn, ApprovedSet, ApprovedTest)
    WHERE H.DocumentTypeID = _DocumentTypeID;
$$;

-- Writes one entry of a document's approval log.
CREATE FUNCTION InsertApprovalLogByDocument(_IssueID integer, _UserID integer, _OperationType text, _SubRoleID integer,
    _OperationLog text, _DocumentTypeID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO ApprovalLog (IssueID, DocumentTypeID, UserID, SubRoleID, OperationType, OperationLog)
    VALUES (_IssueID, _DocumentTypeID, _UserID, _SubRoleID, _OperationType, _OperationLog);
$$;

-- Creates the pending approvals of a step: one per active user and active sub-role of the step's role, the
-- sub-roles limited to the items of the clause (SQL text such as ('Fab', 'Probe')) when the step's rules
-- apply and the clause names any ('', '()' and NULL name none: no limit). The approval of a user out of
-- office goes to his delegate, as EnableOOOStatus does. Returns the number of approvers.
CREATE FUNCTION InsertStepApprovals(_DocumentTypeID integer, _IssueID integer, _WorkFlowNumber integer, _Step integer,
    _SubRoleCategoriesClause text) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    _Filter text := '';
    _Count integer;
BEGIN
    IF regexp_replace(COALESCE(_SubRoleCategoriesClause, ''), '[\s()]', '', 'g') <> '' AND EXISTS (
        SELECT 1 FROM Workflows W INNER JOIN WorkflowSteps S ON S.WorkflowID = W.WorkflowID
        WHERE W.DocumentTypeID = _DocumentTypeID AND W.WorkFlowNumber = _WorkFlowNumber
            AND S.WorkflowStepNumber = _Step AND S.RulesApply) THEN
        _Filter := ' AND V.SubRoleCategoryItem IN ' || _SubRoleCategoriesClause;
    END IF;

    EXECUTE $q$
        WITH Added AS (
            INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, SubRoleID, ItemStatus, NotifyDate, AssignedDate,
                RoleAssignedDate, ApprovalType, Delegated, OOOUserID)
            SELECT $2, $1, $4, CASE WHEN U.OOO AND U.DelegatedTo IS NOT NULL THEN U.DelegatedTo ELSE U.UserID END,
                V.SubRoleID, 0, now(), now(), now(), S.ApprovalType, U.OOO AND U.DelegatedTo IS NOT NULL,
                CASE WHEN U.OOO AND U.DelegatedTo IS NOT NULL THEN U.UserID END
            FROM Workflows W
            INNER JOIN WorkflowSteps S ON S.WorkflowID = W.WorkflowID
            INNER JOIN vSubRoles V ON V.RoleID = S.RoleID AND NOT V.Inactive
            INNER JOIN UserSubRole US ON US.SubRoleID = V.SubRoleID
            INNER JOIN Users U ON U.UserID = US.UserID AND U.IsActive
            WHERE W.DocumentTypeID = $1 AND W.WorkFlowNumber = $3 AND S.WorkflowStepNumber = $4 $q$ || _Filter || $q$
            ORDER BY U.UserID, V.SubRoleID
            RETURNING UserID)
        SELECT count(DISTINCT UserID) FROM Added $q$
    INTO _Count
    USING _DocumentTypeID, _IssueID, _WorkFlowNumber, _Step;
    RETURN _Count;
END $$;

-- Approves (_ItemStatus 1) or rejects (2) the user's pending approval of the document at the step, and logs
-- it. An approval that completes the step (every approval given, or one when the step's ApprovalType is 2,
-- which closes the others) sets _LastApproverInCurrentStep and moves the document to the next step with its
-- approvals (sub-roles filtered by the clause); after the last step it ends the document's approval and sets
-- _LastStep. A step with no approvers is passed over: the caller's next UpdateApproval on the step the
-- document stands at, whoever the user, completes it (so callers that go on to step + 1 pass it and notify
-- the next approvers). A rejection ends the other pending approvals of the document and sends it back to its
-- originator (CurrentStep 0, not submitted). A user with no pending approval at the step changes nothing.
CREATE FUNCTION UpdateApproval(_IssueID integer, _CurrentStep integer, _ItemStatus integer, _UserID integer, _Comments text,
    _SubRoleCategoriesClause text, _DocumentTypeID integer, _WorkFlowNumber integer DEFAULT 1,
    OUT _LastStep boolean, OUT _LastApproverInCurrentStep boolean)
LANGUAGE plpgsql AS $$
DECLARE
    H record;
    _DocumentStep integer;
    _Approved boolean;
    _SubRoleID integer;
    _Done integer := 0;
BEGIN
    _LastStep := false;
    _LastApproverInCurrentStep := false;
    SELECT * INTO H FROM DocumentHeader(_DocumentTypeID);
    IF H.HeaderTable IS NULL THEN
        RAISE EXCEPTION 'Document type % has no approval workflow', _DocumentTypeID;
    END IF;
    EXECUTE format('SELECT CurrentStep, %s FROM %s WHERE %s = $1', H.ApprovedTest, H.HeaderTable, H.KeyColumn)
        INTO _DocumentStep, _Approved USING _IssueID;

    FOR _SubRoleID IN
        UPDATE Approval SET ItemStatus = CASE WHEN _ItemStatus = 2 THEN 2 ELSE 1 END, CompletedDate = now(), Comments = _Comments
        WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID AND Step = _CurrentStep AND UserID = _UserID
            AND ItemStatus = 0
        RETURNING SubRoleID
    LOOP
        _Done := _Done + 1;
        PERFORM InsertApprovalLogByDocument(_IssueID, _UserID, CASE WHEN _ItemStatus = 2 THEN 'Reject' ELSE 'Approve' END,
            _SubRoleID, 'Step ' || _CurrentStep || COALESCE(': ' || NULLIF(_Comments, ''), ''), _DocumentTypeID);
    END LOOP;

    -- Not an approver here: nothing changes, unless the document stands at this step with nobody to approve it.
    IF _Done = 0 AND (_ItemStatus = 2 OR _Approved OR _CurrentStep < 1 OR _DocumentStep IS DISTINCT FROM _CurrentStep
        OR EXISTS (SELECT 1 FROM Approval WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID
                       AND Step = _CurrentStep AND ItemStatus = 0)) THEN
        RETURN;
    END IF;

    IF _ItemStatus = 2 THEN
        UPDATE Approval SET ItemStatus = 6, CompletedDate = now()
        WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID AND ItemStatus = 0;
        EXECUTE format('UPDATE %s SET CurrentStep = 0%s WHERE %s = $1', H.HeaderTable,
            COALESCE(', ' || H.SubmitColumn || ' = NULL', ''), H.KeyColumn) USING _IssueID;
        RETURN;
    END IF;

    IF _Done > 0 AND EXISTS (
        SELECT 1 FROM Workflows W INNER JOIN WorkflowSteps S ON S.WorkflowID = W.WorkflowID
        WHERE W.DocumentTypeID = _DocumentTypeID AND W.WorkFlowNumber = _WorkFlowNumber
            AND S.WorkflowStepNumber = _CurrentStep AND S.ApprovalType = 2) THEN
        UPDATE Approval SET ItemStatus = 7, CompletedDate = now()
        WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID AND Step = _CurrentStep AND ItemStatus = 0;
    END IF;
    IF EXISTS (SELECT 1 FROM Approval WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID
                   AND Step = _CurrentStep AND ItemStatus = 0) THEN
        RETURN;
    END IF;

    _LastApproverInCurrentStep := true;
    IF EXISTS (
        SELECT 1 FROM Workflows W INNER JOIN WorkflowSteps S ON S.WorkflowID = W.WorkflowID
        WHERE W.DocumentTypeID = _DocumentTypeID AND W.WorkFlowNumber = _WorkFlowNumber
            AND S.WorkflowStepNumber = _CurrentStep + 1) THEN
        PERFORM InsertStepApprovals(_DocumentTypeID, _IssueID, _WorkFlowNumber, _CurrentStep + 1, _SubRoleCategoriesClause);
        EXECUTE format('UPDATE %s SET CurrentStep = $2 WHERE %s = $1', H.HeaderTable, H.KeyColumn)
            USING _IssueID, _CurrentStep + 1;
    ELSE
        EXECUTE format('UPDATE %s SET %s WHERE %s = $1', H.HeaderTable, H.ApprovedSet, H.KeyColumn) USING _IssueID;
        _LastStep := true;
    END IF;
END $$;

-- Moves the from-user's pending approvals of the document at the step to the to-user (an active user), the
-- old ones marked re-assigned (5); returns the to-user's e-mail.
CREATE FUNCTION ReAssignApproval(_IssueID integer, _Step integer, _AssignedFromUser integer, _AssignedToUser integer,
    _DocumentTypeID integer, INOUT _Email text)
LANGUAGE plpgsql AS $$
BEGIN
    SELECT Email INTO _Email FROM Users WHERE UserID = _AssignedToUser AND IsActive;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % is not an active user', _AssignedToUser;
    END IF;
    WITH Moved AS (
        UPDATE Approval SET ItemStatus = 5, CompletedDate = now()
        WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID AND Step = _Step AND UserID = _AssignedFromUser
            AND ItemStatus = 0
        RETURNING SubRoleID, ApprovalType)
    INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, SubRoleID, ItemStatus, NotifyDate, AssignedDate,
        RoleAssignedDate, ApprovalType)
    SELECT _IssueID, _DocumentTypeID, _Step, _AssignedToUser, SubRoleID, 0, now(), now(), now(), ApprovalType
    FROM Moved;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % has no pending approval at step % of document %', _AssignedFromUser, _Step, _IssueID;
    END IF;
END $$;

-- Adds a pending approval of the user (an id as text; '' adds nobody) at the step the document stands at,
-- unless he has one there already; returns his e-mail.
CREATE FUNCTION InsertdAdditionalApproval(_IssueID integer, _Step integer, _UserID text, _DocumentTypeID integer,
    INOUT _Email text)
LANGUAGE plpgsql AS $$
DECLARE
    H record;
    _DocumentStep integer;
    _Approver integer := NULLIF(trim(_UserID), '')::integer;
BEGIN
    IF _Approver IS NULL THEN
        RETURN;
    END IF;
    SELECT Email INTO _Email FROM Users WHERE UserID = _Approver AND IsActive;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % is not an active user', _Approver;
    END IF;
    SELECT * INTO H FROM DocumentHeader(_DocumentTypeID);
    EXECUTE format('SELECT CurrentStep FROM %s WHERE %s = $1 AND NOT (%s)', H.HeaderTable, H.KeyColumn, H.ApprovedTest)
        INTO _DocumentStep USING _IssueID;
    IF _Step < 1 OR _DocumentStep IS DISTINCT FROM _Step THEN
        RAISE EXCEPTION 'Document % is not in approval at step %', _IssueID, _Step;
    END IF;
    INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, ItemStatus, NotifyDate, AssignedDate, RoleAssignedDate)
    SELECT _IssueID, _DocumentTypeID, _Step, _Approver, 0, now(), now(), now()
    WHERE NOT EXISTS (SELECT 1 FROM Approval WHERE DocumentTypeID = _DocumentTypeID AND IssueID = _IssueID AND Step = _Step
                          AND UserID = _Approver AND ItemStatus = 0);
END $$;

-- Every approval of the document at the step (those of earlier submissions too), in the order given.
CREATE FUNCTION GetApproversListByDocument(_DocumentTypeID integer, _IssueID integer, _Step integer)
RETURNS SETOF vApprovers
LANGUAGE sql AS $$
    SELECT A.* FROM vApprovers A
    WHERE A.DocumentTypeID = _DocumentTypeID AND A.IssueID = _IssueID AND A.Step = _Step
    ORDER BY A.ApprovalID;
$$;

-- The pending approvals of the document at the step.
CREATE FUNCTION GetPendingApproversListByDocument(_DocumentTypeID integer, _IssueID integer, _Step integer)
RETURNS SETOF vApprovers
LANGUAGE sql AS $$
    SELECT A.* FROM vApprovers A
    WHERE A.DocumentTypeID = _DocumentTypeID AND A.IssueID = _IssueID AND A.Step = _Step AND A.ItemStatus = 0
    ORDER BY A.ApprovalID;
$$;

-- The e-mails of the pending approvers of the document at the step.
CREATE FUNCTION GetApproverEmailListByDocument(_DocumentTypeID integer, _IssueID integer, _Step integer)
RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT DISTINCT U.Email
    FROM Approval A INNER JOIN Users U ON U.UserID = A.UserID
    WHERE A.DocumentTypeID = _DocumentTypeID AND A.IssueID = _IssueID AND A.Step = _Step AND A.ItemStatus = 0
        AND U.Email IS NOT NULL;
$$;
