-- Tables and procedures of the laboratory database that the Access-database interfaces use.

-- Graphs that Pentra60_Graph copies from the analyser: one row per graph file.
CREATE TABLE IF NOT EXISTS mac_graph (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LabNo VARCHAR(50) NOT NULL DEFAULT '',
  Machine_ID VARCHAR(50) NOT NULL DEFAULT '',
  Param VARCHAR(100) NOT NULL DEFAULT '',
  SourceFile VARCHAR(500) NOT NULL DEFAULT '',
  GraphFile VARCHAR(500) NOT NULL DEFAULT '',
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- The G8's chromatogram peaks, as G8_Graph and G8_New copy them from the analyser's PeakData.
CREATE TABLE IF NOT EXISTS PeakData (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  RecNo VARCHAR(50) NOT NULL DEFAULT '',
  Barcode VARCHAR(50) NOT NULL DEFAULT '',
  PeakNo VARCHAR(20) NOT NULL DEFAULT '',
  PeakName VARCHAR(50) NOT NULL DEFAULT '',
  PeakShape VARCHAR(20) NOT NULL DEFAULT '',
  BaseStart VARCHAR(20) NOT NULL DEFAULT '',
  BaseEnd VARCHAR(20) NOT NULL DEFAULT '',
  PeakStart VARCHAR(20) NOT NULL DEFAULT '',
  PeakTop VARCHAR(20) NOT NULL DEFAULT '',
  PeakEnd VARCHAR(20) NOT NULL DEFAULT '',
  PeakArea VARCHAR(20) NOT NULL DEFAULT '',
  PeakAreaPer VARCHAR(20) NOT NULL DEFAULT '',
  DateTime DATETIME NULL
);

DELIMITER //

CREATE PROCEDURE IF NOT EXISTS insert_mac_graph(IN _LabNo VARCHAR(50), IN _MachineID VARCHAR(50),
  IN _Param VARCHAR(100), IN _SourceFile VARCHAR(500), IN _GraphFile VARCHAR(500))
BEGIN
  INSERT INTO mac_graph (LabNo, Machine_ID, Param, SourceFile, GraphFile)
  VALUES (_LabNo, _MachineID, _Param, _SourceFile, _GraphFile);
END //

DELIMITER ;
