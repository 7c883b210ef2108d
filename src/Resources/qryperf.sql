@info = Default scripts file of ${{_program}}: edit it to hold your own scripts and DSNs.

@defaultDsn = sqlite
@defaultScript = hello

@sqlite.dsn =
Driver=SQLite3
Database=:memory:

@hello = SELECT 'hello' AS greeting, 1 AS n
@hello.info = One row of constants.

@numbers = WITH RECURSIVE t(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM t WHERE i < 1000)
SELECT i, i * i AS square FROM t
@numbers.info = A thousand generated rows.
