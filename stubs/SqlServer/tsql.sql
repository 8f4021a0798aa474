-- Part of the SQL Server stand-in over PostgreSQL: helpers that let the project's T-SQL run as PostgreSQL SQL.
-- Loaded into the database before the tables (by its owner; no superuser needed).
-- TSql.Rewrite (TSql.cs) handles what cannot be written as SQL here; it drops every dbo. prefix,
-- so the dbo functions of database/procedures live in the default schema.

-- ISNULL(a, b): MiscDMO.SearchLots `ISNULL(DieLotNumber,'')`, WorkflowDMO.LotDisposition `ISNULL(S.ScrapCount, 0)`,
-- `ISNULL(SUM(ScrapCount), 0)`, `ISNULL(LTRIM(RTRIM(CONVERT(varchar(10), L.Gen))), 'NULL')`.
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';

-- GETDATE(): MRB_DMO.CloseDocument `CloseDate = GETDATE()`. Local time of the statement.
CREATE FUNCTION getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp';

-- text + text: string concatenation, e.g. UserAccountDMO `FirstName + ' ' + LastName AS FullName`,
-- MiscDMO `LIKE '%' + @SearchText + '%'`, WorkflowDMO.LotDisposition `'PE_' + LTRIM(RTRIM(L.ProductFamily))`.
-- textcat is strict: a NULL part makes the whole value NULL, as CONCAT_NULL_YIELDS_NULL does.
-- The project's SQL concatenates only strings, so no text + number operator.
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

-- boolean = integer: bit columns (boolean here) compared with 0/1, e.g. UserAccountDMO.GetUser
-- `IsActive = 1`, WorkflowDMO.LotDisposition `DispositionByOCAP = 1`, LotTravelerDMO `TravelerClosed = 0`,
-- `IsCurrentRevision = 1`, WorkflowDMO.ECN `TrainingRequired = 1`. As in SQL Server, the bit is
-- compared as 0/1 (so `= 2` is false) and NULL compares as NULL.
CREATE FUNCTION tsql_bool_eq_int(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1::integer = $2';
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_eq_int);
-- (0/1 assigned to a bit column, ECN_DMO.UpdateECNType `SET IsECN = 1`, is rewritten to '1' by TSql.)

