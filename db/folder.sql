-- Tables the folder interfaces read besides the base schema.

-- Alarm texts of an analyser's flag codes (Cobas8000_Insert stores AlarmName as the Result).
CREATE TABLE IF NOT EXISTS machinealarm (
  AlarmID VARCHAR(20) NOT NULL DEFAULT '',
  AlarmCode VARCHAR(50) NOT NULL DEFAULT '',
  AlarmName VARCHAR(200) NOT NULL DEFAULT ''
);
