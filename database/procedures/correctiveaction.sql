-- Procedures of Corrective Action, 8D (document type 9).

-- A corrective action with its names, its status, the audit of its findings and its team; CurrentD1AssigneeID
-- tells the page's save a change of assignee. ApprovalStatus is 1 once the approval has started (until a
-- rejection sends it back) and after the close.
CREATE VIEW v8DCorrectiveAction AS
    SELECT CA.*, 'C' || lpad(CA.CANo::text, 5, '0') AS CANoDisp,
        CASE WHEN CA.ClosedDate IS NOT NULL OR CA.CurrentStep > 0 THEN 1 ELSE 0 END AS ApprovalStatus,
        R.FirstName || ' ' || R.LastName AS RequestorName, D1.FirstName || ' ' || D1.LastName AS D1AssigneeName,
        CA.D1AssigneeID AS CurrentD1AssigneeID, S.CASourceName AS CASource, D.Status AS StatusName,
        D.PendingApprovers, COALESCE((SELECT min(F.AuditNo) FROM _8DAuditFinding F WHERE F.CANo = CA.CANo), 0) AS AuditNo,
        (SELECT string_agg(U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName, U.LastName)
         FROM _8DCATeamMember T INNER JOIN Users U ON U.UserID = T.TeamMemberID WHERE T.CANo = CA.CANo) AS TeamMembers
    FROM _8DCorrectiveAction CA
    INNER JOIN vDocuments D ON D.DocumentTypeID = 9 AND D.IssueID = CA.CANo
    LEFT JOIN Users R ON R.UserID = CA.RequestorID
    LEFT JOIN Users D1 ON D1.UserID = CA.D1AssigneeID
    LEFT JOIN _8DCASource S ON S.CASourceID = CA.CASourceID;

-- All corrective actions, for the Home list (the same for every user): names, status, the 8D stage
-- not yet completed, pending approvers and the owners of open action items.
CREATE FUNCTION _8DGetCorrectiveActionList(_UserID integer)
RETURNS TABLE (CANo integer, CANoDisp text, AuditNo integer, RequestorID integer, RequestorName text, CATitle text,
    IssueDate timestamp, CAType text, ApprovalStatus integer, WorkFlowNumber integer, CurrentStep smallint,
    D1AssigneeID integer, D1AssigneeName text, CASourceID integer, ModuleID integer, Status integer, StatusName text,
    Stage text, QAID integer, PendingApprovers text, PendingAIOwners text, Tools text, RelatedMRB text,
    RelatedAudit integer, D8DueDate timestamp, ApprovedDate timestamp, ClosedDate timestamp)
LANGUAGE sql AS $$
    SELECT CA.CANo, CA.CANoDisp, CA.AuditNo, CA.RequestorID, CA.RequestorName, CA.CATitle, CA.IssueDate, CA.CAType,
        CA.ApprovalStatus, CA.WorkFlowNumber, CA.CurrentStep, CA.D1AssigneeID, CA.D1AssigneeName, CA.CASourceID,
        CA.ModuleID, CA.Status, CA.StatusName,
        CASE WHEN CA.ClosedDate IS NOT NULL THEN 'Closed'
             WHEN NOT CA.D0Completed THEN 'D0' WHEN NOT CA.D3Completed THEN 'D3' WHEN NOT CA.D4Completed THEN 'D4'
             WHEN NOT CA.D5Completed THEN 'D5' WHEN NOT CA.D6Validated THEN 'D6' WHEN NOT CA.D7Completed THEN 'D7'
             WHEN NOT CA.D8Completed THEN 'D8' ELSE 'Completed' END,
        CA.QAID, CA.PendingApprovers,
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM (SELECT ResponsibilityOwnerID, ImplementedDate FROM _8DD3ContainmentAction WHERE CANo = CA.CANo
               UNION ALL SELECT ResponsibilityOwnerID, ImplementedDate FROM _8DD5D6CorrectiveAction WHERE CANo = CA.CANo
               UNION ALL SELECT ResponsibilityOwnerID, ImplementedDate FROM _8DD7PreventiveAction WHERE CANo = CA.CANo) AI
         INNER JOIN Users U ON U.UserID = AI.ResponsibilityOwnerID
         WHERE AI.ImplementedDate IS NULL),
        CA.Tools, CA.RelatedMRB, CA.RelatedAudit, CA.D8DueDate, CA.ApprovedDate, CA.ClosedDate
    FROM v8DCorrectiveAction CA
    ORDER BY CA.CANo DESC;
