-- The antibiotic names PhoinexBD reads at its start (its readings go to mac_observation_vitek of
-- db/serial2.sql).
CREATE TABLE IF NOT EXISTS antibiotic (
  code VARCHAR(50) NOT NULL DEFAULT '',
  Name VARCHAR(200) NOT NULL DEFAULT ''
);

-- MAGLUMI orders only the assays of its sample type S1.
ALTER TABLE mac_machineparam ADD COLUMN IF NOT EXISTS SampleType VARCHAR(20) NOT NULL DEFAULT '';
