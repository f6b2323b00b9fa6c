-- Tables read by `welsato secret-storage validate|backfill` (PostgreSQL).
-- Load with: psql "<connection>" -f src/Data/Sql/schema.sql
-- Other business columns may exist; the CLI reads only these.

CREATE TABLE IF NOT EXISTS workspaces (
    id     uuid PRIMARY KEY,
    secret text NULL
);

CREATE TABLE IF NOT EXISTS integrations (
    id           uuid PRIMARY KEY,
    workspace_id uuid NOT NULL REFERENCES workspaces (id),
    secret       text NULL
);

CREATE TABLE IF NOT EXISTS settings (
    id           uuid PRIMARY KEY,
    workspace_id uuid NOT NULL REFERENCES workspaces (id),
    value        text NULL,
    is_secret    boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS access_tokens (
    id           uuid PRIMARY KEY,
    workspace_id uuid NOT NULL,
    token_hash   text NULL
);

CREATE TABLE IF NOT EXISTS invites (
    id           uuid PRIMARY KEY,
    workspace_id uuid NOT NULL,
    token_hash   text NULL
);

-- One data key per workspace, wrapped with AES-256-GCM under the master key:
-- nonce (12 bytes) | ciphertext (32 bytes) | tag (16 bytes).
CREATE TABLE IF NOT EXISTS secret_keys (
    workspace_id uuid PRIMARY KEY REFERENCES workspaces (id),
    wrapped_key  bytea NOT NULL,
    created_at   timestamptz NOT NULL
);
