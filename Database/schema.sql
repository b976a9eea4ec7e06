-- CampaignEditor schema (PostgreSQL). The repositories of the Database library read and write these tables.

CREATE TABLE users (
    usrid serial PRIMARY KEY,
    usrname text NOT NULL UNIQUE,
    usrpass text NOT NULL,
    usrlevel integer NOT NULL DEFAULT 2
);

-- The campaign's targets, primary first (priority 1, 2, 3): they give Amrp1, Amrp2 and Amrp3 their meaning.
CREATE TABLE targetcmp (
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    targid integer NOT NULL REFERENCES target(targid),
    priority integer NOT NULL,
    PRIMARY KEY (cmpid, targid)
);
