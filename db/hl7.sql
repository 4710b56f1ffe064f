-- The tables of the hospital HL7 links (HL7_JalvaNia), in their plainest working form.

-- Orders received from the hospital, one row a message file.
CREATE TABLE IF NOT EXISTS hl7_incomming (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Type VARCHAR(20) NOT NULL DEFAULT '',
  HL7Message TEXT,
  Test_ID VARCHAR(50) NULL,
  WorkOrderID VARCHAR(50) NOT NULL DEFAULT '',
  OPInfo VARCHAR(100) NOT NULL DEFAULT '',
  dtOrder DATETIME NULL
);

-- Messages to send back to the hospital (isSent 1 once acknowledged, -1 when refused);
-- hl7_pending is what is still to send.
CREATE TABLE IF NOT EXISTS hl7_outgoing (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Interface_companyName VARCHAR(50) NOT NULL DEFAULT '',
  Status VARCHAR(20) NOT NULL DEFAULT '',
  TestSource VARCHAR(50) NOT NULL DEFAULT '',
  Test_ID VARCHAR(50) NOT NULL DEFAULT '',
  LedgerTransactionNo VARCHAR(50) NOT NULL DEFAULT '',
  BarcodeNo VARCHAR(50) NOT NULL DEFAULT '',
  SampleCollectionBy VARCHAR(100) NOT NULL DEFAULT '',
  isCulture TINYINT NOT NULL DEFAULT 0,
  isSent TINYINT NOT NULL DEFAULT 0
);

CREATE OR REPLACE VIEW hl7_pending AS SELECT * FROM hl7_outgoing WHERE isSent = 0;

-- The histology slides that TELTAVANSyncApp orders on the staining system (OML^O21), with the
-- running message and sample numbers it sends them under.
ALTER TABLE patient_labinvestigation_opd ADD COLUMN IF NOT EXISTS ItemId VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE patient_labinvestigation_opd ADD COLUMN IF NOT EXISTS IsVentanaSend TINYINT NOT NULL DEFAULT 0;
ALTER TABLE patient_labinvestigation_opd ADD COLUMN IF NOT EXISTS VentaSendDate DATETIME NULL;
ALTER TABLE patient_labinvestigation_opd ADD COLUMN IF NOT EXISTS `Date` DATE NULL;
ALTER TABLE patient_labinvestigation_opd ADD COLUMN IF NOT EXISTS `Time` TIME NULL;
ALTER TABLE patient_labinvestigation_opd ADD COLUMN IF NOT EXISTS histosecno VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE f_ledgertransaction ADD COLUMN IF NOT EXISTS Patient_ID VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE patient_master ADD COLUMN IF NOT EXISTS Title VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE patient_master ADD COLUMN IF NOT EXISTS PName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE patient_master ADD COLUMN IF NOT EXISTS Gender VARCHAR(10) NOT NULL DEFAULT '';
ALTER TABLE patient_master ADD COLUMN IF NOT EXISTS AgeYear VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE patient_master ADD COLUMN IF NOT EXISTS TotalAgeInDays INT NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS f_itemmaster (
  ItemID VARCHAR(50) PRIMARY KEY,
  SubCategoryID VARCHAR(50) NOT NULL DEFAULT '',
  TypeName VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS patient_labhisto_slides (
  id INT AUTO_INCREMENT PRIMARY KEY,
  testid VARCHAR(50) NOT NULL DEFAULT '',
  labno VARCHAR(50) NOT NULL DEFAULT '',
  blockid VARCHAR(20) NOT NULL DEFAULT '',
  slideno INT NOT NULL DEFAULT 1,
  Barcode VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS Ventana_Send_Status (
  messageid INT NOT NULL DEFAULT 1,
  SampleID INT NOT NULL DEFAULT 1,
  Sampleid1 INT NOT NULL DEFAULT 1
);
INSERT INTO Ventana_Send_Status (messageid, SampleID, Sampleid1) SELECT 1, 1, 1 FROM DUAL
  WHERE NOT EXISTS (SELECT 1 FROM Ventana_Send_Status);

-- The report values of each test that HL7_JalvaNia sends with an approved report, one OBX a
-- row; IsText marks a text report (Value then holds its HTML).
CREATE TABLE IF NOT EXISTS hl7_obxdata (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Test_ID VARCHAR(50) NOT NULL DEFAULT '',
  IsText TINYINT NOT NULL DEFAULT 0,
  LabObservation_ID VARCHAR(100) NOT NULL DEFAULT '',
  OrganismID VARCHAR(50) NOT NULL DEFAULT '',
  Value TEXT,
  ReadingFormat VARCHAR(50) NOT NULL DEFAULT '',
  DisplayReading VARCHAR(100) NOT NULL DEFAULT '',
  Flag VARCHAR(10) NOT NULL DEFAULT ''
);

DELIMITER //
CREATE PROCEDURE sp_hl7_obxdata(IN _Test_ID VARCHAR(50))
BEGIN
  SELECT IF(IsText = 1, 'text', Test_ID) AS test_id, Value, OrganismID, LabObservation_ID,
         ReadingFormat, DisplayReading, Flag
  FROM hl7_obxdata WHERE Test_ID = _Test_ID ORDER BY id;
END //
DELIMITER ;
