-- Stand-in for the sync server: the application's tables and their first rows. NexusServer makes
-- server.db from this file when server.db is missing.
CREATE TABLE Customers (Name TEXT, City TEXT);
CREATE TABLE Orders (CustomerName TEXT, Amount INTEGER);

INSERT INTO Customers (Name, City) VALUES ('Alpha Traders', 'Lisbon');
INSERT INTO Customers (Name, City) VALUES ('Borealis Ltd', 'Oslo');
INSERT INTO Customers (Name, City) VALUES ('Cedar & Sons', 'Dublin');

INSERT INTO Orders (CustomerName, Amount) VALUES ('Alpha Traders', 120);
INSERT INTO Orders (CustomerName, Amount) VALUES ('Alpha Traders', 75);
INSERT INTO Orders (CustomerName, Amount) VALUES ('Borealis Ltd', 300);
INSERT INTO Orders (CustomerName, Amount) VALUES ('Cedar & Sons', NULL);
