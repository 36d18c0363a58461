-- Stand-in schema for the PWK2 database (another system's database, which the PWK2
-- interface writes events into): one table and the insert procedure the interface calls by
-- the name in its configuration, <PWK2StoredProcedures InsertEvent="InsertEvent"/>.
CREATE TABLE PWK2Events (IDEvent int IDENTITY(1,1) PRIMARY KEY, SystemID int NOT NULL, DeviceID int NOT NULL, EventID int NOT NULL,
 CardString varchar(16) NULL, KeyCode int NOT NULL, EventDateTime datetime NOT NULL)
GO
CREATE PROCEDURE InsertEvent @SystemID int, @DeviceID int, @EventID int, @CardString varchar(16), @KeyCode int, @EventDateTime datetime
AS
BEGIN
	INSERT INTO PWK2Events (SystemID, DeviceID, EventID, CardString, KeyCode, EventDateTime)
		VALUES (@SystemID, @DeviceID, @EventID, @CardString, @KeyCode, @EventDateTime)
END
GO
