-- Stand-in for the ERP's SQL Anywhere database: the administration Demoart (one administration database),
-- on MariaDB. Only the tables, columns and procedures the Connector reads (../../shared/gaps/database.md
-- §2.5, Tests/QuerySamples.cs), plus three sample procedures for CallStoredProcedure/FetchParameters.
-- The owner prefix "GarreraSystem." is stripped by the provider stand-in, so tabDigitaalArchief lives here
-- without it. RAISERROR is written as SIGNAL SQLSTATE '45000' SET MYSQL_ERRNO = <n>, MESSAGE_TEXT = '<text>'.
-- Files the rows point at are written by start-db.sh under /tmp/garrera-files.

DROP DATABASE IF EXISTS Demoart;
CREATE DATABASE Demoart CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
USE Demoart;
SET sql_mode = 'STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION';

-- ---------------------------------------------------------------------------------------------------
-- GarreraSystem.tabDigitaalArchief (DigitaalArchiefRepo)
CREATE TABLE tabDigitaalArchief (
    DarGid          INT NOT NULL PRIMARY KEY,
    DarBestandsnaam VARCHAR(260) NULL
);
INSERT INTO tabDigitaalArchief VALUES
    (1, '/tmp/garrera-files/archief/factuur-1001.txt'),  -- file exists (written by start-db.sh)
    (2, '/tmp/garrera-files/archief/ontbreekt.txt'),     -- file does not exist
    (3, '');                                             -- no file name

-- Picture folder (VastegegevensCacheService): ArtVastSoort 2 holds the folder of the article pictures.
CREATE TABLE tabArtikelVasteGegevens (
    ArtVastSoort           INT NOT NULL PRIMARY KEY,
    ArtVastPadnaamPlaatjes VARCHAR(260) NOT NULL
);
INSERT INTO tabArtikelVasteGegevens VALUES (2, '/tmp/garrera-files/plaatjes');

-- ---------------------------------------------------------------------------------------------------
-- Custom fields (vrije rubrieken). V1: tabVrijeRubrieken + tabVr<T><GGG><SSS>; V2: VrApiGetFields and
-- VrApiGetContent over the same tables. VrType: 0 tekst, 1 getal, 2 datum, 3 tijd, 4 checkbox.
CREATE TABLE tabVrijeRubrieken (
    VrBestandOms VARCHAR(40) NOT NULL,
    VrGroepId    INT NOT NULL,
    VrSubGroepId INT NOT NULL,
    VrType       INT NOT NULL,
    VrVeldnaam   VARCHAR(60) NOT NULL,
    VrLabel      VARCHAR(60) NOT NULL,
    VrDecimalen  SMALLINT NOT NULL DEFAULT 0,
    PRIMARY KEY (VrBestandOms, VrGroepId, VrSubGroepId, VrVeldnaam)
);
INSERT INTO tabVrijeRubrieken VALUES
    ('ART', 0, 0, 0, 'VrArtKleur',      'Kleur',      0),
    ('ART', 0, 0, 1, 'VrArtGewicht',    'Gewicht',    2),
    ('ART', 0, 0, 2, 'VrArtLeverdatum', 'Leverdatum', 0),
    ('ART', 0, 0, 3, 'VrArtLevertijd',  'Levertijd',  0),
    ('ART', 0, 0, 4, 'VrArtBiologisch', 'Biologisch', 0),
    ('ART', 0, 1, 0, 'VrArtMaat',       'Maat',       0);

-- The values of table ART, group 0, subgroup 0; the record id is the article's ArtGid.
CREATE TABLE tabVrART000000 (
    vrART000000RecordId INT NOT NULL PRIMARY KEY,
    VrArtKleur          VARCHAR(40) NULL,
    VrArtGewicht        NUMERIC(15,2) NULL,
    VrArtLeverdatum     DATE NULL,
    VrArtLevertijd      TIME NULL,
    VrArtBiologisch     SMALLINT NULL
);
INSERT INTO tabVrART000000 VALUES
    (1001, 'Rood', 1.25, '2025-03-14', '09:30:00', 1),
    (1002, 'Blauw', NULL, NULL, '14:00:00', 0);

