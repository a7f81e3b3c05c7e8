-- GDPR company lists per e-mail (transaction database) and GDPR groups (main database).
CREATE TABLE IF NOT EXISTS gdpr_user_company_info (
    gdpr_user_company_info_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    email VARCHAR(255) NOT NULL,
    metadata LONGBLOB,
    modified DATETIME
);

CREATE TABLE IF NOT EXISTS gdpr_groups (
    gdpr_group_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    gdpr_group_name VARCHAR(255) NOT NULL,
    gdpr_group_email_id VARCHAR(255),
    gdpr_corporate_user_id BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS gdpr_group_user (
    gdpr_group_user_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    gdpr_group_id BIGINT NOT NULL,
    gdpr_user_email VARCHAR(255) NOT NULL
);
