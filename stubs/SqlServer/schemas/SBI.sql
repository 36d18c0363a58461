-- Stand-in schema for the SBI database (another system's database, which 006
-- APS400SBIInterface writes events into): one table and the insert procedure the interface
-- calls by the name in its configuration, <SBIStoredProcedures InsertEvent="InsertEvent"/>.
CREATE TABLE SBIEvents (IDEvent int IDENTITY(1,1) PRIMARY KEY, PersNum varchar(50) NOT NULL, IDPerson int NOT NULL, CardCode varchar(16) NOT NULL,
 TerminalCode int NOT NULL, EventCode int NOT NULL, ModeTF int NOT NULL, ExternalDateTF datetime NOT NULL)
GO
CREATE PROCEDURE InsertEvent @PersNum varchar(50), @IDPerson int, @CardCode varchar(16), @TerminalCode int, @EventCode int, @ModeTF int, @ExternalDateTF datetime
AS
BEGIN
	INSERT INTO SBIEvents (PersNum, IDPerson, CardCode, TerminalCode, EventCode, ModeTF, ExternalDateTF)
		VALUES (@PersNum, @IDPerson, @CardCode, @TerminalCode, @EventCode, @ModeTF, @ExternalDateTF)
END
GO