-- Group 0, subgroup 1.
CREATE TABLE tabVrART000001 (
    vrART000001RecordId INT NOT NULL PRIMARY KEY,
    VrArtMaat           VARCHAR(10) NULL
);
INSERT INTO tabVrART000001 VALUES (1001, 'XL'), (1002, 'S');

-- ---------------------------------------------------------------------------------------------------
-- Business tables named by the API samples (Tests/QuerySamples.cs). Only the columns read there, plus
-- the foreign key that "tabartikel key join tabOpbrengstgroep" follows (ArtOpbGid -> OpbGid).
CREATE TABLE tabOpbrengstgroep (
    OpbGid INT NOT NULL PRIMARY KEY
);
INSERT INTO tabOpbrengstgroep VALUES (1), (2);

CREATE TABLE tabCbsGoederenCodes (CbsGcGid INT NOT NULL PRIMARY KEY);
INSERT INTO tabCbsGoederenCodes VALUES (1);
CREATE TABLE tabGarantieCode (GcGid INT NOT NULL PRIMARY KEY);
INSERT INTO tabGarantieCode VALUES (1);
CREATE TABLE tabStaffelKop (StfKopGid INT NOT NULL PRIMARY KEY);
INSERT INTO tabStaffelKop VALUES (1);

CREATE TABLE tabTaal (
    TaalGid  INT NOT NULL PRIMARY KEY,
    TaalCode VARCHAR(10) NOT NULL
);
INSERT INTO tabTaal VALUES (1, 'NL'), (2, 'EN');

CREATE TABLE tabArtikel (
    ArtGid             INT NOT NULL PRIMARY KEY,
    ArtCode            VARCHAR(30) NOT NULL,
    ArtOms             VARCHAR(80) NOT NULL,
    ArtSoort           INT NOT NULL,
    ArtAfbeeldingKlein VARCHAR(260) NULL,
    ArtAfbeeldingGroot VARCHAR(260) NULL,
    ArtWebArtikel      SMALLINT NOT NULL DEFAULT 0,
    ArtVerkprijsIsIncl SMALLINT NOT NULL DEFAULT 0,
    ArtVerkprijs       NUMERIC(15,4) NOT NULL DEFAULT 0,
    ArtCbsGcGid        INT NULL,
    ArtGcGid           INT NULL,
    ArtOpbGid          INT NOT NULL,
    CONSTRAINT fkArtikelOpbrengstgroep FOREIGN KEY (ArtOpbGid) REFERENCES tabOpbrengstgroep (OpbGid)
);
-- ArtSoort 2 = article (the samples select "where artsoort = 2"); 1003 is of another kind.
INSERT INTO tabArtikel VALUES
    (1001, 'FIETS-01', 'Stadsfiets 28 inch',   2, 'art1001-klein.png', 'art1001-groot.png', 1, 1, 599.0000, 1, 1, 1),
    (1002, 'BEL-02',   'Fietsbel chroom',      2, 'art1002-klein.png', NULL,                1, 0,   4.9500, NULL, NULL, 1),
    (1003, 'MONT-01',  'Montage per uur',      1, NULL,                NULL,                0, 0,  45.0000, NULL, NULL, 2);

CREATE TABLE tabArtikelEAN (
    ArtEanGid       INT NOT NULL PRIMARY KEY,
    ArtEanArtGid    INT NOT NULL,
    ArtEanIsDefault SMALLINT NOT NULL DEFAULT 0,
    ArtEanCode      VARCHAR(20) NOT NULL
);
INSERT INTO tabArtikelEAN VALUES
    (1, 1001, 1, '8712345000011'),
    (2, 1001, 0, '8712345000028'),
    (3, 1002, 1, '8712345000035');

CREATE TABLE tabVerkoopEenheid (
    VkeArtGid            INT NOT NULL,
    VkeArtEanGid         INT NOT NULL,
    VkeIsVoorraadEenheid SMALLINT NOT NULL DEFAULT 0
);
INSERT INTO tabVerkoopEenheid VALUES (1001, 1, 1), (1002, 3, 1);

CREATE TABLE tabPrijsAfspraak (
    PraArtGid     INT NOT NULL,
    PraCombisoort INT NOT NULL,
    PraStfKopGid  INT NULL
);
INSERT INTO tabPrijsAfspraak VALUES (1001, 0, 1);

