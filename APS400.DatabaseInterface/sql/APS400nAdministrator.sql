-- APS400nAdministrator: the system database schema the server expects, version 41
-- (Promenne.Verze). Tables, the rows the server needs, and the stored procedures that 003,
-- 006, 009 StatusThread, 010 and the control service call. Plain T-SQL, one batch per GO.

CREATE TABLE Promenne (Nazev nvarchar(50) NOT NULL PRIMARY KEY, Hodnota int NULL, Popis nvarchar(255) NULL)
GO
-- PouzivatExpiraci 0: Osoby.Expirace is ignored; SmartCardsUpload bit 0: upload framed by
-- 0x7F/0x80; CardBytesUpload 1: card bytes are uploaded too.
INSERT INTO Promenne (Nazev, Hodnota, Popis) VALUES ('Verze', 41, 'Database version')
INSERT INTO Promenne (Nazev, Hodnota, Popis) VALUES ('PouzivatExpiraci', 0, 'Use person expiry')
INSERT INTO Promenne (Nazev, Hodnota, Popis) VALUES ('SmartCardsUpload', 0, 'Card upload method')
INSERT INTO Promenne (Nazev, Hodnota, Popis) VALUES ('CardBytesUpload', 0, 'Upload card bytes')
GO
-- Heartbeat of the server (APSServerMark); one row.
CREATE TABLE APSServer (Znacka datetime NULL)
GO
INSERT INTO APSServer (Znacka) VALUES (NULL)
GO
-- Priznaky: 0 APS 400 controller, 1 group of APSmini Plus readers.
CREATE TABLE RidiciModuly (HWRidiciModul int NOT NULL PRIMARY KEY, Nazev nvarchar(50) NOT NULL, Priznaky int NOT NULL DEFAULT 0)
GO
-- Id_Mistnost: the room a reader lets into (presence export); NULL for exits.
CREATE TABLE SitoveModuly (HW_RidiciModul int NOT NULL, HWSitovyModul int NOT NULL, Konfigurace varbinary(max) NULL, Id_Mistnost int NULL, PRIMARY KEY (HW_RidiciModul, HWSitovyModul))
GO
CREATE TABLE Mistnosti (IDMistnost int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(50) NOT NULL)
GO
-- Osoby.Priznaky bit 2 (0x4): excluded from upload. Karty.Kod: 16 upper-case hex digits;
-- Karty.Priznaky bit 0: disabled, bit 1: expired (AccessExpired).
CREATE TABLE Osoby (IDOsoba int IDENTITY(1,1) PRIMARY KEY, OsobniCislo nvarchar(20) NULL, KlicHR2 int NULL, PIN varchar(10) NOT NULL DEFAULT '', Priznaky int NOT NULL DEFAULT 0, Expirace datetime NULL, CardByte1 int NOT NULL DEFAULT 0, CardByte2 int NOT NULL DEFAULT 0, Opravneni int NOT NULL DEFAULT 0)
GO
CREATE TABLE Karty (IDKarta int IDENTITY(1,1) PRIMARY KEY, ID_Osoba int NULL, Kod varchar(16) NOT NULL, Priznaky int NOT NULL DEFAULT 0)
GO
-- Cislo 1..128 per controller; Prava: 64 bytes of access data.
CREATE TABLE PristSkupiny (IDPristSkupina int IDENTITY(1,1) PRIMARY KEY, HW_RidiciModul int NOT NULL, Cislo int NOT NULL, EZSKod int NOT NULL DEFAULT 0, Prava binary(64) NOT NULL)
GO
CREATE TABLE Osoby_PristSkupiny (ID_Osoba int NOT NULL, ID_PristSkupina int NOT NULL, PRIMARY KEY (ID_Osoba, ID_PristSkupina))
GO
CREATE TABLE Svatky (Den int NOT NULL, Mesic int NOT NULL)
GO
-- Cislo 1..64; Definice: 64 bytes.
CREATE TABLE CasovePlany (Cislo int NOT NULL PRIMARY KEY, Definice binary(64) NOT NULL)
GO
CREATE TABLE Archiv (IDArchiv bigint IDENTITY(1,1) PRIMARY KEY, ID_Osoba int NULL, ID_Karta int NULL, HWRidiciModul int NOT NULL, HWSitovyModul int NOT NULL, KodKarty varchar(16) NULL, KodUdalosti int NOT NULL, Duvod int NOT NULL, DatumACas datetime NOT NULL)
GO
-- Visitors routes (any row turns the Visitors licence question on) and the time & attendance
-- readers (licence question per reader).
CREATE TABLE Trasy (IDTrasa int IDENTITY(1,1) PRIMARY KEY)
GO
CREATE TABLE Dochazka_Cfg (HWRidiciModul int NOT NULL, HWSitovyModul int NOT NULL)
GO
-- SBI upload requests (006) and control requests of the control service.
CREATE TABLE PozadavkyNaSpusteni (IDPozadavek bigint IDENTITY(1,1) PRIMARY KEY, Cesta nvarchar(255) NULL, Stav int NOT NULL DEFAULT 0, DatumACasVykonani datetime NULL)
GO
CREATE TABLE PozadavkyServeru (IDPozadavek bigint IDENTITY(1,1) PRIMARY KEY, Typ int NOT NULL, IDPolozka int NULL, Data varbinary(max) NULL, Stav int NOT NULL DEFAULT 0, DatumACasVykonani datetime NULL)
GO
-- Cameras (010). Kamera.Priznaky 0x01 off, 0x02 on request; RequestTimeout in ms;
-- KameraPravidlo.Zpozdeni in s, Priznaky 0x01 off.
CREATE TABLE Kamera (IdKamera int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(50) NOT NULL, Poznamka nvarchar(255) NOT NULL DEFAULT '', OdkazObrazek nvarchar(255) NOT NULL DEFAULT '', Odkaz nvarchar(255) NOT NULL DEFAULT '', Jmeno nvarchar(50) NOT NULL DEFAULT '', Heslo nvarchar(50) NOT NULL DEFAULT '', Priznaky int NOT NULL DEFAULT 0, RequestTimeout int NOT NULL DEFAULT 5000)
GO
CREATE TABLE KameraPravidlo (IdKameraPravidlo int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(50) NOT NULL, Poznamka nvarchar(255) NOT NULL DEFAULT '', Id_Kamera int NOT NULL, HW_RidiciModul int NOT NULL, HW_SitovyModul int NOT NULL, KodUdalosti int NOT NULL, Zpozdeni int NOT NULL DEFAULT 0, Priznaky int NOT NULL DEFAULT 0)
GO
CREATE TABLE Obrazek (IdObrazek bigint IDENTITY(1,1) PRIMARY KEY, Id_KameraPravidlo int NOT NULL, Id_Udalost bigint NOT NULL, DatumACas datetime NOT NULL, Data varbinary(max) NOT NULL)
GO
-- Booking: objects (a reader each) and one row per object and day holding the person id
-- booked in each of the 48 half-hour slots (0 free). Priznaky 0x01: object off.
CREATE TABLE boObjekty (IdObjekt int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(50) NOT NULL, HW_RidiciModul int NOT NULL, HW_SitovyModul int NOT NULL, Poznamka nvarchar(255) NOT NULL DEFAULT '', Priznaky int NOT NULL DEFAULT 0)
GO
CREATE TABLE boRezervace (IdRezervace int IDENTITY(1,1) PRIMARY KEY, Id_Objekt int NOT NULL, Rok int NOT NULL, Mesic int NOT NULL, Den int NOT NULL,
 S00 int NOT NULL DEFAULT 0, S01 int NOT NULL DEFAULT 0, S02 int NOT NULL DEFAULT 0, S03 int NOT NULL DEFAULT 0, S04 int NOT NULL DEFAULT 0, S05 int NOT NULL DEFAULT 0,
 S06 int NOT NULL DEFAULT 0, S07 int NOT NULL DEFAULT 0, S08 int NOT NULL DEFAULT 0, S09 int NOT NULL DEFAULT 0, S10 int NOT NULL DEFAULT 0, S11 int NOT NULL DEFAULT 0,
 S12 int NOT NULL DEFAULT 0, S13 int NOT NULL DEFAULT 0, S14 int NOT NULL DEFAULT 0, S15 int NOT NULL DEFAULT 0, S16 int NOT NULL DEFAULT 0, S17 int NOT NULL DEFAULT 0,
 S18 int NOT NULL DEFAULT 0, S19 int NOT NULL DEFAULT 0, S20 int NOT NULL DEFAULT 0, S21 int NOT NULL DEFAULT 0, S22 int NOT NULL DEFAULT 0, S23 int NOT NULL DEFAULT 0,
 S24 int NOT NULL DEFAULT 0, S25 int NOT NULL DEFAULT 0, S26 int NOT NULL DEFAULT 0, S27 int NOT NULL DEFAULT 0, S28 int NOT NULL DEFAULT 0, S29 int NOT NULL DEFAULT 0,
 S30 int NOT NULL DEFAULT 0, S31 int NOT NULL DEFAULT 0, S32 int NOT NULL DEFAULT 0, S33 int NOT NULL DEFAULT 0, S34 int NOT NULL DEFAULT 0, S35 int NOT NULL DEFAULT 0,
 S36 int NOT NULL DEFAULT 0, S37 int NOT NULL DEFAULT 0, S38 int NOT NULL DEFAULT 0, S39 int NOT NULL DEFAULT 0, S40 int NOT NULL DEFAULT 0, S41 int NOT NULL DEFAULT 0,
 S42 int NOT NULL DEFAULT 0, S43 int NOT NULL DEFAULT 0, S44 int NOT NULL DEFAULT 0, S45 int NOT NULL DEFAULT 0, S46 int NOT NULL DEFAULT 0, S47 int NOT NULL DEFAULT 0)
