-- Schema of the program's history database (PostgreSQL). Run by DatabaseManager at every start:
-- every statement is idempotent.

CREATE TABLE IF NOT EXISTS carrier_data (
    guid            text PRIMARY KEY,
    load_time       timestamp,
    unload_time     timestamp,
    station         text
);

CREATE TABLE IF NOT EXISTS wafer_data (
    guid              text PRIMARY KEY,
    create_time       timestamp,
    delete_time       timestamp,
    station           text,
    slot              integer,
    carrier_data_guid text,
    wafer_id          text,
    create_status     text,
    process_status    text,
    lot_id            text,
    sequence_name     text,
    pj_data_guid      text
);

CREATE TABLE IF NOT EXISTS lot_data (
    guid                 text PRIMARY KEY,
    start_time           timestamp,
    end_time             timestamp,
    carrier_data_guid    text,
    carrier_id           text,
    name                 text,
    input_port           text,
    output_port          text,
    wafer_count          integer,
    complete_wafer_count integer,
    abort_wafer_count    integer
);

CREATE TABLE IF NOT EXISTS lot_wafer_data (
    lot_data_guid   text,
    wafer_data_guid text,
    create_time     timestamp
);

CREATE TABLE IF NOT EXISTS pj_data (
    guid                  text PRIMARY KEY,
    start_time            timestamp,
    end_time              timestamp,
    carrier_data_guid     text,
    cj_guid               text,
    name                  text,
    input_port            text,
    output_port           text,
    wafer_count           integer,
    error_wafer_count     integer,
    processed_wafer_count integer
);

CREATE TABLE IF NOT EXISTS process_data (
    guid               text PRIMARY KEY,
    module_name        text,
    slot               integer,
    wafer_data_guid    text,
    recipe_name        text,
    process_begin_time timestamp,
    process_end_time   timestamp,
    process_status     text,
    recipe_total_time  real
);

CREATE TABLE IF NOT EXISTS recipe_step_data (
    process_data_guid text,
    step_number       integer,
    step_name         text,
    step_begin_time   timestamp,
    step_end_time     timestamp,
    step_time         real
);

CREATE TABLE IF NOT EXISTS step_fdc_data (
    process_data_guid text,
    step_number       integer,
    create_time       timestamp,
    parameter_name    text,
    sample_count      integer,
    min_value         real,
    max_value         real,
    setpoint          real,
    std_value         real,
    mean_value        real
);

-- leak check results of a chamber (newest first by operate_time); leak_rate in mTorr/min
CREATE TABLE IF NOT EXISTS leak_check_data (
    guid            text PRIMARY KEY,
    operate_time    timestamp NOT NULL,
    module_name     text NOT NULL,
    status          text,
    leak_rate       double precision,
    start_pressure  double precision,
    stop_pressure   double precision,
    mode            text,
    leak_check_time integer
);

-- values published for the database (DATA items flagged SaveDB), one row per sampling period
CREATE TABLE IF NOT EXISTS data_collection (
    time timestamp NOT NULL,
    data jsonb
);
CREATE INDEX IF NOT EXISTS data_collection_time_idx ON data_collection (time);
