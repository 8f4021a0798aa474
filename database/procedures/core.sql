-- Procedures shared by every part: users and ITAR access.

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
