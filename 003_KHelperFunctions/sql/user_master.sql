-- Accounts (main database); other tables point at user_master_id.
CREATE TABLE IF NOT EXISTS user_master (
    user_master_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    loginid VARCHAR(255) NOT NULL,
    ishybrid TINYINT(1) NOT NULL DEFAULT 0
);

-- Where a hybrid organisation's mail is delivered.
CREATE TABLE IF NOT EXISTS onsite_configuration (
    onsite_configuration_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_master_id BIGINT NOT NULL,
    hybrid_point_url VARCHAR(1024)
);
