-- Seed of the Factory app: the start script turns it into app.db.
CREATE TABLE IF NOT EXISTS Mqtt (Topic TEXT PRIMARY KEY, Payload TEXT, QoS INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Hash (Topic TEXT PRIMARY KEY, Hash TEXT, Subject TEXT);
CREATE TABLE IF NOT EXISTS Sessions (Jti TEXT PRIMARY KEY, Username TEXT NOT NULL, ExpiresAt DATETIME NOT NULL);
INSERT OR REPLACE INTO Mqtt (Topic, Payload, QoS) VALUES ('App/Type', 'Factory', 0);
INSERT OR REPLACE INTO Mqtt (Topic, Payload, QoS) VALUES ('App/HttpPort', '8081', 0);
-- Local user admin, password admin.
INSERT OR REPLACE INTO Hash (Topic, Hash, Subject) VALUES ('Users/admin/Password', 'P4U7wMdVrhSrQcteGJ0NqA==:tToGi1FkJDNBXzHqPvBfezLxUbm9tu2Z4DV+knc/dLE=', 'admin');
