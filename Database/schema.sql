-- CampaignEditor schema (PostgreSQL). The repositories of the Database library read and write these tables.

CREATE TABLE users (
    usrid serial PRIMARY KEY,
    usrname text NOT NULL UNIQUE,
    usrpass text NOT NULL,
    usrlevel integer NOT NULL DEFAULT 2
);

CREATE TABLE client (
    clid serial PRIMARY KEY,
    clname text NOT NULL
);

CREATE TABLE userclients (
    usrid integer NOT NULL REFERENCES users(usrid) ON DELETE CASCADE,
    cliid integer NOT NULL REFERENCES client(clid) ON DELETE CASCADE,
    usrlevel integer NOT NULL DEFAULT 2,       -- 0 client administrator, 1 read/write, else read only
    PRIMARY KEY (usrid, cliid)
);

CREATE TABLE campaign (
    cmpid serial PRIMARY KEY,
    clid integer NOT NULL REFERENCES client(clid),
    cmpname text NOT NULL,
    cmpsdate text NOT NULL,                    -- yyyyMMdd
    cmpedate text NOT NULL,                    -- yyyyMMdd
    tv boolean NOT NULL DEFAULT true,
    active boolean NOT NULL DEFAULT false,
    cancelled boolean NOT NULL DEFAULT false
);

CREATE TABLE usr_cmp_permissions (
    usrid integer NOT NULL REFERENCES users(usrid) ON DELETE CASCADE,
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    PRIMARY KEY (usrid, cmpid)
);

CREATE TABLE usersession (
    usrid integer NOT NULL REFERENCES users(usrid) ON DELETE CASCADE,
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    PRIMARY KEY (usrid, cmpid)
);

CREATE TABLE cmpversions (
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    version integer NOT NULL,
    isapproved boolean NOT NULL DEFAULT false,
    issent boolean NOT NULL DEFAULT false,
    notes text NOT NULL DEFAULT '',
    recalculateseasonality boolean NOT NULL DEFAULT true,
    PRIMARY KEY (cmpid, version)
);

CREATE TABLE channel (
    chid serial PRIMARY KEY,
    chname text NOT NULL,
    chrdsid integer NOT NULL UNIQUE,
    active boolean NOT NULL DEFAULT true
);

CREATE TABLE channelgroup (
    chgrid serial PRIMARY KEY,
    chgrname text NOT NULL,
    isnational boolean NOT NULL DEFAULT false,
    priority integer NOT NULL DEFAULT 0
);

CREATE TABLE channelgroupchannel (
    chgrid integer NOT NULL REFERENCES channelgroup(chgrid) ON DELETE CASCADE,
    chid integer NOT NULL REFERENCES channel(chid) ON DELETE CASCADE,
    PRIMARY KEY (chgrid, chid)
);

CREATE TABLE cmpchnconfidence (
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    chid integer NOT NULL REFERENCES channel(chid) ON DELETE CASCADE,
    confidence integer NOT NULL,
    PRIMARY KEY (cmpid, chid)
);

CREATE TABLE lastactivityday (                 -- one row per channel and month
    chrdsid integer NOT NULL,
    date date NOT NULL,
    PRIMARY KEY (chrdsid, date)
);

CREATE TABLE exchangerate (
    fromdate date NOT NULL,
    currencycode text NOT NULL,
    rate numeric NOT NULL,
    PRIMARY KEY (fromdate, currencycode)
);

CREATE TABLE channeltemplate (
    id serial PRIMARY KEY,
    name text NOT NULL,
    templatedate date NOT NULL,
    filename text NOT NULL DEFAULT '',
    filedata bytea NOT NULL DEFAULT ''::bytea,
    templatetype text NOT NULL DEFAULT 'month' -- 'month' or 'week'
);

CREATE TABLE templategroup (
    id serial PRIMARY KEY,
    templateid integer NOT NULL REFERENCES channeltemplate(id) ON DELETE CASCADE,
    chid integer NOT NULL REFERENCES channel(chid) ON DELETE CASCADE
);

CREATE TABLE target (
    targid serial PRIMARY KEY,
    targname text NOT NULL,
    targown integer NOT NULL DEFAULT 0,        -- 0 global, else the owning client's clid
    targdesc text NOT NULL DEFAULT '',
    targdefi text NOT NULL DEFAULT '',
    targdefp text NOT NULL DEFAULT '',
    tv boolean NOT NULL DEFAULT true
);

