-- Start data for the stand-in database (loaded by stubs/up.sh when it creates the database):
-- two stores with import folders, the web stand-in's URL and auth code, unprocessed imports.
INSERT INTO store VALUES (1, 'S001'), (2, 'S002');
INSERT INTO preference VALUES
	('enterprise.web.url', -1, 'http://127.0.0.1:' || :'port'),
	('enterprise.web.authCode', -1, :'auth'),
	('enterprise.import.dir', 1, :'imports' || '/S001'),
	('enterprise.import.dir', 2, :'imports' || '/S002');
INSERT INTO ent_import (store_num, importDate, md5, success, error) VALUES
	(1, '2026-12-01 08:15:00', 'a3f1c2d4e5b6978812ab34cd56ef7890', 'Y', ''),
	(1, '2026-12-02 08:20:31.25', 'b4e2d3c5f6a7089923bc45de67f08901', 'N', 'Missing ingredient 1042'),
	(2, '2026-12-01 09:05:12', 'c5f3e4d6a7b8190034cd56ef78091a12', 'Y', '');