-- ArtTekstDocSoort 50: description per language (detail level); 90: one extra text per article.
CREATE TABLE tabArtikelTeksten (
    ArtTekstGid      INT NOT NULL PRIMARY KEY,
    ArtTekstArtGid   INT NOT NULL,
    ArtTekstDocSoort INT NOT NULL,
    ArtTaalGid       INT NOT NULL,
    ArtTekst         TEXT NOT NULL
);
INSERT INTO tabArtikelTeksten VALUES
    (1, 1001, 50, 1, 'Stadsfiets 28 inch, 7 versnellingen'),
    (2, 1001, 50, 2, 'City bike 28 inch, 7 gears'),
    (3, 1001, 90, 1, 'Levering inclusief montage'),
    (4, 1002, 50, 1, 'Fietsbel van verchroomd staal'),
    (5, 1002, 50, 2, '');

CREATE TABLE tabNawFile (
    NawFilNawGid INT NOT NULL PRIMARY KEY,
    NawFilNummer INT NOT NULL
);
INSERT INTO tabNawFile VALUES (1, 20001), (2, 20002);

CREATE TABLE tabArtikelLeverancier (
    ArtLevGid       INT NOT NULL PRIMARY KEY,
    ArtLevArtGid    INT NOT NULL,
    ArtLevNawGid    INT NOT NULL,
    ArtLevIsDefault SMALLINT NOT NULL DEFAULT 0
);
INSERT INTO tabArtikelLeverancier VALUES (1, 1001, 1, 1), (2, 1001, 2, 0), (3, 1002, 2, 1);

CREATE TABLE tabArtikelLeverancierDetail (
    AldArtLevGid                   INT NOT NULL,
    AldIsDefaultInkoopEenheidBijLev SMALLINT NOT NULL DEFAULT 0,
    AldInkoopEenheid               VARCHAR(10) NOT NULL,
    AldArtCodeBijLeverancier       VARCHAR(30) NOT NULL,
    AldInkoopEenheidBijLeverancier VARCHAR(10) NOT NULL,
    AldInkoopPrijs                 NUMERIC(15,4) NOT NULL
);
INSERT INTO tabArtikelLeverancierDetail VALUES
    (1, 1, 'ST', 'L1-FIETS28', 'ST', 410.0000),
    (2, 1, 'ST', 'L2-F28',     'ST', 425.5000),
    (3, 1, 'ST', 'L2-BEL',     'DS',  25.0000),
    (3, 0, 'DS', 'L2-BEL-10',  'DS',  24.0000);

DELIMITER //

-- select * from Garrera_Info(): rows of (key, value); the code reads DbBuildNr and GarreraMainBuildNr.
CREATE PROCEDURE Garrera_Info()
BEGIN
    SELECT 'DbBuildNr' AS InfoKey, '5.12.0.100' AS InfoValue
    UNION ALL SELECT 'GarreraMainBuildNr', '5.12.0.100'
    UNION ALL SELECT 'Database', 'Demoart';
END //

-- App_GetGebruikRecht(pHuidigeGebruiker): the caller skips the 1st result set (it must have a row) and
-- splits column 0 of the 1st row of the 2nd set on commas.
CREATE PROCEDURE App_GetGebruikRecht(IN pHuidigeGebruiker VARCHAR(40))
BEGIN
    SELECT pHuidigeGebruiker AS Gebruiker;
    SELECT CASE WHEN pHuidigeGebruiker IN ('TestUser', 'Beheerder')
                THEN 'ART_LEZEN,ART_WIJZIGEN,PRIJS_LEZEN'
                ELSE '' END AS Rechten;
END //

-- VrApiGetFields(bestand, groep, subgroep): the custom fields of one table/group/subgroup.
-- FieldId is the column name in tabVr<T><GGG><SSS>; DbType is the SQL Anywhere type the caller puts in
-- "with (...)" after VrApiGetContent.
CREATE PROCEDURE VrApiGetFields(IN pBestand VARCHAR(40), IN pGroep INT, IN pSubGroep INT)
BEGIN
    SELECT VrLabel AS UserFriendlyName,
           VrLabel AS ApiName,
           VrVeldnaam AS FieldId,
           CASE VrType WHEN 0 THEN 'varchar(40)'
                       WHEN 1 THEN CONCAT('numeric(15,', VrDecimalen, ')')
                       WHEN 2 THEN 'date'
                       WHEN 3 THEN 'time'
                       WHEN 4 THEN 'smallint'
                       ELSE 'varchar(255)' END AS DbType
    FROM tabVrijeRubrieken
    WHERE VrBestandOms = pBestand AND VrGroepId = pGroep AND VrSubGroepId = pSubGroep
    ORDER BY VrVeldnaam;
