-- Stores of the serial interfaces of part 5 (second half) beyond mac_observation.

DELIMITER //

-- Mac_Observation_VitekTeltavan (Vitech2C_TELTAVAN) stores through this name; the insert is
-- insert_mac_observation_vitek's (db/serial2.sql).
CREATE PROCEDURE IF NOT EXISTS mac_Observation_vitek(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Machine_Param VARCHAR(100), IN _Suffix VARCHAR(20), IN _Reading VARCHAR(500), IN _dtrun VARCHAR(50),
  IN _Type VARCHAR(10), IN _ParamName VARCHAR(200), IN _Interpretation VARCHAR(50), IN _ObservationName VARCHAR(200))
BEGIN
  CALL insert_mac_observation_vitek(_LabNo, _MachineID, _Machine_Param, _Suffix, _Reading, _dtrun, _Type, _ParamName, _Interpretation, _ObservationName);
END //

DELIMITER ;
