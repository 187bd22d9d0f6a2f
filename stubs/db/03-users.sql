-- Stand-in for the ERP's SQL Anywhere database: the database logins, on MariaDB.
-- The five roles whose credentials Bocas sends in SetAccess, each @'127.0.0.1' and @'localhost':
--
--   role (SetAccess)      login     password   rights
--   SysteemDba            sysdba    SysDba1    ALL on QSysteem
--   SysteemUser           sysuser   SysUser1   SELECT, EXECUTE on QSysteem
--   AdminDba              admdba    AdmDba1    ALL on Demoart
--   AdminUser             admuser   AdmUser1   SELECT, EXECUTE on Demoart
--   AdminWebServiceUser   admws     AdmWs1     SELECT, EXECUTE on Demoart
--
-- Extra: the AskForGarreraInfo / AskForLicentie / AskForGarreraInfoAdmin frames carry their own
-- user and access code; besides the logins above (sysuser for QSysteem, admuser for Demoart) this one
-- may call Garrera_Info in both databases and WhoAmI:
--   garinfo   GarInfo1   EXECUTE on QSysteem.Garrera_Info, QSysteem.WhoAmI, Demoart.Garrera_Info

DROP USER IF EXISTS 'sysdba'@'127.0.0.1', 'sysdba'@'localhost',
                    'sysuser'@'127.0.0.1', 'sysuser'@'localhost',
                    'admdba'@'127.0.0.1', 'admdba'@'localhost',
                    'admuser'@'127.0.0.1', 'admuser'@'localhost',
                    'admws'@'127.0.0.1', 'admws'@'localhost',
                    'garinfo'@'127.0.0.1', 'garinfo'@'localhost';

CREATE USER 'sysdba'@'127.0.0.1'  IDENTIFIED BY 'SysDba1';
CREATE USER 'sysdba'@'localhost'  IDENTIFIED BY 'SysDba1';
CREATE USER 'sysuser'@'127.0.0.1' IDENTIFIED BY 'SysUser1';
CREATE USER 'sysuser'@'localhost' IDENTIFIED BY 'SysUser1';
CREATE USER 'admdba'@'127.0.0.1'  IDENTIFIED BY 'AdmDba1';
CREATE USER 'admdba'@'localhost'  IDENTIFIED BY 'AdmDba1';
CREATE USER 'admuser'@'127.0.0.1' IDENTIFIED BY 'AdmUser1';
CREATE USER 'admuser'@'localhost' IDENTIFIED BY 'AdmUser1';
CREATE USER 'admws'@'127.0.0.1'   IDENTIFIED BY 'AdmWs1';
CREATE USER 'admws'@'localhost'   IDENTIFIED BY 'AdmWs1';
CREATE USER 'garinfo'@'127.0.0.1' IDENTIFIED BY 'GarInfo1';
CREATE USER 'garinfo'@'localhost' IDENTIFIED BY 'GarInfo1';

GRANT ALL PRIVILEGES ON QSysteem.* TO 'sysdba'@'127.0.0.1', 'sysdba'@'localhost';
GRANT SELECT, EXECUTE ON QSysteem.* TO 'sysuser'@'127.0.0.1', 'sysuser'@'localhost';
GRANT ALL PRIVILEGES ON Demoart.* TO 'admdba'@'127.0.0.1', 'admdba'@'localhost';
GRANT SELECT, EXECUTE ON Demoart.* TO 'admuser'@'127.0.0.1', 'admuser'@'localhost';
GRANT SELECT, EXECUTE ON Demoart.* TO 'admws'@'127.0.0.1', 'admws'@'localhost';
GRANT EXECUTE ON PROCEDURE QSysteem.Garrera_Info TO 'garinfo'@'127.0.0.1', 'garinfo'@'localhost';
GRANT EXECUTE ON PROCEDURE QSysteem.WhoAmI TO 'garinfo'@'127.0.0.1', 'garinfo'@'localhost';
GRANT EXECUTE ON PROCEDURE Demoart.Garrera_Info TO 'garinfo'@'127.0.0.1', 'garinfo'@'localhost';
