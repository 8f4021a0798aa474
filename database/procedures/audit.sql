-- Procedures of Audit (document type 8).

-- The names of the finding categories of a list of ids ('1,3', as a finding holds them), each once.
CREATE FUNCTION _8DAuditFindingCategoryNames(_IDs text) RETURNS text
LANGUAGE sql STABLE AS $$
    SELECT string_agg(C.AuditFindingCategoryName, ', ' ORDER BY C.AuditFindingCategoryName)
    FROM _8DAuditFindingCategory C
    WHERE C.AuditFindingCategoryID::text = ANY (string_to_array(replace(_IDs, ' ', ''), ','));
$$;

-- Those of all the findings of an audit.
CREATE FUNCTION _8DAuditCategoryNames(_AuditNo integer) RETURNS text
LANGUAGE sql STABLE AS $$
    SELECT _8DAuditFindingCategoryNames(string_agg(F.AuditFindingCategoryID, ','))
    FROM _8DAuditFinding F WHERE F.AuditNo = _AuditNo;
$$;

-- All audits, for the Home list (the same for every user): their types, auditors, finding categories and
-- areas, owners of open CA findings, the corrective actions of the findings (CADisp as C00001,
-- CorrectiveActions as numbers) and the D1 assignees of the open ones.
CREATE FUNCTION _8DGetAuditList(_UserID integer)
RETURNS TABLE (AuditNo text, AuditTitle text, AuditType text, Auditors text, PendingCAFindingsAIOwners text,
    PendingCAOwners text, AuditDate timestamp, FindingCategories text, AuditedAreas text, CADisp text,
    CorrectiveActions text, AuditScore text, AuditStatus text)
LANGUAGE sql AS $$
    SELECT A.AuditNo::text, A.AuditTitle,
        (SELECT string_agg(T.AuditTypeName, ', ' ORDER BY T.AuditTypeName)
         FROM _8DAuditAuditType X INNER JOIN _8DAuditType T ON T.AuditTypeID = X.AuditTypeID WHERE X.AuditNo = A.AuditNo),
        (SELECT string_agg(U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName, U.LastName)
         FROM _8DAuditAuditor X INNER JOIN Users U ON U.UserID = X.AuditorID WHERE X.AuditNo = A.AuditNo),
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM _8DCAFindings F INNER JOIN Users U ON U.UserID = F.ResponsibilityOwnerID
         WHERE F.AuditNo = A.AuditNo AND F.ImplementedDate IS NULL),
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM _8DAuditFinding F
         INNER JOIN _8DCorrectiveAction CA ON CA.CANo = F.CANo
         INNER JOIN Users U ON U.UserID = CA.D1AssigneeID
         WHERE F.AuditNo = A.AuditNo AND CA.ClosedDate IS NULL),
        A.AuditDate, _8DAuditCategoryNames(A.AuditNo),
        (SELECT string_agg(R.AuditedAreaName, ', ' ORDER BY R.AuditedAreaName)
         FROM _8DAuditAuditedArea X INNER JOIN _8DAuditedArea R ON R.AuditedAreaID = X.AuditedAreaID WHERE X.AuditNo = A.AuditNo),
        (SELECT string_agg(DISTINCT 'C' || lpad(F.CANo::text, 5, '0'), ', ')
         FROM _8DAuditFinding F WHERE F.AuditNo = A.AuditNo AND F.CANo > 0),
        (SELECT string_agg(DISTINCT F.CANo::text, ',')
         FROM _8DAuditFinding F WHERE F.AuditNo = A.AuditNo AND F.CANo > 0),
        A.AuditScore::text,
        CASE WHEN A.AuditStatus = 0 THEN 'Open' ELSE 'Closed' END
    FROM _8DAudit A
    ORDER BY A.AuditNo DESC;
$$;

