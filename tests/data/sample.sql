-- Sample data for MysqlChart's tests and the README's try-it: a login of its own (root logs in
-- through the socket only) and database mysqlchart_demo.
CREATE DATABASE IF NOT EXISTS mysqlchart_demo CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'chart'@'localhost' IDENTIFIED BY 'chart123';
CREATE USER IF NOT EXISTS 'chart'@'127.0.0.1' IDENTIFIED BY 'chart123';
GRANT ALL ON mysqlchart_demo.* TO 'chart'@'localhost';
GRANT ALL ON mysqlchart_demo.* TO 'chart'@'127.0.0.1';
USE mysqlchart_demo;

-- 40 readings ten minutes apart; Operator is NULL in rows 4, 11, 18, 25, 32 and 39.
DROP TABLE IF EXISTS mixer_runtime;
CREATE TABLE mixer_runtime (
    Id INT PRIMARY KEY,
    Time DATETIME NOT NULL,
    DataValue DOUBLE NOT NULL,
    Speed INT NOT NULL,
    Operator VARCHAR(20) NULL
);
INSERT INTO mixer_runtime
SELECT seq + 1,
       TIMESTAMP '2026-03-01 08:00:00' + INTERVAL 10 * seq MINUTE,
       ROUND(20 + 5 * SIN(seq / 3) + seq / 4, 2),
       1000 + 50 * (seq MOD 4),
       IF(seq MOD 7 = 3, NULL, ELT(1 + seq MOD 3, 'Li', 'Wang', 'Zhang'))
FROM seq_0_to_39;

-- Three batches of four readings a minute apart, three days between batches; times kept as text.
DROP TABLE IF EXISTS quality_batch;
CREATE TABLE quality_batch (
    BatchTime VARCHAR(19) NOT NULL,
    Grade VARCHAR(10) NOT NULL,
    Score DOUBLE NOT NULL
);
INSERT INTO quality_batch
SELECT DATE_FORMAT(TIMESTAMP '2026-03-01 09:00:00' + INTERVAL seq DIV 4 * 3 DAY + INTERVAL seq MOD 4 MINUTE,
                   '%Y/%m/%d %H:%i:%s'),
       ELT(1 + seq MOD 3, 'A', 'B', 'C'),
       80 + seq
FROM seq_0_to_11;