END //

-- VrApiGetContent(bestand, groep, subgroep, 'f1, f2'): VrRecordId plus the named fields of every record
-- of tabVr<T><GGG><SSS>.
CREATE PROCEDURE VrApiGetContent(IN pBestand VARCHAR(40), IN pGroep INT, IN pSubGroep INT, IN pVelden VARCHAR(2000))
BEGIN
    DECLARE vSuffix VARCHAR(60);
    DECLARE vSql VARCHAR(4000);
    IF pBestand IS NULL OR pVelden IS NULL OR pGroep IS NULL OR pSubGroep IS NULL
       OR pBestand NOT REGEXP '^[A-Za-z0-9_]+$' OR pVelden NOT REGEXP '^[A-Za-z0-9_ ,]+$' THEN
        SIGNAL SQLSTATE '45000' SET MYSQL_ERRNO = 17010,
            MESSAGE_TEXT = 'VrApiGetContent: ongeldige tabel, groep of veldenlijst';
    END IF;
    SET vSuffix = CONCAT(pBestand, LPAD(pGroep, 3, '0'), LPAD(pSubGroep, 3, '0'));
    SET vSql = CONCAT('SELECT `vr', vSuffix, 'RecordId` AS VrRecordId, ', pVelden, ' FROM `tabVr', vSuffix, '`');
    PREPARE stmtVrContent FROM vSql;
    EXECUTE stmtVrContent;
    DEALLOCATE PREPARE stmtVrContent;
END //

-- ---------------------------------------------------------------------------------------------------
-- Sample procedures for CallStoredProcedure and FetchParameters.

-- Parameters of several types; one result set, one row (fits Result = Resultset_Plus and FetchParameters).
CREATE PROCEDURE VoorbeeldParameters(
    IN pTekst  VARCHAR(40),
    IN pAantal INT,
    IN pPrijs  NUMERIC(9,2),
    IN pDatum  DATE,
    IN pTijd   TIME,
    IN pMoment DATETIME)
BEGIN
    SELECT pTekst AS Tekst, pAantal AS Aantal, pPrijs AS Prijs, pAantal * pPrijs AS Totaal,
           pDatum AS Datum, pTijd AS Tijd, pMoment AS Moment;
END //

-- Several result sets, in the names-then-data convention: set 1 names the data sets, then one set each.
-- No article of that kind: one empty result set (the caller answers OkNoData).
CREATE PROCEDURE VoorbeeldArtikelen(IN pArtSoort INT)
BEGIN
    IF EXISTS (SELECT 1 FROM tabArtikel WHERE ArtSoort = pArtSoort) THEN
        SELECT 'Artikelen' AS SetNaam UNION ALL SELECT 'EanCodes';
        SELECT ArtGid, ArtCode, ArtOms, ArtVerkprijs FROM tabArtikel WHERE ArtSoort = pArtSoort ORDER BY ArtGid;
        SELECT ArtEanArtGid, ArtEanCode, ArtEanIsDefault
        FROM tabArtikelEAN JOIN tabArtikel ON ArtGid = ArtEanArtGid
        WHERE ArtSoort = pArtSoort ORDER BY ArtEanGid;
    ELSE
        SELECT 'Artikelen' AS SetNaam FROM DUAL WHERE 1 = 0;
    END IF;
END //

-- Always raises an error (SA: RAISERROR 17100 ...).
CREATE PROCEDURE VoorbeeldFout(IN pCode INT)
BEGIN
    DECLARE vMelding VARCHAR(200);
    SET vMelding = CONCAT('Voorbeeldfout met code ', COALESCE(pCode, 0));
    SIGNAL SQLSTATE '45000' SET MYSQL_ERRNO = 17100, MESSAGE_TEXT = vMelding;
END //

DELIMITER ;