CREATE FUNCTION _8DInsertAuditItem(INOUT _AuditNo integer, _OriginatorID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO _8DAudit (OriginatorID, LastUpdateDate) VALUES (_OriginatorID, now()) RETURNING AuditNo INTO _AuditNo;
END $$;

-- An audit for reading: the header with its originator, the categories and the counts of major and minor
-- non-conformities of its findings, then the ids of its auditors, types and audited areas.
CREATE FUNCTION _8DGetAuditItemReadOnly(_AuditNo integer, _UserID integer, OUT _Audit refcursor, OUT _Auditors refcursor,
    OUT _AuditTypes refcursor, OUT _AuditedAreas refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    OPEN _Audit FOR
        SELECT A.*, O.FirstName || ' ' || O.LastName AS OriginatorName,
            _8DAuditCategoryNames(A.AuditNo) AS AuditFindingCategories,
            (SELECT count(*) FROM _8DAuditFinding F WHERE F.AuditNo = A.AuditNo AND F.FindingType = 'Major')::text
                AS NoOfMajorNonConformities,
            (SELECT count(*) FROM _8DAuditFinding F WHERE F.AuditNo = A.AuditNo AND F.FindingType = 'Minor')::text
                AS NoOfMinorNonConformities,
            A.RecordLockIndicator AND A.RecordLockedBy <> _UserID AS RecordLocked
        FROM _8DAudit A LEFT JOIN Users O ON O.UserID = A.OriginatorID
        WHERE A.AuditNo = _AuditNo;
    OPEN _Auditors FOR SELECT AuditorID FROM _8DAuditAuditor WHERE AuditNo = _AuditNo ORDER BY 1;
    OPEN _AuditTypes FOR SELECT AuditTypeID FROM _8DAuditAuditType WHERE AuditNo = _AuditNo ORDER BY 1;
    OPEN _AuditedAreas FOR SELECT AuditedAreaID FROM _8DAuditAuditedArea WHERE AuditNo = _AuditNo ORDER BY 1;
END $$;

-- The same, for editing: first takes the edit lock for the user unless someone else holds it.
CREATE FUNCTION _8DGetAuditItem(_AuditNo integer, _UserID integer, OUT _Audit refcursor, OUT _Auditors refcursor,
    OUT _AuditTypes refcursor, OUT _AuditedAreas refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE _8DAudit SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE AuditNo = _AuditNo AND AuditStatus = 0 AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID);
    SELECT * INTO _Audit, _Auditors, _AuditTypes, _AuditedAreas FROM _8DGetAuditItemReadOnly(_AuditNo, _UserID);
END $$;

CREATE FUNCTION _8DReleaseLockOnAuditDocuments(_AuditNo integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DAudit SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE AuditNo = _AuditNo AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

CREATE FUNCTION _8DGetAuditTypeList() RETURNS SETOF _8DAuditType LANGUAGE sql AS 'SELECT * FROM _8DAuditType ORDER BY AuditTypeName';
CREATE FUNCTION _8DGetAuditAreaList() RETURNS SETOF _8DAuditedArea LANGUAGE sql AS 'SELECT * FROM _8DAuditedArea ORDER BY AuditedAreaName';
CREATE FUNCTION _8DGetAuditFindingCategories() RETURNS SETOF _8DAuditFindingCategory
LANGUAGE sql AS 'SELECT * FROM _8DAuditFindingCategory ORDER BY AuditFindingCategoryName';

-- The auditors to choose from: the active users.
CREATE FUNCTION _8DGetAuditorList() RETURNS TABLE (AuditorID integer, AuditorName text)
LANGUAGE sql AS $$
    SELECT U.UserID, U.FirstName || ' ' || U.LastName FROM Users U WHERE U.IsActive ORDER BY U.FirstName, U.LastName;
$$;

CREATE FUNCTION _8DUpdateAudit(_AuditNo integer, _Title text, _AuditDate timestamp, _AuditStatus integer, _AuditScore integer,
    _Auditees text) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DAudit SET AuditTitle = _Title, AuditDate = _AuditDate, AuditStatus = _AuditStatus, AuditScore = _AuditScore,
        Auditees = _Auditees, LastUpdateDate = now()
    WHERE AuditNo = _AuditNo;
$$;

CREATE FUNCTION _8DDeleteAuditors(_AuditNo integer) RETURNS void LANGUAGE sql AS 'DELETE FROM _8DAuditAuditor WHERE AuditNo = _AuditNo';
CREATE FUNCTION _8DInsertAuditor(_AuditNo integer, _AuditorID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO _8DAuditAuditor (AuditNo, AuditorID) VALUES (_AuditNo, _AuditorID)';
CREATE FUNCTION _8DDeleteAuditTypes(_AuditNo integer) RETURNS void LANGUAGE sql AS 'DELETE FROM _8DAuditAuditType WHERE AuditNo = _AuditNo';
CREATE FUNCTION _8DInsertAuditType(_AuditNo integer, _AuditTypeID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO _8DAuditAuditType (AuditNo, AuditTypeID) VALUES (_AuditNo, _AuditTypeID)';
CREATE FUNCTION _8DDeleteAuditedAreas(_AuditNo integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM _8DAuditAuditedArea WHERE AuditNo = _AuditNo';
CREATE FUNCTION _8DInsertAuditedArea(_AuditNo integer, _AuditedAreaID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO _8DAuditAuditedArea (AuditNo, AuditedAreaID) VALUES (_AuditNo, _AuditedAreaID)';

-- The files of an audit: its report (no CA finding), or those of one CA finding; with the uploader's name.
CREATE VIEW v8DAuditReportAttachment AS
    SELECT A.*, U.FirstName || ' ' || U.LastName AS UploadedByName
    FROM _8DAuditReportAttachment A LEFT JOIN Users U ON U.UserID = A.UploadedByID;

CREATE FUNCTION _8DGetAuditReportAttachments(_AuditNo integer) RETURNS SETOF v8DAuditReportAttachment
LANGUAGE sql AS 'SELECT * FROM v8DAuditReportAttachment WHERE AuditNo = _AuditNo AND CAFindingsID IS NULL ORDER BY ID';
CREATE FUNCTION _8DGetCAFindingsItemAttachments(_CAFindingsID integer) RETURNS SETOF v8DAuditReportAttachment
LANGUAGE sql AS 'SELECT * FROM v8DAuditReportAttachment WHERE CAFindingsID = _CAFindingsID ORDER BY ID';

CREATE FUNCTION _8DInsertAuditReportAttachment(_AuditNo integer, _CAFindingsID integer, _UploadedByID integer, _FileName text,
    _FileGUID text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DAuditReportAttachment (AuditNo, CAFindingsID, UploadedByID, FileName, FileGUID)
    VALUES (_AuditNo, _CAFindingsID, _UploadedByID, _FileName, _FileGUID);
$$;

CREATE FUNCTION _8DDeleteAuditReportAttachments(_AttachmentID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM _8DAuditReportAttachment WHERE ID = _AttachmentID';
CREATE FUNCTION _8DGetAuditReportAttachmentFileName(_FileGUID text) RETURNS SETOF text
LANGUAGE sql AS 'SELECT FileName FROM _8DAuditReportAttachment WHERE FileGUID = _FileGUID';

-- An audit's findings, each with its categories (names) and its corrective action (number, status, D1 assignee).
CREATE FUNCTION _8DGetAuditFindingsList(_AuditNo integer)
RETURNS TABLE (ID integer, AuditNo integer, Findings text, ViolatedClause text, FindingType text, AuditFindingCategoryID text,
    FindingCategories text, CANo integer, CANoDisp text, CAStatus text, CAOwnerID integer, CAOwner text, AssignedDate timestamp)
LANGUAGE sql AS $$
    SELECT F.ID, F.AuditNo, F.Findings, F.ViolatedClause, F.FindingType, F.AuditFindingCategoryID,
        _8DAuditFindingCategoryNames(F.AuditFindingCategoryID),
        F.CANo, CASE WHEN F.CANo > 0 THEN 'C' || lpad(F.CANo::text, 5, '0') END,
        CASE WHEN CA.CANo IS NULL THEN NULL WHEN CA.ClosedDate IS NOT NULL THEN 'Closed'
             WHEN CA.CurrentStep > 0 THEN 'In Approval' ELSE 'Open' END,
        CA.D1AssigneeID, U.FirstName || ' ' || U.LastName, CA.IssueDate
    FROM _8DAuditFinding F
    LEFT JOIN _8DCorrectiveAction CA ON CA.CANo = F.CANo
    LEFT JOIN Users U ON U.UserID = CA.D1AssigneeID
    WHERE F.AuditNo = _AuditNo
    ORDER BY F.ID;
$$;

-- A finding's corrective action (0: none) also becomes the action's related audit.
CREATE FUNCTION _8DInsertAuditFinding(_AuditNo integer, _Findings text, _ViolatedClause text, _FindingType text,
    _FindingCategories text, _CANo integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DAuditFinding (AuditNo, Findings, ViolatedClause, FindingType, AuditFindingCategoryID, CANo)
    VALUES (_AuditNo, _Findings, _ViolatedClause, _FindingType, _FindingCategories, _CANo);
    UPDATE _8DCorrectiveAction SET RelatedAudit = _AuditNo WHERE CANo = _CANo;
$$;

CREATE FUNCTION _8DUpdateAuditFinding(_AuditFindingsID integer, _Findings text, _ViolatedClause text, _FindingType text,
    _FindingCategories text, _CANo integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DAuditFinding SET Findings = _Findings, ViolatedClause = _ViolatedClause, FindingType = _FindingType,
        AuditFindingCategoryID = _FindingCategories, CANo = _CANo
    WHERE ID = _AuditFindingsID;
    UPDATE _8DCorrectiveAction SET RelatedAudit = (SELECT AuditNo FROM _8DAuditFinding WHERE ID = _AuditFindingsID)
    WHERE CANo = _CANo;
$$;

CREATE FUNCTION _8DDeleteAuditFinding(_AuditFindingsID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM _8DAuditFinding WHERE ID = _AuditFindingsID';

-- 1 when a finding of any audit already names the corrective action.
CREATE FUNCTION _8DIsCAAssignedtoAudit(_CANo integer, OUT _IsCAAssignedToAudit integer)
LANGUAGE sql AS 'SELECT CASE WHEN EXISTS (SELECT 1 FROM _8DAuditFinding WHERE CANo = _CANo) THEN 1 ELSE 0 END';

-- The corrective actions a finding may name.
CREATE FUNCTION _8DGetCorrectiveActionNoList() RETURNS TABLE (CANo integer, CANoDisp text)
LANGUAGE sql AS $$
    SELECT CANo, 'C' || lpad(CANo::text, 5, '0') || COALESCE(' ' || CATitle, '') FROM _8DCorrectiveAction ORDER BY CANo DESC;
$$;

-- The corrective actions of the audit's findings that are not closed.
CREATE FUNCTION _8DGetOpenCACountByAuditNo(_AuditNo integer) RETURNS SETOF integer
LANGUAGE sql AS $$
    SELECT count(DISTINCT CA.CANo)::integer
    FROM _8DAuditFinding F INNER JOIN _8DCorrectiveAction CA ON CA.CANo = F.CANo
    WHERE F.AuditNo = _AuditNo AND CA.ClosedDate IS NULL;
$$;

-- An audit's CA findings, with their owner (also as CurrentResponsibilityOwnerID, to tell a change of owner) and files.
CREATE VIEW v8DCAFindings AS
    SELECT F.*, F.ResponsibilityOwnerID AS CurrentResponsibilityOwnerID,
        U.FirstName || ' ' || U.LastName AS ResponsibilityOwnerName,
        (SELECT string_agg(A.FileName, ', ' ORDER BY A.ID) FROM _8DAuditReportAttachment A WHERE A.CAFindingsID = F.ID)
            AS AttachmentLinks
    FROM _8DCAFindings F LEFT JOIN Users U ON U.UserID = F.ResponsibilityOwnerID;

CREATE FUNCTION _8DGetCAFindingsList(_AuditNo integer) RETURNS SETOF v8DCAFindings
LANGUAGE sql AS 'SELECT * FROM v8DCAFindings WHERE AuditNo = _AuditNo ORDER BY ID';
CREATE FUNCTION _8DGetCAFindings(_CAFindingsID integer) RETURNS SETOF v8DCAFindings
LANGUAGE sql AS 'SELECT * FROM v8DCAFindings WHERE ID = _CAFindingsID';

-- A CA finding's AssignedDate is when its owner was last set.
CREATE FUNCTION _8DInsertCAFindings(_AuditNo integer, _CAFinding text, _CorrectiveAction text, _Result text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO _8DCAFindings (AuditNo, CAFinding, CorrectiveAction, Result, ResponsibilityOwnerID, ECD, ImplementedDate,
        AssignedDate)
    VALUES (_AuditNo, _CAFinding, _CorrectiveAction, _Result, _ResponsibilityOwnerID, _ECD, _ImplementedDate,
        CASE WHEN _ResponsibilityOwnerID IS NOT NULL THEN now() END);
$$;

CREATE FUNCTION _8DUpdateCAFindings(_CAFindingsID integer, _CAFinding text, _CorrectiveAction text, _Result text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    UPDATE _8DCAFindings SET CAFinding = _CAFinding, CorrectiveAction = _CorrectiveAction, Result = _Result,
        AssignedDate = CASE WHEN ResponsibilityOwnerID IS DISTINCT FROM _ResponsibilityOwnerID THEN now() ELSE AssignedDate END,
        ResponsibilityOwnerID = _ResponsibilityOwnerID, ECD = _ECD, ImplementedDate = _ImplementedDate
    WHERE ID = _CAFindingsID;
$$;

CREATE FUNCTION _8DDeleteCAFindingsItem(_CAFindingsID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM _8DAuditReportAttachment WHERE CAFindingsID = _CAFindingsID;
    DELETE FROM _8DCAFindings WHERE ID = _CAFindingsID;
$$;
