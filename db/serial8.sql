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
