-- Stores of the serial interfaces of part 1 beyond mac_observation.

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
