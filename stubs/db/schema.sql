-- Stand-in for the product's SQL Server database, on PostgreSQL: the tables and columns that the
-- back end's SQL reads, the access-point grants and dbo.udf_AuthorizeUserAccessPoint, and the
-- product rates that the stand-in API's product cache reads. Loading it again starts afresh.
DROP SCHEMA IF EXISTS dbo CASCADE;
DROP TABLE IF EXISTS PSM_USER_ACCESSPOINT, PSM_ORGUNIT_MEMBER, APP_ORGANIZATION, PSM_USER_PASSWORD, PSM_USER, PRODUCT_PRICING;

CREATE TABLE PSM_USER (
    USER_ID varchar(60) PRIMARY KEY,
    LANGUAGE_CODE varchar(10),
    ACCOUNT_EXPIRATION_DATE timestamp,
    ACTIVE_FLAG varchar(1) NOT NULL,
    SUPER_USER_FLAG varchar(1) NOT NULL,
    LOCKED_FLAG varchar(1) NOT NULL
);

CREATE TABLE PSM_USER_PASSWORD (
    USER_ID varchar(60) PRIMARY KEY REFERENCES PSM_USER,
    PASSWORD bytea NOT NULL
);

CREATE TABLE APP_ORGANIZATION (
    ORG_ID varchar(24) PRIMARY KEY,
    CURRENCY_CODE varchar(3)
);

CREATE TABLE PSM_ORGUNIT_MEMBER (
    USER_ID varchar(60) REFERENCES PSM_USER,
    ORG_ID varchar(24) REFERENCES APP_ORGANIZATION,
    ORG_UNIT_ID varchar(24),
    DEFAULT_FLAG varchar(1) NOT NULL,
    PRIMARY KEY (USER_ID, ORG_ID, ORG_UNIT_ID)
);

-- access point granted to a user, in one org / org unit or (null) in all
CREATE TABLE PSM_USER_ACCESSPOINT (
    ACCESS_POINT_CODE varchar(60) NOT NULL,
    USER_ID varchar(60) NOT NULL REFERENCES PSM_USER,
    ORG_ID varchar(24),
    ORG_UNIT_ID varchar(24)
);

CREATE SCHEMA dbo;

-- user ids compare without case, as under SQL Server's default collation
CREATE FUNCTION dbo.udf_AuthorizeUserAccessPoint(p_access_point_code text, p_user_id text, p_org_id text, p_org_unit_id text)
RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT EXISTS (
        SELECT 1 FROM PSM_USER_ACCESSPOINT grant_row
        WHERE grant_row.ACCESS_POINT_CODE = p_access_point_code
          AND lower(grant_row.USER_ID) = lower(p_user_id)
          AND (grant_row.ORG_ID IS NULL OR grant_row.ORG_ID = p_org_id)
          AND (grant_row.ORG_UNIT_ID IS NULL OR grant_row.ORG_UNIT_ID = p_org_unit_id))
$$;

CREATE TABLE PRODUCT_PRICING (
    PRODUCT_ID varchar(24) NOT NULL,
    RATE_STRUCTURE varchar(24) NOT NULL,
    RATE_CODE varchar(24) NOT NULL,
    PRICE numeric(12, 2) NOT NULL,
    DEFAULT_RATE_WEB_FLAG varchar(1) NOT NULL,
    RATE_CODE_SORT_ORDER integer NOT NULL,
    NO_OF_UNITS integer,
    PRORATE_AMOUNT_FLAG varchar(1) NOT NULL,
    PRIMARY KEY (PRODUCT_ID, RATE_STRUCTURE, RATE_CODE)
);
