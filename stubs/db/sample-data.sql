-- Sample rows for a try. Every user's password is "secret", stored as the stand-in API hashes it:
-- SHA-256 of the UTF-8 text user id + password.
INSERT INTO PSM_USER VALUES
    ('alice', 'ENG', NULL, 'Y', 'N', 'N'),  -- active, granted CUS_READ
    ('bob',   'ENG', NULL, 'Y', 'N', 'N'),  -- active, no grant
    ('carol', 'ENG', NULL, 'Y', 'N', 'Y');  -- locked

INSERT INTO PSM_USER_PASSWORD SELECT USER_ID, sha256(convert_to(USER_ID || 'secret', 'UTF8')) FROM PSM_USER;

INSERT INTO APP_ORGANIZATION VALUES ('MILEREL', 'USD');

INSERT INTO PSM_ORGUNIT_MEMBER VALUES
    ('alice', 'MILEREL', 'HQ', 'Y'),
    ('bob',   'MILEREL', 'HQ', 'Y'),
    ('carol', 'MILEREL', 'HQ', 'Y');

INSERT INTO PSM_USER_ACCESSPOINT VALUES ('CUS_READ', 'alice', 'MILEREL', 'HQ');

INSERT INTO PRODUCT_PRICING VALUES
    ('BOOK100', 'LIST',   'STD',   50.00, 'Y', 1, NULL, 'N'),
    ('BOOK100', 'LIST',   'RUSH',  65.00, 'N', 2, NULL, 'N'),
    ('BOOK100', 'MEMBER', 'STD',   40.00, 'N', 1, NULL, 'N'),
    ('CONF200', 'LIST',   'EARLY', 300.00, 'N', 1, NULL, 'N'),
    ('CONF200', 'LIST',   'STD',   350.00, 'Y', 2, NULL, 'N'),
    ('CONF200', 'MEMBER', 'STD',   250.00, 'N', 1, NULL, 'N'),
    ('SUB300',  'LIST',   '1YR',   120.00, 'Y', 1, 12, 'Y'),
    ('SUB300',  'LIST',   '2YR',   220.00, 'N', 2, 24, 'Y');