GO
-- Guard tours. gtTrasa: a route, its checkpoints in order (gtTrasaKontrolniBod) and the
-- travel times between checkpoints (gtCasPresunu, either direction); times in seconds.
-- gtObchuzka: a tour on a route (Typ 0 in order, 1 reverse, 2 random; MaxCas s; Priznaky
-- 0x01 off, 0x02 one action per guard); gtAkce: its actions; gtObchuzkaUzivatel: its guards.
CREATE TABLE gtTrasa (IdTrasa int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(50) NOT NULL, Poznamka nvarchar(255) NOT NULL DEFAULT '', MinCas int NOT NULL DEFAULT 0, MaxCas int NOT NULL DEFAULT 0, StartMinCas int NOT NULL DEFAULT 0, StartMaxCas int NOT NULL DEFAULT 0)
GO
CREATE TABLE gtKontrolniBod (IdKontrolniBod int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(50) NOT NULL, HW_RidiciModul int NOT NULL, HW_SitovyModul int NOT NULL)
GO
CREATE TABLE gtTrasaKontrolniBod (Id_Trasa int NOT NULL, Id_KontrolniBod int NOT NULL, Poradi int NOT NULL)
GO
CREATE TABLE gtCasPresunu (IdCasPresunu int IDENTITY(1,1) PRIMARY KEY, Id_KontrolniBodOd int NOT NULL, Id_KontrolniBodDo int NOT NULL, MinCas int NOT NULL, MaxCas int NOT NULL)
GO
CREATE TABLE gtObchuzka (IdObchuzka int IDENTITY(1,1) PRIMARY KEY, Typ int NOT NULL DEFAULT 0, Id_Trasa int NOT NULL, MaxCas int NOT NULL DEFAULT 0, Priznaky int NOT NULL DEFAULT 0, Stav int NOT NULL DEFAULT 0, Upozorneni datetime NOT NULL, Zacatek datetime NOT NULL)
GO
CREATE TABLE gtObchuzkaUzivatel (Id_Obchuzka int NOT NULL, Id_Osoba int NOT NULL)
GO
CREATE TABLE gtAkce (IdAkce int IDENTITY(1,1) PRIMARY KEY, Id_Akce int NULL, Id_Obchuzka int NOT NULL, Id_KontrolniBod int NULL, Id_Osoba int NULL, MinCas datetime NULL, MaxCas datetime NULL, Stav int NOT NULL, Typ int NOT NULL, Poznamka nvarchar(255) NOT NULL DEFAULT '', Priznaky int NOT NULL DEFAULT 0, Poradi int NULL, CasPotvrzeni datetime NULL, Cas datetime NULL)
GO

