-- LockChat main database: device API tokens, compliance recording and review, login throttling,
-- reports, push keys, groups, the task queue and offline messages. (In the tests the audit
-- database's `audits` table sits in the same schema.)
CREATE TABLE IF NOT EXISTS api_token (
    api_token_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    device_id_hash VARCHAR(255) NOT NULL,
    created DATETIME,
    modified DATETIME,
    deleted TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS audits (
    audit_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    corporate_id BIGINT,
    email VARCHAR(255),
    action VARCHAR(100),
    device VARCHAR(100),
    timestamp DATETIME,
    public_ip VARCHAR(64),
    ip_location VARCHAR(255),
    details TEXT
);

CREATE TABLE IF NOT EXISTS recorded_messages (
    recorded_message_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    corporate_id BIGINT,
    message_id VARCHAR(255) NOT NULL UNIQUE,
    msg_from VARCHAR(255),
    msg_to VARCHAR(255),
    message LONGBLOB,
    created DATETIME,
    is_group_message INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS recorded_messages_actions (
    recorded_messages_actions_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    recorded_message_id BIGINT NOT NULL,
    action_by VARCHAR(255),
    action_type INT,
    action_data VARCHAR(255),
    UNIQUE (recorded_message_id, action_by, action_type)
);

CREATE TABLE IF NOT EXISTS recorded_messages_group_members (
    recorded_messages_group_members_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    recorded_message_id BIGINT NOT NULL,
    member_email VARCHAR(255),
    created DATETIME
);

CREATE TABLE IF NOT EXISTS review_recorded_messages (
    review_recorded_messages_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    recorded_message_id BIGINT NOT NULL,
    msg_from VARCHAR(255),
    msg_to VARCHAR(255),
    message LONGBLOB,
    created DATETIME,
    review_id VARCHAR(255),
    session_id VARCHAR(255),
    is_group INT NOT NULL DEFAULT 0,
    valid_till DATETIME
);

CREATE TABLE IF NOT EXISTS review_contact (
    review_contact_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    review_id VARCHAR(255),
    session_id VARCHAR(255),
    contact_name VARCHAR(255),
    contact_id VARCHAR(255),
    last_message_date DATETIME,
    last_message LONGBLOB,
    last_message_sender VARCHAR(255),
    is_group TINYINT(1) NOT NULL DEFAULT 0,
    valid_till DATETIME
);

CREATE TABLE IF NOT EXISTS authenticate_failures (
    authenticate_failures_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    loginid VARCHAR(255) NOT NULL,
    failure_count INT NOT NULL DEFAULT 0,
    next_retry_time DATETIME,
    last_login_attempt_time DATETIME
);

CREATE TABLE IF NOT EXISTS reports (
    reports_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    reported_by VARCHAR(255),
    reported_on VARCHAR(255),
    chat_reported TEXT,
    reported_id VARCHAR(255),
    device_ip VARCHAR(64),
    device_resource VARCHAR(255),
    messages LONGTEXT
);

CREATE TABLE IF NOT EXISTS push_notification_device_keys (
    push_notification_device_keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    device_key VARCHAR(512) NOT NULL,
    email_id VARCHAR(255),
    created_on DATETIME,
    updated_on DATETIME,
    last_status_error TEXT,
    is_deleted TINYINT(1) NOT NULL DEFAULT 0,
    device_type VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS lockchat_group_data (
    lockchat_group_data_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    group_jid VARCHAR(255) NOT NULL,
    group_avatar_gxk LONGTEXT
);

CREATE TABLE IF NOT EXISTS lockchat_tasks (
    lc_task_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    owner VARCHAR(255),
    device VARCHAR(100),
    task_type VARCHAR(100),
    task_data LONGTEXT,
    created_on DATETIME DEFAULT CURRENT_TIMESTAMP,
    status VARCHAR(100),
    status_data TEXT,
    status_modified_on DATETIME,
    failed_count INT NOT NULL DEFAULT 0,
    public_ip VARCHAR(64),
    additional_data VARCHAR(255),
    email_sent INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS offline_lc (
    offline_lc_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    jid_to VARCHAR(255),
    jid_from VARCHAR(255),
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    message_size INT,
    stanza LONGTEXT,
    session_id VARCHAR(255),
    message_id VARCHAR(255),
    modified_on DATETIME,
    ghost_id BIGINT,
    alert_sent INT NOT NULL DEFAULT 0,
    movement_date DATETIME
);
