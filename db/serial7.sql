-- Stores of the interface classes of part 7 of the serial interfaces.

-- Identification and susceptibility readings of the Vitek classes (Mac_Observation_Vitek).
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
  Interpretation VARCHAR(50) NOT NULL DEFAULT '',
  ObservationName VARCHAR(200) NOT NULL DEFAULT '',
  isActive TINYINT NOT NULL DEFAULT 1,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

CREATE PROCEDURE IF NOT EXISTS insert_mac_observation_vitek(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _dtrun VARCHAR(50),
  IN _Type VARCHAR(10), IN _ParamName VARCHAR(200), IN _Interpretation VARCHAR(50), IN _ObservationName VARCHAR(200))
BEGIN
  INSERT INTO mac_observation_vitek (LabNo, Machine_ID, Machine_ParamID, Suffix, Reading, dtRun, Type, ParamName, Interpretation, ObservationName)
  VALUES (_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _dtrun, _Type, _ParamName, _Interpretation, _ObservationName);
END //

DELIMITER ;

-- The Vitros ECI classes mark mac_batch_list rows sent by the LabObservation_ID of the pending
-- batch rows they sent.
ALTER TABLE Mac_Pending_Batch ADD COLUMN IF NOT EXISTS LabObservation_ID VARCHAR(50) NOT NULL DEFAULT '';
