-- Serial interfaces, parts 7 and 8: the pending-batch rows that the Vitros drivers send as orders carry
-- the test (LabObservation_ID) they mark sent in mac_batch_list; the ECI max driver reads its
-- own pending list.
ALTER TABLE Mac_Pending_Batch ADD COLUMN IF NOT EXISTS LabObservation_ID VARCHAR(50) NOT NULL DEFAULT '';
CREATE TABLE IF NOT EXISTS mac_pending_batch_eci LIKE Mac_Pending_Batch;
