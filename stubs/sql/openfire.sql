-- Stand-in for the chat server's (Openfire's) own tables that the LockChat code reads, in lower
-- case as a Windows server stores them.
CREATE TABLE IF NOT EXISTS ofmucroom (
    roomid BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(100) NOT NULL,
    naturalName VARCHAR(255),
    description VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS ofid (
    idType INT NOT NULL PRIMARY KEY,
    id BIGINT NOT NULL
);
INSERT INTO ofid (idType, id) VALUES (19, 1);

CREATE TABLE IF NOT EXISTS ofoffline (
    username VARCHAR(64) NOT NULL,
    messageID BIGINT NOT NULL,
    creationDate CHAR(15) NOT NULL,
    messageSize INT NOT NULL,
    stanza TEXT NOT NULL,
    PRIMARY KEY (username, messageID)
);

CREATE TABLE IF NOT EXISTS ofuserflag (
    username VARCHAR(64) NOT NULL,
    name VARCHAR(100) NOT NULL,
    startTime CHAR(15),
    endTime CHAR(15),
    PRIMARY KEY (username, name)
);

CREATE TABLE IF NOT EXISTS ofmessagearchive (
    messageID BIGINT,
    conversationID BIGINT NOT NULL,
    fromJID VARCHAR(255) NOT NULL,
    toJID VARCHAR(255) NOT NULL,
    sentDate BIGINT NOT NULL,
    body TEXT
);
