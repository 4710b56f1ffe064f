-- Microbiology readings (MicroScan, PhoinexBD): organisms and antibiotic MICs as the Vitek store
-- classes (Mac_Observation_Vitek, BDSync) hand them to insert_mac_observation_vitek, and the
-- antibiotic names PhoinexBD reads at its start.
CREATE TABLE IF NOT EXISTS mac_observation_vitek (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '',
  Suffix VARCHAR(20) NOT NULL DEFAULT '',
  Reading VARCHAR(500) NOT NULL DEFAULT '',
  dtRun VARCHAR(50) NOT NULL DEFAULT '',
  Type VARCHAR(10) NOT NULL DEFAULT '',
  ParamName VARCHAR(200) NOT NULL DEFAULT '',
  Interpretation VARCHAR(100) NOT NULL DEFAULT '',
  ObservationName VARCHAR(200) NOT NULL DEFAULT '',
  IsActive TINYINT NOT NULL DEFAULT 1,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS antibiotic (
  code VARCHAR(50) NOT NULL DEFAULT '',
  Name VARCHAR(200) NOT NULL DEFAULT ''
);

DELIMITER //

CREATE PROCEDURE IF NOT EXISTS insert_mac_observation_vitek(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _dtrun VARCHAR(50),
  IN _Type VARCHAR(10), IN _ParamName VARCHAR(200), IN _Interpretation VARCHAR(100), IN _ObservationName VARCHAR(200))
BEGIN
  INSERT INTO mac_observation_vitek (LabNo, Machine_ID, Machine_ParamID, Suffix, Reading, dtRun, Type, ParamName, Interpretation, ObservationName)
  VALUES (_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _dtrun, _Type, _ParamName, _Interpretation, _ObservationName);
END //

DELIMITER ;

-- MAGLUMI orders only the assays of its sample type S1.
ALTER TABLE mac_machineparam ADD COLUMN IF NOT EXISTS SampleType VARCHAR(20) NOT NULL DEFAULT '';

-- Imola's batch query names the pending batch table in lower case too; on a server whose table
-- names are case sensitive both names must lead to the same rows.
CREATE VIEW IF NOT EXISTS mac_pending_batch AS SELECT * FROM Mac_Pending_Batch;
