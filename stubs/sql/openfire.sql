-- Stand-in for the chat server's (Openfire's) own tables that the LockChat code reads, in lower
-- case as a Windows server stores them.
CREATE TABLE IF NOT EXISTS ofmucroom (
    roomid BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(100) NOT NULL,
    naturalName VARCHAR(255),
    description VARCHAR(255)
);