-- Archives one event; person and card are looked up from the code. Returns one row whose
-- column 1 is the new IDArchiv (bigint).
CREATE PROCEDURE InsertArchiv @HWRidiciModul int, @HWSitovyModul int, @KodKarty varchar(16) = NULL, @KodUdalosti int, @Duvod int, @DatumACas datetime
AS
BEGIN
	DECLARE @IDKarta int
	DECLARE @IDOsoba int
	SELECT @IDKarta = IDKarta FROM Karty WHERE Kod = @KodKarty
	SELECT @IDOsoba = ID_Osoba FROM Karty WHERE IDKarta = @IDKarta
	INSERT INTO Archiv (ID_Osoba, ID_Karta, HWRidiciModul, HWSitovyModul, KodKarty, KodUdalosti, Duvod, DatumACas)
		VALUES (@IDOsoba, @IDKarta, @HWRidiciModul, @HWSitovyModul, @KodKarty, @KodUdalosti, @Duvod, @DatumACas)
	SELECT 0 AS Vysledek, IDArchiv FROM Archiv WHERE IDArchiv = SCOPE_IDENTITY()
END
GO
-- Assigned cards of persons whose expiry has passed, when expiry is in use.
CREATE PROCEDURE GetExpCards_N
AS
BEGIN
	SELECT K.Kod, K.IDKarta FROM Karty K JOIN Osoby O ON O.IDOsoba = K.ID_Osoba
		WHERE O.Expirace < GETDATE() AND EXISTS(SELECT Nazev FROM Promenne WHERE Nazev = 'PouzivatExpiraci' AND Hodnota <> 0)
