-- Mail queued for hybrid organisations (mail database).
CREATE TABLE IF NOT EXISTS domain_uploads (
    domain_uploads_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    domain VARCHAR(255) NOT NULL,
    gwaentry LONGTEXT NOT NULL,
    email VARCHAR(255) NOT NULL,
    status INT NOT NULL DEFAULT 0,
    hybrid_point_url VARCHAR(1024)
);
