-- Accounts (main database); other tables point at user_master_id.
CREATE TABLE IF NOT EXISTS user_master (
    user_master_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    loginid VARCHAR(255) NOT NULL
);