END
GO
CREATE PROCEDURE AccessExpired @IDKarta int
AS
BEGIN
	UPDATE Karty SET Priznaky = Priznaky | 2 WHERE IDKarta = @IDKarta
END
GO
CREATE PROCEDURE APSServerMark
AS
BEGIN
	UPDATE APSServer SET Znacka = GETDATE()
END
GO
CREATE PROCEDURE SavePromenna @Name nvarchar(50), @Value int, @Description nvarchar(255)
AS
BEGIN
	IF EXISTS(SELECT Nazev FROM Promenne WHERE Nazev = @Name)
	BEGIN
		UPDATE Promenne SET Hodnota = @Value, Popis = @Description WHERE Nazev = @Name
	END
	ELSE
	BEGIN
		INSERT INTO Promenne (Nazev, Hodnota, Popis) VALUES (@Name, @Value, @Description)
	END
END
GO
-- Returns 1 when stored, 0 when the module is not in SitoveModuly.
CREATE PROCEDURE SaveSitovyModulKonfigurace @HWRidiciModul int, @HWSitovyModul int, @Konfigurace varbinary(max)
AS
BEGIN
	IF EXISTS(SELECT HWSitovyModul FROM SitoveModuly WHERE HW_RidiciModul = @HWRidiciModul AND HWSitovyModul = @HWSitovyModul)
	BEGIN
		UPDATE SitoveModuly SET Konfigurace = @Konfigurace WHERE HW_RidiciModul = @HWRidiciModul AND HWSitovyModul = @HWSitovyModul
		RETURN 1
	END
	RETURN 0
END
GO
CREATE PROCEDURE boGetObjekty
AS
BEGIN
	SELECT IdObjekt, Nazev, HW_RidiciModul, HW_SitovyModul, Poznamka, Priznaky FROM boObjekty
END
GO
-- Columns 5..52: person id booked in half-hour slot 0..47 of the day.
CREATE PROCEDURE boGetRezervace @Rok int, @Mesic int, @Den int, @Id_Objekt int
AS
BEGIN
	SELECT TOP 1 IdRezervace, Id_Objekt, Rok, Mesic, Den,
		S00, S01, S02, S03, S04, S05, S06, S07, S08, S09, S10, S11, S12, S13, S14, S15, S16, S17, S18, S19, S20, S21, S22, S23,
		S24, S25, S26, S27, S28, S29, S30, S31, S32, S33, S34, S35, S36, S37, S38, S39, S40, S41, S42, S43, S44, S45, S46, S47
		FROM boRezervace WHERE Rok = @Rok AND Mesic = @Mesic AND Den = @Den AND Id_Objekt = @Id_Objekt
END
GO
CREATE PROCEDURE gtServerDateTime
AS
BEGIN
	SELECT GETDATE()
END
GO
-- @IdAkce 0 inserts a new action, otherwise updates that action.
CREATE PROCEDURE gtSaveAkce @IdAkce int, @Id_Akce int, @Id_Obchuzka int, @Id_KontrolniBod int, @Id_Osoba int, @MinCas datetime, @MaxCas datetime,
	@Stav int, @Typ int, @Poznamka nvarchar(255), @Priznaky int, @Poradi int, @CasPotvrzeni datetime
AS
BEGIN
	IF (@IdAkce = 0)
	BEGIN
		INSERT INTO gtAkce (Id_Akce, Id_Obchuzka, Id_KontrolniBod, Id_Osoba, MinCas, MaxCas, Stav, Typ, Poznamka, Priznaky, Poradi, CasPotvrzeni, Cas)
			VALUES (@Id_Akce, @Id_Obchuzka, @Id_KontrolniBod, @Id_Osoba, @MinCas, @MaxCas, @Stav, @Typ, @Poznamka, @Priznaky, @Poradi, @CasPotvrzeni, GETDATE())
	END
	ELSE
	BEGIN
		UPDATE gtAkce SET Id_Akce = @Id_Akce, Id_Obchuzka = @Id_Obchuzka, Id_KontrolniBod = @Id_KontrolniBod, Id_Osoba = @Id_Osoba, MinCas = @MinCas,
			MaxCas = @MaxCas, Stav = @Stav, Typ = @Typ, Poznamka = @Poznamka, Priznaky = @Priznaky, Poradi = @Poradi, CasPotvrzeni = @CasPotvrzeni, Cas = GETDATE()
			WHERE IdAkce = @IdAkce
	END
