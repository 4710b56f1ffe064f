-- Stores and tables of the serial interfaces beyond the base schema.

-- Microbiology results (organism, antibiotic, MIC, interpretation) as Mac_Observation_Adagio
-- hands them over.
CREATE TABLE IF NOT EXISTS mac_observation_adagio (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '',
  Suffix VARCHAR(20) NOT NULL DEFAULT '',
  Reading VARCHAR(500) NOT NULL DEFAULT '',
  dtRun VARCHAR(50) NOT NULL DEFAULT '',
  Type1 VARCHAR(50) NOT NULL DEFAULT '',
  ParamName VARCHAR(100) NOT NULL DEFAULT '',
  Interpretation VARCHAR(100) NOT NULL DEFAULT '',
  RIS VARCHAR(20) NOT NULL DEFAULT '',
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

CREATE PROCEDURE IF NOT EXISTS Mac_Observation_Adagio(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _dtrun VARCHAR(50),
  IN _Type1 VARCHAR(50), IN _ParamName VARCHAR(100), IN _Interpretation VARCHAR(100), IN _RIS VARCHAR(20))
BEGIN
  INSERT INTO mac_observation_adagio (LabNo, Machine_ID, Machine_ParamID, Suffix, Reading, dtRun, Type1, ParamName, Interpretation, RIS)
  VALUES (_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _dtrun, _Type1, _ParamName, _Interpretation, _RIS);
END //

DELIMITER ;

-- CobasE411_Report writes each result with its sample position, dilution, flag and message.
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS SampleId VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS SamplePosition VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS RPosition VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS Dilution VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS Sequence VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS Flag VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE mac_observation ADD COLUMN IF NOT EXISTS ResultMsg VARCHAR(100) NOT NULL DEFAULT '';

-- Microbiology readings (organism, drug, MIC, interpretation) of Mac_Observation_Vitek and BDSync.
CREATE TABLE IF NOT EXISTS mac_observation_vitek (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '',
  Suffix VARCHAR(20) NOT NULL DEFAULT '',
  Reading VARCHAR(500) NOT NULL DEFAULT '',
  dtrun VARCHAR(50) NOT NULL DEFAULT '',
  Type VARCHAR(10) NOT NULL DEFAULT '',
  ParamName VARCHAR(200) NOT NULL DEFAULT '',
  Interpretation VARCHAR(50) NOT NULL DEFAULT '',
  ObservationName VARCHAR(200) NOT NULL DEFAULT '',
  isactive TINYINT NOT NULL DEFAULT 1,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Culture readings (organism, drug, MIC) of BectionDicion_observation.
CREATE TABLE IF NOT EXISTS mac_observation_bd (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ParamID VARCHAR(100) NOT NULL DEFAULT '',
  Suffix VARCHAR(20) NOT NULL DEFAULT '',
  Reading VARCHAR(500) NOT NULL DEFAULT '',
  mic VARCHAR(50) NOT NULL DEFAULT '',
  Type VARCHAR(10) NOT NULL DEFAULT '',
  ParamName VARCHAR(200) NOT NULL DEFAULT '',
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

CREATE PROCEDURE IF NOT EXISTS insert_mac_observation_vitek(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _dtrun VARCHAR(50),
  IN _Type VARCHAR(10), IN _ParamName VARCHAR(200), IN _Interpretation VARCHAR(50), IN _ObservationName VARCHAR(200))
BEGIN
  INSERT INTO mac_observation_vitek (LabNo, Machine_ID, Machine_ParamID, Suffix, Reading, dtrun, Type, ParamName, Interpretation, ObservationName)
  VALUES (_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _dtrun, _Type, _ParamName, _Interpretation, _ObservationName);
END //

CREATE PROCEDURE IF NOT EXISTS insert_mac_observation_bd(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _mic VARCHAR(50),
  IN _Type VARCHAR(10), IN _ParamName VARCHAR(200))
BEGIN
  INSERT INTO mac_observation_bd (LabNo, Machine_ID, Machine_ParamID, Suffix, Reading, mic, Type, ParamName)
  VALUES (_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _mic, _Type, _ParamName);
END //

-- Mac_Observation_VitekTeltavan (Vitech2C_TELTAVAN) stores through this name; the insert is
-- insert_mac_observation_vitek's (above).
CREATE PROCEDURE IF NOT EXISTS mac_Observation_vitek(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _dtrun VARCHAR(50),
  IN _Type VARCHAR(10), IN _ParamName VARCHAR(200), IN _Interpretation VARCHAR(50), IN _ObservationName VARCHAR(200))
BEGIN
  CALL insert_mac_observation_vitek(_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _dtrun, _Type, _ParamName, _Interpretation, _ObservationName);
END //

DELIMITER ;

-- The antibiotic names PhoinexBD reads at its start (its readings go to mac_observation_vitek,
-- above).
CREATE TABLE IF NOT EXISTS antibiotic (
  code VARCHAR(50) NOT NULL DEFAULT '',
  Name VARCHAR(200) NOT NULL DEFAULT ''
);

-- MAGLUMI orders only the assays of its sample type S1.
ALTER TABLE mac_machineparam ADD COLUMN IF NOT EXISTS SampleType VARCHAR(20) NOT NULL DEFAULT '';

-- The ECI max driver reads the pending batches under a name of its own.
CREATE OR REPLACE VIEW mac_pending_batch_eci AS SELECT * FROM Mac_Pending_Batch;

-- Vitek2c_Bid's pending orders, one row a test, marked isSent once its order frame has gone out.
-- Age (year-day-month) and dtEntry (day-month-year hours:minutes) are the texts it splits.
CREATE TABLE IF NOT EXISTS batch_list_vitek (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  macNo VARCHAR(50) NOT NULL DEFAULT '',
  Pname VARCHAR(100) NOT NULL DEFAULT '',
  Age VARCHAR(20) NOT NULL DEFAULT '',
  Gender VARCHAR(10) NOT NULL DEFAULT '',
  dtEntry VARCHAR(20) NOT NULL DEFAULT '',
  isSent TINYINT NOT NULL DEFAULT 0,
  dtSent DATETIME NULL
);
