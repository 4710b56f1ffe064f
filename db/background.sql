-- The tables and procedures of the background jobs (DataSyncApp, EveintSedulear, WinMacData,
-- syncMacObservation, EmailProcess, EmailProcess1, Auto_SMS), in their plainest working form.
-- The main database (ConnectionString) and the local one (ConnectionString_local) both load it.

-- Bookings: fetch_Data hands the main database's unsynced rows over, insert_main_table_booking
-- stores them in the local one, sync_data marks them synced on the main one.
CREATE TABLE IF NOT EXISTS main_table_booking (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  InterfaceCompany VARCHAR(100) NOT NULL DEFAULT '',
  LedgerTransactionNo VARCHAR(50) NOT NULL DEFAULT '',
  OPDNo VARCHAR(50) NOT NULL DEFAULT '',
  IPDNo VARCHAR(50) NOT NULL DEFAULT '',
  UHID VARCHAR(50) NOT NULL DEFAULT '',
  WardNo VARCHAR(50) NOT NULL DEFAULT '',
  BedNo VARCHAR(50) NOT NULL DEFAULT '',
  ItemID VARCHAR(50) NOT NULL DEFAULT '',
  ItemName VARCHAR(100) NOT NULL DEFAULT '',
  Title VARCHAR(20) NOT NULL DEFAULT '',
  PName VARCHAR(100) NOT NULL DEFAULT '',
  Age VARCHAR(20) NOT NULL DEFAULT '',
  Gender VARCHAR(10) NOT NULL DEFAULT '',
  Mobile VARCHAR(20) NOT NULL DEFAULT '',
  Address VARCHAR(200) NOT NULL DEFAULT '',
  Doctor_ID VARCHAR(50) NOT NULL DEFAULT '',
  DoctorName VARCHAR(100) NOT NULL DEFAULT '',
  CentreID INT NOT NULL DEFAULT 0,
  Panel_ID INT NOT NULL DEFAULT 0,
  PanelName VARCHAR(100) NOT NULL DEFAULT '',
  Comments VARCHAR(200) NOT NULL DEFAULT '',
  PatientType VARCHAR(20) NOT NULL DEFAULT '',
  IsSync TINYINT NOT NULL DEFAULT 0,
  SyncDate VARCHAR(30) NOT NULL DEFAULT '',
  STATUS VARCHAR(20) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS email_record (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(100) NOT NULL DEFAULT '',
  Test_ID VARCHAR(50) NOT NULL DEFAULT '',
  EmployeeID VARCHAR(50) NOT NULL DEFAULT '',
  EmailAddress VARCHAR(100) NOT NULL DEFAULT '',
  isPanel TINYINT NOT NULL DEFAULT 0,
  isHeader TINYINT NOT NULL DEFAULT 0,
  isSent TINYINT NOT NULL DEFAULT 0,
  dtSent DATETIME NULL
);

CREATE TABLE IF NOT EXISTS patient_labinvestigation_opd (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(50) NOT NULL DEFAULT '',
  Test_ID VARCHAR(50) NOT NULL DEFAULT '',
  Patient_ID VARCHAR(50) NOT NULL DEFAULT '',
  Special_Flag TINYINT NOT NULL DEFAULT 0,
  SampleCentre_Flag TINYINT NOT NULL DEFAULT 0,
  DeliveryDate DATETIME NULL,
  dtSampleReceivedByCentre DATETIME NULL,
  isSms TINYINT NOT NULL DEFAULT 0,
  isPrint TINYINT NOT NULL DEFAULT 0,
  Approved TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS f_ledgertransaction (
  LedgerTransactionNo VARCHAR(50) PRIMARY KEY,
  AgainstPONo VARCHAR(50) NOT NULL DEFAULT '',
  AllowPrint VARCHAR(1) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS patient_master (
  Patient_ID VARCHAR(50) PRIMARY KEY,
  Mobile VARCHAR(20) NOT NULL DEFAULT '',
  Email VARCHAR(100) NOT NULL DEFAULT ''
);

ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS LIS VARCHAR(10) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS machineid VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS RerunReason VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS reading1 VARCHAR(500) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS machineid1 VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS RerunReason1 VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS reading2 VARCHAR(500) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS machineid2 VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS RerunReason2 VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS reading3 VARCHAR(500) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS machineid3 VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS RerunReason3 VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS MachineName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS InvestigationName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS LabObservationName VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS Temprature VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS IsSyncNew TINYINT NOT NULL DEFAULT 0;
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS MacDate DATETIME NULL;
ALTER TABLE mac_data ADD COLUMN IF NOT EXISTS STATUS VARCHAR(20) NOT NULL DEFAULT '';

DELIMITER //

CREATE PROCEDURE fetch_Data()
BEGIN
  SELECT InterfaceCompany, LedgerTransactionNo, OPDNo, IPDNo, UHID, WardNo, BedNo, ItemID, ItemName, Title,
         PName, Age, Gender, Mobile, Address, Doctor_ID, DoctorName, CentreID, Panel_ID, PanelName, Comments,
         PatientType, IsSync, SyncDate, STATUS
  FROM main_table_booking WHERE IsSync = 0;
END //

CREATE PROCEDURE insert_main_table_booking(IN _InterfaceCompany VARCHAR(100), IN _LedgerTransactionNo VARCHAR(50),
  IN _OPDNo VARCHAR(50), IN _IPDNo VARCHAR(50), IN _UHID VARCHAR(50), IN _WardNo VARCHAR(50), IN _BedNo VARCHAR(50),
  IN _ItemID VARCHAR(50), IN _ItemName VARCHAR(100), IN _Title VARCHAR(20), IN _PName VARCHAR(100), IN _Age VARCHAR(20),
  IN _Gender VARCHAR(10), IN _Mobile VARCHAR(20), IN _Address VARCHAR(200), IN _Doctor_ID VARCHAR(50),
  IN _DoctorName VARCHAR(100), IN _CentreID INT, IN _Panel_ID INT, IN _PanelName VARCHAR(100), IN _Comments VARCHAR(200),
  IN _PatientType VARCHAR(20), IN _IsSync INT, IN _SyncDate VARCHAR(30), IN _STATUS VARCHAR(20))
BEGIN
  INSERT INTO main_table_booking (InterfaceCompany, LedgerTransactionNo, OPDNo, IPDNo, UHID, WardNo, BedNo, ItemID,
    ItemName, Title, PName, Age, Gender, Mobile, Address, Doctor_ID, DoctorName, CentreID, Panel_ID, PanelName,
    Comments, PatientType, IsSync, SyncDate, STATUS)
  VALUES (_InterfaceCompany, _LedgerTransactionNo, _OPDNo, _IPDNo, _UHID, _WardNo, _BedNo, _ItemID, _ItemName, _Title,
    _PName, _Age, _Gender, _Mobile, _Address, _Doctor_ID, _DoctorName, _CentreID, _Panel_ID, _PanelName, _Comments,
    _PatientType, _IsSync, _SyncDate, _STATUS);
END //

CREATE PROCEDURE sync_data()
BEGIN
  UPDATE main_table_booking SET IsSync = 1, SyncDate = NOW() WHERE IsSync = 0;
END //

-- Readings stored in mac_observation fill the empty readings of the booked tests in mac_data.
CREATE PROCEDURE sync_MachineData()
BEGIN
  UPDATE mac_data md
  INNER JOIN mac_param_master pm ON pm.LabObservation_ID = md.LabObservation_ID
  INNER JOIN mac_observation mo ON mo.LabNo = md.LabNo AND mo.Machine_ParamID = pm.Machine_ParamID
  SET md.Reading = mo.Reading, md.MacDate = NOW()
  WHERE md.Reading = '';
END //

-- Bookings not yet in mac_data become its test rows, and are marked synced.
CREATE PROCEDURE insert_Mac_Detail()
BEGIN
  INSERT INTO mac_data (LabNo, LedgerTransactionNo, LabObservation_ID, InvestigationName, PName, Age, Gender)
  SELECT LedgerTransactionNo, LedgerTransactionNo, ItemID, ItemName, PName, Age, Gender
  FROM main_table_booking WHERE IsSync = 0;
  UPDATE main_table_booking SET IsSync = 1, SyncDate = NOW() WHERE IsSync = 0;
END //

DELIMITER ;
