-- The laboratory database as the interface classes use it, in its plainest working form.
-- Load into an empty database: mariadb DBNAME < db/schema.sql

CREATE TABLE mac_observation (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '',
  Suffix VARCHAR(20) NOT NULL DEFAULT '',
  Reading VARCHAR(500) NOT NULL DEFAULT '',
  Result VARCHAR(500) NOT NULL DEFAULT '',
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  isSync TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE mac_machinemaster (
  MACHINEID VARCHAR(50) PRIMARY KEY,
  MachineName VARCHAR(100) NOT NULL DEFAULT '',
  MachineCode VARCHAR(50) NOT NULL DEFAULT ''
);

CREATE TABLE mac_machineparam (
  Machine_ParamID VARCHAR(100) PRIMARY KEY,
  MACHINEID VARCHAR(50) NOT NULL DEFAULT '',
  AssayNo VARCHAR(50) NOT NULL DEFAULT '',
  Suffix VARCHAR(20) NOT NULL DEFAULT '',
  IsActive TINYINT NOT NULL DEFAULT 1,
  QCStatus TINYINT NOT NULL DEFAULT 1
);

-- HL7_Metro books a hospital order with the whole message as LabObservation_ID and no PName.
CREATE TABLE mac_data (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  BarcodeNo VARCHAR(50) NOT NULL DEFAULT '',
  LabObservation_ID TEXT NOT NULL DEFAULT '',
  Test_ID VARCHAR(50) NOT NULL DEFAULT '',
  PatientID VARCHAR(50) NOT NULL DEFAULT '',
  LedgerTransactionNo VARCHAR(50) NOT NULL DEFAULT '',
  PName VARCHAR(100) NULL DEFAULT '',
  Age VARCHAR(20) NOT NULL DEFAULT '',
  DOB VARCHAR(20) NOT NULL DEFAULT '',
  Gender VARCHAR(10) NOT NULL DEFAULT '',
  VialID VARCHAR(50) NOT NULL DEFAULT '',
  Reading VARCHAR(500) NOT NULL DEFAULT '',
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  IsSync TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE mac_param_master (
  LabObservation_ID VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE mac_batch_list (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  MacNo VARCHAR(50) NOT NULL DEFAULT '',
  LabObservation_ID VARCHAR(50) NOT NULL DEFAULT '',
  AssayNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_Param VARCHAR(100) NOT NULL DEFAULT '',
  PName VARCHAR(100) NOT NULL DEFAULT '',
  Patient_id VARCHAR(50) NOT NULL DEFAULT '',
  Age VARCHAR(20) NOT NULL DEFAULT '',
  DOB VARCHAR(20) NOT NULL DEFAULT '',
  Gender VARCHAR(10) NOT NULL DEFAULT '',
  IsSent TINYINT NOT NULL DEFAULT 0,
  dtSent DATETIME NULL
);

-- The batches still to send: the rows of mac_batch_list not sent yet.
CREATE VIEW Mac_Pending_Batch AS SELECT * FROM mac_batch_list WHERE IsSent = 0;

CREATE TABLE qc_control_centre_mapping (
  BarcodeNo VARCHAR(50) NOT NULL DEFAULT '',
  MachineID VARCHAR(50) NOT NULL DEFAULT '',
  Assayno VARCHAR(50) NOT NULL DEFAULT ''
);

DELIMITER //

-- Stores one reading as Mac_Observation hands it over.
CREATE PROCEDURE insert_mac_observation_insert(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _Result VARCHAR(500))
BEGIN
  INSERT INTO mac_observation (LabNo, Machine_ID, Machine_ParamID, Suffix, Reading, Result)
  VALUES (_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _Result);
END //

-- The orders of a barcode on a machine: the tests booked in mac_data that have no reading yet,
-- with the machine's assay codes, as the drivers' own order queries join them.
CREATE PROCEDURE select_MachineOrder(IN _Machine VARCHAR(100), IN _LabNo VARCHAR(50), IN _Flag VARCHAR(20))
BEGIN
  SELECT mpm.AssayNo, mpm.AssayNo AS code, md.PName, md.PatientID, md.Age, md.Gender, md.DOB, md.VialID,
         mpm.Machine_ParamID AS Machine_Param, md.LabNo
  FROM mac_data md
  INNER JOIN mac_param_master pm ON pm.LabObservation_ID = md.LabObservation_ID
  INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID = pm.Machine_ParamID AND mpm.IsActive = 1
  INNER JOIN mac_machinemaster mm ON mm.MACHINEID = mpm.MACHINEID
  WHERE mm.MachineName = _Machine AND md.LabNo = _LabNo AND md.Reading = '';
END //

DELIMITER ;
