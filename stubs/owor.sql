-- Work orders (production orders) of the DI API stand-in's company database, in PostgreSQL.
-- "Status": P planned, R released, L closed, C cancelled.
CREATE TABLE "OWOR"
(
    "DocEntry" integer PRIMARY KEY,
    "DocNum" integer NOT NULL UNIQUE,
    "Status" char(1) NOT NULL DEFAULT 'P'
);
