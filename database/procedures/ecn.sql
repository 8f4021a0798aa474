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
