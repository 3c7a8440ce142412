-- The three tables of the back office's database that Enterprise Helper reads and updates.
CREATE TABLE store (
	store_num integer PRIMARY KEY,
	store_id text NOT NULL
);

-- store -1 marks the global rows; the others belong to that store_num.
CREATE TABLE preference (
	name text NOT NULL,
	store integer NOT NULL,
	value text
);

-- processed is 'N' until the Enterprise web server has confirmed the row, then 'Y'.
CREATE TABLE ent_import (
	store_num integer NOT NULL,
	importDate timestamp NOT NULL,
	md5 text NOT NULL,
	success text NOT NULL,
	error text NOT NULL,
	processed char(1) NOT NULL DEFAULT 'N'
);