$$;

CREATE FUNCTION _8DInsertCAItem(INOUT _CANo integer, _RequestorID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO _8DCorrectiveAction (RequestorID, IssueDate, LastUpdateDate) VALUES (_RequestorID, now(), now())
    RETURNING CANo INTO _CANo;
END $$;

-- A corrective action for reading, then the ids of its modules, team members and risk areas.
CREATE FUNCTION _8DGetCAItemReadOnly(_CANo integer, _UserID integer, OUT _CA refcursor, OUT _Modules refcursor,
    OUT _TeamMembers refcursor, OUT _RiskAreas refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    OPEN _CA FOR
        SELECT V.*, V.RecordLockIndicator AND V.RecordLockedBy <> _UserID AS RecordLocked
        FROM v8DCorrectiveAction V WHERE V.CANo = _CANo;
    OPEN _Modules FOR SELECT ModuleID FROM _8DCAModule WHERE CANo = _CANo ORDER BY 1;
    OPEN _TeamMembers FOR SELECT TeamMemberID FROM _8DCATeamMember WHERE CANo = _CANo ORDER BY 1;
    OPEN _RiskAreas FOR SELECT RiskAssessmentAreaID FROM _8DCARiskAssessmentArea WHERE CANo = _CANo ORDER BY 1;
END $$;

-- The same, for editing: first takes the edit lock for the user unless someone else holds it, or the user may
-- not edit it (closed, or in approval and not waiting for his approval).
CREATE FUNCTION _8DGetCAItem(_CANo integer, _UserID integer, OUT _CA refcursor, OUT _Modules refcursor,
    OUT _TeamMembers refcursor, OUT _RiskAreas refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE _8DCorrectiveAction SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE CANo = _CANo AND ClosedDate IS NULL AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID)
        AND (CurrentStep = 0 OR EXISTS (SELECT 1 FROM Approval A WHERE A.DocumentTypeID = 9 AND A.IssueID = _CANo
                                            AND A.Step = CurrentStep AND A.UserID = _UserID AND A.ItemStatus = 0));
    SELECT * INTO _CA, _Modules, _TeamMembers, _RiskAreas FROM _8DGetCAItemReadOnly(_CANo, _UserID);
END $$;

CREATE FUNCTION _8DReleaseLockOnCADocuments(_CANo integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DCorrectiveAction SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE CANo = _CANo AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

-- Saves the header and D0 to D8; a step's date is stamped when it is first marked done and cleared when it is not.
CREATE FUNCTION _8DUpdateCorrectiveAction(_CANo integer, _CATitle text, _RequestorID integer, _IssueDate timestamp,
    _D1AssigneeID integer, _CAType text, _CASourceID integer, _ModuleID integer, _QAID integer, _D8DueDate timestamp,
    _Tool text, _ApprovedDate timestamp, _RelatedMRB text, _RelatedAudit integer, _D2ProblemDescription text,
    _D3RiskAssessmentNotes text, _D0Completed boolean, _D3Completed boolean, _D4RootCause1 text, _D4RootCause2 text,
    _D4RootCause3 text, _D4RootCause4 text, _D4Completed boolean, _D5Completed boolean, _D6Validated boolean,
    _D7Completed boolean, _D8Completed boolean, _D8TeamRecognition text, _D8LessonsLearned text) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DCorrectiveAction SET CATitle = _CATitle, RequestorID = _RequestorID, IssueDate = _IssueDate,
        D1AssigneeID = _D1AssigneeID, CAType = _CAType, CASourceID = _CASourceID, ModuleID = _ModuleID, QAID = _QAID,
        D8DueDate = _D8DueDate, Tools = _Tool, ApprovedDate = _ApprovedDate, RelatedMRB = _RelatedMRB,
        RelatedAudit = _RelatedAudit, D2ProblemDescription = _D2ProblemDescription,
        D3RiskAssessmentNotes = _D3RiskAssessmentNotes, D4RootCause1 = _D4RootCause1, D4RootCause2 = _D4RootCause2,
        D4RootCause3 = _D4RootCause3, D4RootCause4 = _D4RootCause4, D8TeamRecognition = _D8TeamRecognition,
        D8LessonsLearned = _D8LessonsLearned,
        D0Completed = _D0Completed, D0CompleteDate = CASE WHEN _D0Completed THEN COALESCE(D0CompleteDate, now()) END,
        D3Completed = _D3Completed, D3CompleteDate = CASE WHEN _D3Completed THEN COALESCE(D3CompleteDate, now()) END,
        D4Completed = _D4Completed, D4CompleteDate = CASE WHEN _D4Completed THEN COALESCE(D4CompleteDate, now()) END,
        D5Completed = _D5Completed, D5CompleteDate = CASE WHEN _D5Completed THEN COALESCE(D5CompleteDate, now()) END,
        D6Validated = _D6Validated, D6ValidatedDate = CASE WHEN _D6Validated THEN COALESCE(D6ValidatedDate, now()) END,
        D7Completed = _D7Completed, D7CompleteDate = CASE WHEN _D7Completed THEN COALESCE(D7CompleteDate, now()) END,
        D8Completed = _D8Completed, D8CompletedDate = CASE WHEN _D8Completed THEN COALESCE(D8CompletedDate, now()) END,
        LastUpdateDate = now()
    WHERE CANo = _CANo;
$$;

CREATE FUNCTION _8DDeleteCAModuleID(_CANo integer) RETURNS void LANGUAGE sql AS 'DELETE FROM _8DCAModule WHERE CANo = _CANo';
CREATE FUNCTION _8DInsertCAModuleID(_CANo integer, _ModuleID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO _8DCAModule (CANo, ModuleID) VALUES (_CANo, _ModuleID)';
CREATE FUNCTION _8DDeleteRiskAssessmentAres(_CANo integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM _8DCARiskAssessmentArea WHERE CANo = _CANo';
CREATE FUNCTION _8DInsertRiskAssessmentArea(_CANo integer, _RiskAssessmentAreaID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO _8DCARiskAssessmentArea (CANo, RiskAssessmentAreaID) VALUES (_CANo, _RiskAssessmentAreaID)';
CREATE FUNCTION _8DDeleteTeamMembers(_CANo integer) RETURNS void LANGUAGE sql AS 'DELETE FROM _8DCATeamMember WHERE CANo = _CANo';
CREATE FUNCTION _8DInsertTeamMemberID(_CANo integer, _TeamMemberID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO _8DCATeamMember (CANo, TeamMemberID) VALUES (_CANo, _TeamMemberID)';

CREATE FUNCTION _8DGetCASourceList() RETURNS SETOF _8DCASource LANGUAGE sql AS 'SELECT * FROM _8DCASource ORDER BY CASourceName';
CREATE FUNCTION _8DGetCAModuleList() RETURNS SETOF Module LANGUAGE sql AS 'SELECT * FROM Module ORDER BY ModuleName';
CREATE FUNCTION _8DGetD3RiskAssessmentAreas() RETURNS SETOF _8DRiskAssessmentArea
LANGUAGE sql AS 'SELECT * FROM _8DRiskAssessmentArea ORDER BY RiskAssessmentAreaName';
CREATE FUNCTION _8DGetD5D6Improvement() RETURNS SETOF _8DD5D6Improvement
LANGUAGE sql AS 'SELECT * FROM _8DD5D6Improvement ORDER BY D5D6ImprovementName';

-- The users of the 8D QA role.
CREATE FUNCTION _8DGet8DQA() RETURNS SETOF integer
LANGUAGE sql AS $$
    SELECT DISTINCT US.UserID
    FROM Role R INNER JOIN vSubRoles V ON V.RoleID = R.RoleID INNER JOIN UserSubRole US ON US.SubRoleID = V.SubRoleID
    WHERE R.RoleName = '8D QA';
$$;

-- A corrective action's files, with the uploader's name.
CREATE VIEW v8DCAAttachment AS
    SELECT A.*, U.FirstName || ' ' || U.LastName AS UploadedByName
    FROM _8DCAAttachment A LEFT JOIN Users U ON U.UserID = A.UploadedByID;

CREATE FUNCTION _8DInsertCAAttachment(_CANo integer, _D5D6CAID integer, _D7PAID integer, _CAFindingsID integer,
    _UploadedByID integer, _FileName text, _FileGUID text, _Section text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DCAAttachment (CANo, D5D6CAID, D7PAID, CAFindingsID, UploadedByID, FileName, FileGUID, Section)
    VALUES (_CANo, _D5D6CAID, _D7PAID, _CAFindingsID, _UploadedByID, _FileName, _FileGUID, _Section);
$$;

CREATE FUNCTION _8DGetCAAttachmentList(_CANo integer, _Section text) RETURNS SETOF v8DCAAttachment
LANGUAGE sql AS 'SELECT * FROM v8DCAAttachment WHERE CANo = _CANo AND Section = _Section ORDER BY ID';
CREATE FUNCTION _8DGetD5D6ItemAttachmentList(_D5D6CAID integer) RETURNS SETOF v8DCAAttachment
LANGUAGE sql AS 'SELECT * FROM v8DCAAttachment WHERE D5D6CAID = _D5D6CAID ORDER BY ID';
CREATE FUNCTION _8DGetD7ItemAttachmentList(_D7PAID integer) RETURNS SETOF v8DCAAttachment
LANGUAGE sql AS 'SELECT * FROM v8DCAAttachment WHERE D7PAID = _D7PAID ORDER BY ID';
CREATE FUNCTION _8DGetCAFindingsItemAttachmentList(_CAFindingsID integer) RETURNS SETOF v8DCAAttachment
LANGUAGE sql AS 'SELECT * FROM v8DCAAttachment WHERE CAFindingsID = _CAFindingsID ORDER BY ID';
CREATE FUNCTION _8DDeleteCAAttachment(_AttachmentID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM _8DCAAttachment WHERE ID = _AttachmentID';
CREATE FUNCTION _8DGetCAAttachmentFileName(_FileGUID text) RETURNS SETOF text
LANGUAGE sql AS 'SELECT FileName FROM _8DCAAttachment WHERE FileGUID = _FileGUID';

-- The action items of D3, D5/D6 and D7, each with its owner (also as CurrentResponsibilityOwnerID, to tell a
-- change of owner); AssignedDate is when the owner was last set. D5/D6 items name their improvements by id ('1,2').
CREATE VIEW v8DD3ContainmentAction AS
    SELECT A.*, A.ResponsibilityOwnerID AS CurrentResponsibilityOwnerID, U.FirstName || ' ' || U.LastName AS ResponsibilityOwnerName
    FROM _8DD3ContainmentAction A LEFT JOIN Users U ON U.UserID = A.ResponsibilityOwnerID;

CREATE VIEW v8DD5D6CorrectiveAction AS
    SELECT A.*, A.ResponsibilityOwnerID AS CurrentResponsibilityOwnerID, U.FirstName || ' ' || U.LastName AS ResponsibilityOwnerName,
        (SELECT string_agg(I.D5D6ImprovementName, ', ' ORDER BY I.D5D6ImprovementName) FROM _8DD5D6Improvement I
         WHERE I.D5D6ImprovementID::text = ANY (string_to_array(replace(A.ImprovementID, ' ', ''), ','))) AS Improvement,
        (SELECT string_agg(F.FileName, ', ' ORDER BY F.ID) FROM _8DCAAttachment F WHERE F.D5D6CAID = A.ID) AS AttachmentLinks
    FROM _8DD5D6CorrectiveAction A LEFT JOIN Users U ON U.UserID = A.ResponsibilityOwnerID;

CREATE VIEW v8DD7PreventiveAction AS
    SELECT A.*, A.ResponsibilityOwnerID AS CurrentResponsibilityOwnerID, U.FirstName || ' ' || U.LastName AS ResponsibilityOwnerName,
        (SELECT string_agg(F.FileName, ', ' ORDER BY F.ID) FROM _8DCAAttachment F WHERE F.D7PAID = A.ID) AS AttachmentLinks
    FROM _8DD7PreventiveAction A LEFT JOIN Users U ON U.UserID = A.ResponsibilityOwnerID;

CREATE FUNCTION _8DGetD3ContainmentActions(_CANo integer) RETURNS SETOF v8DD3ContainmentAction
LANGUAGE sql AS 'SELECT * FROM v8DD3ContainmentAction WHERE CANo = _CANo ORDER BY ID';

CREATE FUNCTION _8DInsertD3ContainmentAction(_CANo integer, _ContainmentAction text, _Result text, _ECNLinks text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DD3ContainmentAction (CANo, Section, ContainmentAction, Result, ECNLinks, ResponsibilityOwnerID, ECD,
        ImplementedDate, AssignedDate)
    VALUES (_CANo, 'D3', _ContainmentAction, _Result, _ECNLinks, NULLIF(_ResponsibilityOwnerID, 0), _ECD, _ImplementedDate,
        CASE WHEN _ResponsibilityOwnerID <> 0 THEN now() END);
$$;

CREATE FUNCTION _8DUpdateD3ContainmentAction(_ID integer, _ContainmentAction text, _Result text, _ECNLinks text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DD3ContainmentAction SET ContainmentAction = _ContainmentAction, Result = _Result, ECNLinks = _ECNLinks,
        AssignedDate = CASE WHEN ResponsibilityOwnerID IS DISTINCT FROM NULLIF(_ResponsibilityOwnerID, 0) THEN now()
                            ELSE AssignedDate END,
        ResponsibilityOwnerID = NULLIF(_ResponsibilityOwnerID, 0), ECD = _ECD, ImplementedDate = _ImplementedDate
    WHERE ID = _ID;
$$;

CREATE FUNCTION _8DDeleteD3ContainmentActionItem(_D3ContainmentActionID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM _8DD3ContainmentAction WHERE ID = _D3ContainmentActionID';

CREATE FUNCTION _8DGetD5D6_CAList(_CANo integer) RETURNS SETOF v8DD5D6CorrectiveAction
LANGUAGE sql AS 'SELECT * FROM v8DD5D6CorrectiveAction WHERE CANo = _CANo ORDER BY ID';
CREATE FUNCTION _8DGetD5D6CA(_D5D6CAID integer) RETURNS SETOF v8DD5D6CorrectiveAction
LANGUAGE sql AS 'SELECT * FROM v8DD5D6CorrectiveAction WHERE ID = _D5D6CAID';

CREATE FUNCTION _8DInsertD5D6CorrectiveAction(_CANo integer, _CorrectiveAction text, _Result text, _ECNLinks text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImprovementIDs text, _ImplementedDate timestamp, _CARequired text)
RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DD5D6CorrectiveAction (CANo, CorrectiveAction, Result, ECNLinks, ResponsibilityOwnerID, ECD, ImprovementID,
        ImplementedDate, CARequired, AssignedDate)
    VALUES (_CANo, _CorrectiveAction, _Result, _ECNLinks, NULLIF(_ResponsibilityOwnerID, 0), _ECD, _ImprovementIDs,
        _ImplementedDate, _CARequired, CASE WHEN _ResponsibilityOwnerID <> 0 THEN now() END);
$$;

CREATE FUNCTION _8DUpdateD5D6CorrectiveAction(_D5D6CAID integer, _CorrectiveAction text, _Result text, _ECNLinks text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImprovementIDs text, _ImplementedDate timestamp, _CARequired text)
RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DD5D6CorrectiveAction SET CorrectiveAction = _CorrectiveAction, Result = _Result, ECNLinks = _ECNLinks,
        AssignedDate = CASE WHEN ResponsibilityOwnerID IS DISTINCT FROM NULLIF(_ResponsibilityOwnerID, 0) THEN now()
                            ELSE AssignedDate END,
        ResponsibilityOwnerID = NULLIF(_ResponsibilityOwnerID, 0), ECD = _ECD, ImprovementID = _ImprovementIDs,
        ImplementedDate = _ImplementedDate, CARequired = _CARequired
    WHERE ID = _D5D6CAID;
$$;

CREATE FUNCTION _8DDeleteD5D6CorrectiveActionItem(_D5D6CAID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM _8DCAAttachment WHERE D5D6CAID = _D5D6CAID;
    DELETE FROM _8DD5D6CorrectiveAction WHERE ID = _D5D6CAID;
$$;

CREATE FUNCTION _8DGetD7_PAList(_CANo integer) RETURNS SETOF v8DD7PreventiveAction
LANGUAGE sql AS 'SELECT * FROM v8DD7PreventiveAction WHERE CANo = _CANo ORDER BY ID';
CREATE FUNCTION _8DGetD7PA(_D7PAID integer) RETURNS SETOF v8DD7PreventiveAction
LANGUAGE sql AS 'SELECT * FROM v8DD7PreventiveAction WHERE ID = _D7PAID';

CREATE FUNCTION _8DInsertD7PreventiveAction(_CANo integer, _PreventiveAction text, _Result text, _ECNLinks text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DD7PreventiveAction (CANo, PreventiveAction, Result, ECNLinks, ResponsibilityOwnerID, ECD, ImplementedDate,
        AssignedDate)
    VALUES (_CANo, _PreventiveAction, _Result, _ECNLinks, NULLIF(_ResponsibilityOwnerID, 0), _ECD, _ImplementedDate,
        CASE WHEN _ResponsibilityOwnerID <> 0 THEN now() END);
$$;

CREATE FUNCTION _8DUpdateD7PreventiveAction(_D7PAID integer, _PreventiveAction text, _Result text, _ECNLinks text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DD7PreventiveAction SET PreventiveAction = _PreventiveAction, Result = _Result, ECNLinks = _ECNLinks,
        AssignedDate = CASE WHEN ResponsibilityOwnerID IS DISTINCT FROM NULLIF(_ResponsibilityOwnerID, 0) THEN now()
                            ELSE AssignedDate END,
        ResponsibilityOwnerID = NULLIF(_ResponsibilityOwnerID, 0), ECD = _ECD, ImplementedDate = _ImplementedDate
    WHERE ID = _D7PAID;
$$;

CREATE FUNCTION _8DDeleteD7PreventiveActionItem(_D7PAID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM _8DCAAttachment WHERE D7PAID = _D7PAID;
    DELETE FROM _8DD7PreventiveAction WHERE ID = _D7PAID;
$$;

-- Starts the approval of a corrective action that is not in approval or closed: step 1 with its approvals.
CREATE FUNCTION _8DSubmitForApproval(_CANo integer, _UserID integer, _DocumentTypeID integer, _SubRoleCategoriesClause text,
    _WorkFlowNumber integer, OUT _AppoverCount integer)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE _8DCorrectiveAction SET CurrentStep = 1, WorkFlowNumber = _WorkFlowNumber, LastUpdateDate = now()
    WHERE CANo = _CANo AND CurrentStep = 0 AND ClosedDate IS NULL;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Corrective action % is already in approval or closed', _CANo;
    END IF;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _CANo, _WorkFlowNumber, 1, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_CANo, _UserID, 'Submit', NULL, 'Submitted for approval', _DocumentTypeID);
END $$;

-- Whom a rejection goes back to: the D1 assignee and the requestor.
CREATE FUNCTION _8DGetRejectionAssigneeEmailList(_CANo integer) RETURNS SETOF text
LANGUAGE sql AS $$
    SELECT U.Email FROM _8DCorrectiveAction CA INNER JOIN Users U ON U.UserID IN (CA.D1AssigneeID, CA.RequestorID)
    WHERE CA.CANo = _CANo AND U.Email IS NOT NULL;
$$;

-- Whom the close is told to: the requestor, the D1 assignee and the team.
CREATE FUNCTION _8DGetEmailListClosureNotification(_DocID integer) RETURNS SETOF text
LANGUAGE sql AS $$
    SELECT DISTINCT U.Email
    FROM _8DCorrectiveAction CA
    INNER JOIN Users U ON U.UserID IN (CA.D1AssigneeID, CA.RequestorID)
        OR U.UserID IN (SELECT TeamMemberID FROM _8DCATeamMember WHERE CANo = CA.CANo)
    WHERE CA.CANo = _DocID AND U.Email IS NOT NULL;
$$;
