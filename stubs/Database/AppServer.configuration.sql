-- Stand-in for the application server's configuration database, with the Server table as the program reads it.
-- Rebuild with: sqlite3 AppServer.configuration.db < AppServer.configuration.sql
CREATE TABLE Server (Id TEXT, Host TEXT, SystemUniqueId TEXT, MacAddress TEXT);
INSERT INTO Server VALUES ('1', '192.0.2.10', '00:00:5e:00:53:10', '00:00:5e:00:53:10'); -- MacAddress equals SystemUniqueId
INSERT INTO Server VALUES ('2', '192.0.2.11', '00:00:5e:00:53:aa', '00:00:5e:00:53:11'); -- both set and different
INSERT INTO Server VALUES ('3', '192.0.2.12', '00:00:5e:00:53:12', '');                  -- MacAddress empty
INSERT INTO Server VALUES ('4', '192.0.2.13', '', '00:00:5e:00:53:13');                  -- SystemUniqueId empty
