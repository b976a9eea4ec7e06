-- CampaignEditor schema (PostgreSQL). The repositories of the Database library read and write these tables.

CREATE TABLE users (
    usrid serial PRIMARY KEY,
    usrname text NOT NULL UNIQUE,
    usrpass text NOT NULL,
    usrlevel integer NOT NULL DEFAULT 2
);