END
GO
-- The route's checkpoints in order: [0] id, [4] name.
CREATE PROCEDURE gtGetKontrolniBody_Trasa @IdTrasa int
AS
BEGIN
	SELECT K.IdKontrolniBod, K.HW_RidiciModul, K.HW_SitovyModul, T.Poradi, K.Nazev
		FROM gtTrasaKontrolniBod T JOIN gtKontrolniBod K ON K.IdKontrolniBod = T.Id_KontrolniBod
		WHERE T.Id_Trasa = @IdTrasa ORDER BY T.Poradi
END
GO
CREATE PROCEDURE gtGetTrasa @IdTrasa int
AS
BEGIN
	SELECT IdTrasa, Nazev, Poznamka, MinCas, MaxCas, StartMinCas, StartMaxCas FROM gtTrasa WHERE IdTrasa = @IdTrasa
END
GO
-- Travel time between two checkpoints in either direction: [5] MinCas, [6] MaxCas.
CREATE PROCEDURE gtGetCasPresunu @Id_KontrolniBodOd int, @Id_KontrolniBodDo int
AS
BEGIN
	SELECT TOP 1 C.IdCasPresunu, C.Id_KontrolniBodOd, C.Id_KontrolniBodDo, A.Nazev, B.Nazev, C.MinCas, C.MaxCas
		FROM gtCasPresunu C JOIN gtKontrolniBod A ON A.IdKontrolniBod = C.Id_KontrolniBodOd JOIN gtKontrolniBod B ON B.IdKontrolniBod = C.Id_KontrolniBodDo
		WHERE (C.Id_KontrolniBodOd = @Id_KontrolniBodOd AND C.Id_KontrolniBodDo = @Id_KontrolniBodDo)
			OR (C.Id_KontrolniBodOd = @Id_KontrolniBodDo AND C.Id_KontrolniBodDo = @Id_KontrolniBodOd)
END
GO
-- @IdObrazek 0 stores a new image, otherwise replaces that image's data.
CREATE PROCEDURE SaveObrazek @IdObrazek bigint, @Id_KameraPravidlo int, @Id_Udalost bigint, @DatumACas datetime, @Data varbinary(max)
AS
BEGIN
	IF (@IdObrazek = 0)
	BEGIN
		INSERT INTO Obrazek (Id_KameraPravidlo, Id_Udalost, DatumACas, Data) VALUES (@Id_KameraPravidlo, @Id_Udalost, @DatumACas, @Data)
	END
	ELSE
	BEGIN
		UPDATE Obrazek SET Data = @Data WHERE IdObrazek = @IdObrazek
	END
END
GO
-- Set 1: (system, module) of every module; set 2: illegal-access alarms (event 250) of the
-- last minute.
CREATE PROCEDURE StatusMonitor
AS
BEGIN
	SELECT HW_RidiciModul, HWSitovyModul FROM SitoveModuly ORDER BY HW_RidiciModul, HWSitovyModul
	SELECT COUNT(IDArchiv) FROM Archiv WHERE KodUdalosti = 250 AND DatumACas > DATEADD(minute, -1, GETDATE())
END
GO
-- Set 1: (room, name); sets 2-5: (room, count). Set 2 counts the persons whose last valid
-- card event (1) was on a reader into the room; this schema has no other presence source,
-- so sets 3-5 are empty.
CREATE PROCEDURE RoomsPresenceMonitor
AS
BEGIN
	SELECT IDMistnost, Nazev FROM Mistnosti
	SELECT S.Id_Mistnost, COUNT(A.IDArchiv) FROM Archiv A
		JOIN SitoveModuly S ON S.HW_RidiciModul = A.HWRidiciModul AND S.HWSitovyModul = A.HWSitovyModul
		WHERE S.Id_Mistnost IS NOT NULL AND A.IDArchiv IN (SELECT MAX(IDArchiv) FROM Archiv WHERE KodUdalosti = 1 AND ID_Osoba IS NOT NULL GROUP BY ID_Osoba)
		GROUP BY S.Id_Mistnost
	SELECT IDMistnost, 0 FROM Mistnosti WHERE IDMistnost < 0
	SELECT IDMistnost, 0 FROM Mistnosti WHERE IDMistnost < 0
	SELECT IDMistnost, 0 FROM Mistnosti WHERE IDMistnost < 0
END
GO
