-- The settings database: {0} is the settings table, {1} the procedure that loads it, {2} to {5} the columns
-- for the setting name, value, icon name and description. GO ends a batch.
CREATE TABLE {0} ({2} nvarchar(100) NOT NULL PRIMARY KEY, {3} nvarchar(4000) NULL, {4} nvarchar(100) NULL, {5} nvarchar(4000) NULL)
GO
CREATE PROCEDURE {1} AS SELECT {2}, {3}, {4}, {5} FROM {0}
