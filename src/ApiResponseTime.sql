CREATE TABLE ApiResponseTime (
    Api varchar(64) NOT NULL,
    ResponseTime bigint NOT NULL,
    Hostname varchar(64) NOT NULL
);
