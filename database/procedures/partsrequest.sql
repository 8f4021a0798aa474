-- Procedures of Parts Request (document type 10).

-- All parts requests not deleted, for the Home list.
CREATE FUNCTION PartsRequestGetList()
RETURNS TABLE (PRNumber integer, Title text, CreateDate timestamp, SubmitDate timestamp, CloseDate timestamp,
    Originator text, Requestor text, TechLead text, Description text, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT PR.PRNumber, PR.Title, PR.CreateDate, PR.SubmitDate, PR.CloseDate, O.FirstName || ' ' || O.LastName,
        R.FirstName || ' ' || R.LastName, T.FirstName || ' ' || T.LastName, PR.Description, D.Status, D.PendingApprovers
    FROM PartsRequest PR
    INNER JOIN vDocuments D ON D.DocumentTypeID = 10 AND D.IssueID = PR.PRNumber
    LEFT JOIN Users O ON O.UserID = PR.OriginatorID
    LEFT JOIN Users R ON R.UserID = PR.RequestorID
    LEFT JOIN Users T ON T.UserID = PR.TechLeadID
    ORDER BY PR.PRNumber DESC;
$$;

-- The parts requests the user originated, requested or is the tech lead of, with the step they wait in.
CREATE FUNCTION PartsRequestGetListByUser(_UserID integer)
RETURNS TABLE (PRNumber integer, Title text, Description text, CreateDate timestamp, SubmitDate timestamp,
    CloseDate timestamp, Originator text, Requestor text, TechLead text, Status text, PendingApprovers text,
    WorkFlowStepName text)
LANGUAGE sql AS $$
    SELECT PR.PRNumber, PR.Title, PR.Description, PR.CreateDate, PR.SubmitDate, PR.CloseDate,
        O.FirstName || ' ' || O.LastName, R.FirstName || ' ' || R.LastName, T.FirstName || ' ' || T.LastName,
        D.Status, D.PendingApprovers,
        (SELECT S.WorkFlowStepName FROM WorkflowSteps S INNER JOIN Workflows W ON W.WorkflowID = S.WorkflowID
         WHERE W.DocumentTypeID = 10 AND W.WorkFlowNumber = 1 AND S.WorkflowStepNumber = PR.CurrentStep
             AND PR.CloseDate IS NULL)
    FROM PartsRequest PR
    INNER JOIN vDocuments D ON D.DocumentTypeID = 10 AND D.IssueID = PR.PRNumber
    LEFT JOIN Users O ON O.UserID = PR.OriginatorID
    LEFT JOIN Users R ON R.UserID = PR.RequestorID
    LEFT JOIN Users T ON T.UserID = PR.TechLeadID
    WHERE _UserID IN (PR.OriginatorID, PR.RequestorID, PR.TechLeadID)
    ORDER BY PR.PRNumber DESC;
$$;

-- Marks the parts request deleted (CurrentStep -1), ends its pending approvals and logs it.
CREATE FUNCTION PartsRequestDelete(_UserID integer, _PRNumber integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE PartsRequest SET CurrentStep = -1, LastUpdateDate = now() WHERE PRNumber = _PRNumber;
    UPDATE Approval SET ItemStatus = 6, CompletedDate = now()
    WHERE DocumentTypeID = 10 AND IssueID = _PRNumber AND ItemStatus = 0;
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    SELECT _PRNumber, COALESCE((SELECT LoginID FROM Users WHERE UserID = _UserID), _UserID::text), 'PartsRequest',
        'Delete', 'Parts request ' || _PRNumber || ' deleted';
$$;

-- A request is approved by its tech lead (step 1), then by the sub-roles of the steps after (the role of each
-- step), until the last closes it.

CREATE FUNCTION PartsRequestInsert(INOUT _PRNumber integer, _OriginatorID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO PartsRequest (OriginatorID, RequestorID, CreateDate, LastUpdateDate) VALUES (_OriginatorID, _OriginatorID, now(), now())
    RETURNING PRNumber INTO _PRNumber;
END $$;

CREATE FUNCTION PartsRequestUpdate(_PRNumber integer, _Title text, _RequestorID integer, _TechLeadID integer, _Description text)
RETURNS void
LANGUAGE sql AS $$
    UPDATE PartsRequest SET Title = _Title, RequestorID = _RequestorID, TechLeadID = _TechLeadID, Description = _Description,
        LastUpdateDate = now()
    WHERE PRNumber = _PRNumber;
$$;

CREATE FUNCTION PartsRequestGet(_PRNumber integer)
RETURNS TABLE (PRNumber integer, Title text, CreateDate timestamp, SubmitDate timestamp, CloseDate timestamp,
    OriginatorID integer, RequestorID integer, TechLeadID integer, Description text, LastUpdateDate timestamp,
    CurrentStep integer, Status text)
LANGUAGE sql AS $$
    SELECT P.PRNumber, P.Title, P.CreateDate, P.SubmitDate, P.CloseDate, P.OriginatorID, COALESCE(P.RequestorID, 0),
        COALESCE(P.TechLeadID, 0), P.Description, P.LastUpdateDate, P.CurrentStep,
        (SELECT D.Status FROM vDocuments D WHERE D.DocumentTypeID = 10 AND D.IssueID = P.PRNumber)
    FROM PartsRequest P WHERE P.PRNumber = _PRNumber;
$$;

CREATE FUNCTION PartsRequestInsertAttachment(_PRNumber integer, _UserID integer, _FileName text) RETURNS void
LANGUAGE sql AS 'INSERT INTO PartsRequestAttachment (PRNumber, UserID, FileName) VALUES (_PRNumber, _UserID, _FileName)';
CREATE FUNCTION PartsRequestGetAttachmentFileName(_AttachmentID text) RETURNS TABLE (FileName text)
LANGUAGE sql AS 'SELECT FileName FROM PartsRequestAttachment WHERE AttachmentID = _AttachmentID::integer';
CREATE FUNCTION PartsRequestDeleteAttachment(_AttachmentID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM PartsRequestAttachment WHERE AttachmentID = _AttachmentID';

-- Submits a draft: step 1, the approval of its tech lead.
CREATE FUNCTION PartsRequestSubmitForApproval(_PRNumber integer, _UserID integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE PartsRequest SET SubmitDate = now(), CurrentStep = 1, LastUpdateDate = now()
    WHERE PRNumber = _PRNumber AND CurrentStep = 0;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Parts request % is not a draft', _PRNumber;
    END IF;
    INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, SubRoleID, ItemStatus, NotifyDate, AssignedDate, RoleAssignedDate)
    SELECT P.PRNumber, 10, 1, P.TechLeadID,
        (SELECT V.SubRoleID FROM vSubRoles V INNER JOIN Role R ON R.RoleID = V.RoleID
         WHERE R.RoleName = 'Parts Request' AND V.SubRoleCategoryItem = 'Tech Lead'),
        0, now(), now(), now()
    FROM PartsRequest P WHERE P.PRNumber = _PRNumber;
    PERFORM InsertApprovalLogByDocument(_PRNumber, _UserID, 'Submit', NULL, 'Submitted for approval', 10);
END $$;

-- The sub-role items of the step after the one the request stands at, joined by ',' as the clause takes them.
CREATE FUNCTION fnPartsRequestGetSubRolesForNextStep(_PRNumber integer) RETURNS text
LANGUAGE sql STABLE AS $$
    SELECT string_agg(V.SubRoleCategoryItem, ''',''' ORDER BY V.SubRoleCategoryItem)
    FROM PartsRequest P
    INNER JOIN Workflows W ON W.DocumentTypeID = 10 AND W.WorkFlowNumber = 1
    INNER JOIN WorkflowSteps S ON S.WorkflowID = W.WorkflowID AND S.WorkflowStepNumber = P.CurrentStep + 1
    INNER JOIN vSubRoles V ON V.RoleID = S.RoleID AND NOT V.Inactive
    WHERE P.PRNumber = _PRNumber;
$$;

CREATE FUNCTION PartsRequestGetApprovalLogHistory(_PRNumber integer)
RETURNS TABLE (ApprovalLogID integer, FullName text, Operation text, SubRole text, OperationTime timestamp)
LANGUAGE sql AS $$
    SELECT L.ApprovalLogID, U.FirstName || ' ' || U.LastName, L.OperationType || COALESCE(': ' || NULLIF(L.OperationLog, ''), ''),
        V.SubRoleCategoryItem, L.OperationTime
    FROM ApprovalLog L LEFT JOIN Users U ON U.UserID = L.UserID LEFT JOIN vSubRoles V ON V.SubRoleID = L.SubRoleID
    WHERE L.DocumentTypeID = 10 AND L.IssueID = _PRNumber
    ORDER BY L.OperationTime, L.ApprovalLogID;
$$;
