-- Stores of the serial interfaces of part 2 beyond mac_observation.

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

DELIMITER ;
