-- Documents waiting to be signed (secure-sign database).
CREATE TABLE IF NOT EXISTS dds_documents (
    dds_documents_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    docrefid VARCHAR(255) NOT NULL
);
