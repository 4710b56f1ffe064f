-- The hospital system's SQL Server side, as the classes of the SQL Server stand-in
-- (stubs/SqlClient.cs) use it, in its plainest working form; with the laboratory columns and the
-- procedure that copy its test details into mac_data. Loads after db/schema.sql.

CREATE TABLE IF NOT EXISTS TestDetail_CallaRo (
  ReqNo VARCHAR(50) NOT NULL DEFAULT '',
  PatName VARCHAR(100) NOT NULL DEFAULT '',
  Age VARCHAR(20) NOT NULL DEFAULT '',
  PatSex VARCHAR(10) NOT NULL DEFAULT '',
  IPOP VARCHAR(10) NOT NULL DEFAULT '',
  TestCode INT NOT NULL DEFAULT 0,
  TestName VARCHAR(100) NOT NULL DEFAULT '',
  ParamCode VARCHAR(50) NOT NULL DEFAULT '',
  ParamName VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE OR REPLACE VIEW Vw_TestDetail_CallaRo AS SELECT * FROM TestDetail_CallaRo;

CREATE TABLE IF NOT EXISTS InterfaceData_CallaRo (
  TmMachineId VARCHAR(50) NOT NULL DEFAULT '',
  VstDestination VARCHAR(50) NOT NULL DEFAULT '',
  TmParamCode VARCHAR(50) NOT NULL DEFAULT '',
  TmResult VARCHAR(500) NOT NULL DEFAULT '',
  TmDate DATETIME NULL,
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '',
  TmTime INT NOT NULL DEFAULT 0,
  UpdFlag INT NOT NULL DEFAULT 0,
  Testcode INT NOT NULL DEFAULT 0,
  Repeated INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS v_biochemistryEI (
  EquipmentID INT NOT NULL DEFAULT 0,
  `Sample No` VARCHAR(50) NOT NULL DEFAULT '',
  EquipmnetTestID VARCHAR(50) NOT NULL DEFAULT '',
  `Equipment Result` FLOAT NULL,
  CREATEDATE VARCHAR(50) NULL,
  Moddate VARCHAR(50) NULL,
  STATUS INT NOT NULL DEFAULT 0,
  BLOCKED INT NOT NULL DEFAULT 0,
  USERID INT NOT NULL DEFAULT 0,
  WORKSTATIONID INT NOT NULL DEFAULT 0,
  SH4B60CEVTO18LZNPFW INT NOT NULL DEFAULT 0
);

-- The tests booked for a sample on an equipment, as eisampledetails returns them.
CREATE TABLE IF NOT EXISTS eisample_tests (
  SampleNo VARCHAR(50) NOT NULL DEFAULT '',
  EquipmentID INT NOT NULL DEFAULT 0,
  EquipmentTestCode VARCHAR(10) NOT NULL DEFAULT '',
  PatientName VARCHAR(100) NOT NULL DEFAULT '',
  RegCode VARCHAR(50) NOT NULL DEFAULT '',
  Gender VARCHAR(10) NOT NULL DEFAULT '',
  Age VARCHAR(10) NOT NULL DEFAULT '',
  TestComponentname VARCHAR(100) NOT NULL DEFAULT '',
  SampleType VARCHAR(20) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS LIS_CHROMOTOGRAM (
  LIS_ID INT AUTO_INCREMENT PRIMARY KEY,
  LIS_MACHNAME VARCHAR(50) NOT NULL DEFAULT '',
  LIS_LABID VARCHAR(50) NOT NULL DEFAULT '',
  LIS_MACHTESTID VARCHAR(50) NOT NULL DEFAULT '',
  LIS_RESULT VARCHAR(50) NOT NULL DEFAULT '',
  LIS_CREATDDTTM DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS test_master (
  LabObservation_id VARCHAR(50) NOT NULL DEFAULT ''
);

ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS Macissync TINYINT NOT NULL DEFAULT 0;
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS IPOP VARCHAR(10) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS TestCode VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS InvestigationName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS LabObservationName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS MachineName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS SyncdtEntry DATETIME NULL;

DELIMITER //

-- The tests of a sample for an equipment (hospital side, called as exec eisampledetails).
CREATE PROCEDURE eisampledetails(IN sample VARCHAR(50), IN equipid INT)
BEGIN
  SELECT EquipmentTestCode, PatientName, RegCode, Gender, Age, TestComponentname, SampleType
  FROM eisample_tests WHERE SampleNo = sample AND EquipmentID = equipid;
END //

-- Books one test of the hospital's request in mac_data (the 10-parameter form the hospital
-- sync classes call).
DROP PROCEDURE IF EXISTS insert_mac_data //
CREATE PROCEDURE insert_mac_data(IN _LabNo VARCHAR(50), IN _dtEntry VARCHAR(20), IN _PatientName VARCHAR(100),
  IN _Age VARCHAR(20), IN _Gender VARCHAR(10), IN _IPOP VARCHAR(10), IN _TestCode VARCHAR(50),
  IN _InvestigationName VARCHAR(100), IN _LabObservation_ID VARCHAR(50), IN _LabObservationName VARCHAR(100))
BEGIN
  INSERT INTO mac_data (LabNo, dtEntry, PName, Age, Gender, IPOP, TestCode, InvestigationName, LabObservation_ID, LabObservationName)
  VALUES (_LabNo, _dtEntry, _PatientName, _Age, _Gender, _IPOP, _TestCode, _InvestigationName, _LabObservation_ID, _LabObservationName);
END //

DELIMITER ;
