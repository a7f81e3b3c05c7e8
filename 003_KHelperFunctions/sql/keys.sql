-- Users' keys (main database) and key files (transaction database).
CREATE TABLE IF NOT EXISTS keysdata (
    keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    email VARCHAR(255) NOT NULL,
    corporate_id BIGINT,
    invited_mode INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS keyfiles (
    keyfiles_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    email VARCHAR(255) NOT NULL
);