CREATE TABLE spot (
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    spotcode text NOT NULL,                    -- one letter
    spotname text NOT NULL,
    spotlength integer NOT NULL,
    ignore boolean NOT NULL DEFAULT false,
    PRIMARY KEY (cmpid, spotcode)
);

CREATE TABLE daypart (
    dpid serial PRIMARY KEY,
    clid integer NOT NULL,
    name text NOT NULL,
    days text NOT NULL DEFAULT '1234567',
    tv boolean NOT NULL DEFAULT true
);

CREATE TABLE dptime (
    dptimeid serial PRIMARY KEY,
    dpid integer NOT NULL REFERENCES daypart(dpid) ON DELETE CASCADE,
    stime text NOT NULL,                       -- HH:mm
    etime text NOT NULL
);

CREATE TABLE goals (
    cmpid integer PRIMARY KEY REFERENCES campaign(cmpid) ON DELETE CASCADE,
    grp numeric NOT NULL DEFAULT 0,
    ins integer NOT NULL DEFAULT 0,
    budget numeric NOT NULL DEFAULT 0
);

CREATE TABLE brand (
    brbrand serial PRIMARY KEY,
    brand text NOT NULL
);

CREATE TABLE cmpbrand (
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    brbrand integer NOT NULL REFERENCES brand(brbrand),
    PRIMARY KEY (cmpid, brbrand)
);

CREATE TABLE pricelist (
    plid serial PRIMARY KEY,
    plname text NOT NULL DEFAULT ''
);

CREATE TABLE cppvalues (
    id serial PRIMARY KEY,
    plid integer NOT NULL REFERENCES pricelist(plid) ON DELETE CASCADE,
    stime text NOT NULL DEFAULT '',
    etime text NOT NULL DEFAULT '',
    days text NOT NULL DEFAULT '1234567',
    cpp numeric NOT NULL DEFAULT 0
);

CREATE TABLE mediaplan (
    xmpid serial PRIMARY KEY,
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    version integer NOT NULL DEFAULT 1,
    chid integer NOT NULL REFERENCES channel(chid),
    name text NOT NULL,
    position text NOT NULL DEFAULT '',
    blocktime text,                            -- HH:mm
    amrp1 numeric NOT NULL DEFAULT 0,
    amrp2 numeric NOT NULL DEFAULT 0,
    amrp3 numeric NOT NULL DEFAULT 0,
    amrpsale numeric NOT NULL DEFAULT 0,
    affinity numeric NOT NULL DEFAULT 0,
    price numeric NOT NULL DEFAULT 0,
    pricepersecond numeric NOT NULL DEFAULT 0,
    insertations integer NOT NULL DEFAULT 0,
    amrconfidence integer NOT NULL DEFAULT 0,
    coefa numeric NOT NULL DEFAULT 1,
    coefb numeric NOT NULL DEFAULT 1
);

CREATE TABLE mediaplanterm (
    xmptermid serial PRIMARY KEY,
    xmpid integer NOT NULL REFERENCES mediaplan(xmpid) ON DELETE CASCADE,
    date date NOT NULL,
    spotcode text,                             -- one letter per placed spot
    UNIQUE (xmpid, date)
);

CREATE TABLE mediaplanrealized (
    id serial PRIMARY KEY,
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    chid integer,                              -- the channel's chrdsid
    date date NOT NULL,
    name text,                                 -- the program
    stime text,                                -- HH:mm
    spotcode text,
    status integer NOT NULL,                   -- ValidationLegend status
    amrp1 numeric NOT NULL DEFAULT 0,
    amrp2 numeric NOT NULL DEFAULT 0,
    amrp3 numeric NOT NULL DEFAULT 0,
    amrpsale numeric NOT NULL DEFAULT 0,
    price numeric NOT NULL DEFAULT 0
);

-- The campaign's targets, primary first (priority 1, 2, 3): they give Amrp1, Amrp2 and Amrp3 their meaning.
CREATE TABLE targetcmp (
    cmpid integer NOT NULL REFERENCES campaign(cmpid) ON DELETE CASCADE,
    targid integer NOT NULL REFERENCES target(targid),
    priority integer NOT NULL,
    PRIMARY KEY (cmpid, targid)
);

-- The date ranges a price list holds (the CPP values window).
CREATE TABLE pricelistperiod (
    plid integer NOT NULL REFERENCES pricelist(plid) ON DELETE CASCADE,
    fromdate date NOT NULL,
    todate date NOT NULL
);
