-- Stand-in for the ERP's SQL Anywhere database: the system database QSysteem, on MariaDB.
-- Only the tables, columns and procedures the Connector reads (see ../../shared/gaps/database.md §2.5).
-- Loaded by start-db.sh as root; the provider stand-in strips the owner prefix "GarreraSystem.",
-- so everything lives in this database without it. RAISERROR is written as SIGNAL SQLSTATE '45000'.

DROP DATABASE IF EXISTS QSysteem;
CREATE DATABASE QSysteem CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
USE QSysteem;
SET sql_mode = 'STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION';

-- Licence blob: PutLicentie updates row 1 (EnvironmentRepo.PutLicentieData), LicentieData reads it.
CREATE TABLE qtabLicentie (
    qLcGid  INT NOT NULL PRIMARY KEY,
    qLcData LONGBLOB NULL
);
INSERT INTO qtabLicentie VALUES (1, NULL);

-- Administrations (EnvironmentRepo.Admins, AdminInfo). The code is the name of its database.
CREATE TABLE qtabAdmin (
    qAdmGid         INT NOT NULL PRIMARY KEY,
    qAdmCode        VARCHAR(40) NOT NULL UNIQUE,
    qAdmOms         VARCHAR(80) NOT NULL,
    qAdmGeblokkeerd INT NOT NULL DEFAULT 0
);
INSERT INTO qtabAdmin VALUES (1, 'Demoart', 'Demo administratie artikelen', 0);

-- ERP users (EnvironmentRepo.AdminInfo, Gebruikers). Not database logins: those are in 03-users.sql.
CREATE TABLE qtabGebruiker (
    qGebId                      INT NOT NULL PRIMARY KEY,
    qGebCode                    VARCHAR(40) NOT NULL UNIQUE,
    qGebNaam                    VARCHAR(80) NOT NULL,
    qGebInloggen                SMALLINT NOT NULL DEFAULT 1,
    qGebSysteembeheer           SMALLINT NOT NULL DEFAULT 0,
    qGebGarreraAppsConnectionID VARCHAR(80) NULL,
    qGebLastAdmGid              INT NULL
);
INSERT INTO qtabGebruiker VALUES
    (1, 'TestUser',  'Test Gebruiker',   1, 0, NULL, 1),     -- access to Demoart through qtabToegankelijkeAdmin
    (2, 'Beheerder', 'Systeembeheerder', 1, 1, NULL, NULL),  -- no access row, but system manager
    (3, 'Gast',      'Gast zonder toegang', 1, 0, NULL, NULL); -- may log in, no access to Demoart

-- Which user may use which administration (AdminInfo's left join, ToegankelijkeAdmins).
CREATE TABLE qtabToegankelijkeAdmin (
    qTaGid      INT NOT NULL PRIMARY KEY,
    qTaAdmGid   INT NOT NULL,
    qTaGebId    INT NOT NULL,
    qTaBoekjaar VARCHAR(10) NOT NULL
);
INSERT INTO qtabToegankelijkeAdmin VALUES (1, 1, 1, '2025');

-- Registry (EnvironmentRepo.TryReadGarreraProxyUid / TryInsertGarreraProxyUid).
CREATE TABLE qtabRegistry (
    qRegKey    VARCHAR(40) NOT NULL PRIMARY KEY,
    qSoortVeld INT NOT NULL DEFAULT 0,
    qContents  VARCHAR(255) NULL
);
INSERT INTO qtabRegistry VALUES ('GARRERA_PROXY_UID', 0, '6f1c2a3b-4d5e-4f60-8a7b-9c0d1e2f3a4b');

DELIMITER //

-- select * from Garrera_Info(): rows of (key, value); the code reads DbBuildNr and GarreraMainBuildNr.
CREATE PROCEDURE Garrera_Info()
BEGIN
    SELECT 'DbBuildNr' AS InfoKey, '5.12.0.100' AS InfoValue
    UNION ALL SELECT 'GarreraMainBuildNr', '5.12.0.100'
    UNION ALL SELECT 'Database', 'QSysteem'
    UNION ALL SELECT 'Opmerking', NULL;
END //

-- GarreraSystem.WhoAmI(entry): the licence procedure. The stand-in never hands out licence data: it
-- refuses with one row holding NULL, which the caller (GarreraInfoRepo.WhoAmI) reads as "not available".
CREATE PROCEDURE WhoAmI(IN entry VARCHAR(2048))
BEGIN
    SELECT CAST(NULL AS BINARY) AS LicentieData;
END //

DELIMITER ;
