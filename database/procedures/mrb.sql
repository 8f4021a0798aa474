-- Procedures of MRB (document type 2).

-- All MRBs, for the Home list.
CREATE FUNCTION MRBGetMRBList()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    WHERE D.DocumentTypeID = 2
    ORDER BY D.IssueID DESC;
$$;

-- Deletes an MRB with its approvals.
CREATE FUNCTION MRBDelete(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Approval WHERE DocumentTypeID = 2 AND IssueID = _MRBNumber;
    DELETE FROM ApprovalLog WHERE DocumentTypeID = 2 AND IssueID = _MRBNumber;
    DELETE FROM MRB WHERE MRBNumber = _MRBNumber;
$$;
