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
