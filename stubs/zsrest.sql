-- Stand-in data for the POS database (ZSRest) served by sqlserver.py: the five tables the agent reads.
-- Times are local and relative to the start, so a first sync has today's, older and too-old rows.
CREATE TABLE documentos (id INTEGER PRIMARY KEY, tipodoc TEXT, serie TEXT, numdoc INTEGER, ts DATETIME, total REAL, cliente TEXT);
CREATE TABLE pedidos (id INTEGER PRIMARY KEY, mesa INTEGER, produto TEXT, qtd REAL, ts DATETIME);
CREATE TABLE caixa (idcx INTEGER PRIMARY KEY, abertura DATETIME, fecho DATETIME, total REAL, operador TEXT);
CREATE TABLE gaveta (id INTEGER PRIMARY KEY, ts DATETIME, motivo TEXT, operador TEXT);
CREATE TABLE marcacoes (id INTEGER PRIMARY KEY, funcionario TEXT, tipo TEXT, ts DATETIME);

INSERT INTO documentos VALUES
 (1, 'FS', 'A', 101, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '-40 days'), 12.5, NULL),
 (2, 'FT', 'A', 102, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '-3 days', '+12 hours'), 48.2, 'Cliente Exemplo'),
 (3, 'FS', 'A', 103, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+1 minutes'), 9.9, NULL),
 (4, 'OR', 'A', 104, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+2 minutes'), 30.0, NULL),
 (5, 'FR', 'A', 105, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+3 minutes'), 15.75, NULL);
INSERT INTO pedidos VALUES
 (1, 4, 'Bitoque', 1, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+1 minutes')),
 (2, 4, 'Imperial', 2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+2 minutes')),
 (3, 7, 'Bacalhau à Brás', 1, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+4 minutes'));
INSERT INTO caixa VALUES
 (1, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '-1 days'), strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '-1 minutes'), 812.4, 'Ana'),
 (2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day'), NULL, NULL, 'Rui');
INSERT INTO gaveta VALUES
 (1, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+1 minutes'), 'Troco', 'Ana'),
 (2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+3 minutes'), 'Venda', 'Rui');
INSERT INTO marcacoes VALUES
 (1, 'Ana', 'Entrada', strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '-1 days', '+9 hours')),
 (2, 'Rui', 'Entrada', strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '+1 minutes'));
