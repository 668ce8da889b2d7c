CREATE TABLE "{schema}"."{table}" (
    id                    uuid PRIMARY KEY,
    created_at            timestamptz NOT NULL,
    modified_at           timestamptz,
    job_key               text,
    job_type              text NOT NULL,
    job_data              jsonb NOT NULL,
    processing_status     smallint NOT NULL,
    processed_at          timestamptz,
    process_error_message varchar(2000),
    execute_counter       integer NOT NULL,
    partition_key         text
);

CREATE TABLE "{schema}"."queue_job_status" (
    id            uuid PRIMARY KEY,
    job_type      text NOT NULL,
    status        smallint NOT NULL,
    stage         text,
    progress      smallint,
    result_ref    varchar(500),
    error_message varchar(2000),
    partition_key text,
    company_id    uuid,
    owner_user_id uuid,
    created_at    timestamptz NOT NULL,
    updated_at    timestamptz NOT NULL
);
