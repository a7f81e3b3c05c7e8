-- Access requests for protected items; xmldata holds the encrypted request.
CREATE TABLE IF NOT EXISTS rms (
    rms_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    creation_date DATETIME,
    modification_date DATETIME,
    gxkid VARCHAR(255) NOT NULL,
    requestid VARCHAR(64) NOT NULL,
    sender VARCHAR(255),
    xmldata LONGTEXT
);
