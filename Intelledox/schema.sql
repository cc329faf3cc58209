-- Tables of the product library, and one default tenant. Load into an empty database with psql -f.
set client_min_messages = warning;

create table if not exists business_unit (
    business_unit_guid uuid primary key,
    identify_business_unit int not null unique,
    name text not null,
    eula text not null default '',
    enforce_eula boolean not null default false,
    saml_enabled boolean not null default false,
    tenant_key bytea not null
);

-- Options by tenant; the all-zero tenant holds the system-wide ones (UsernameText, EnableAuditing, DefaultTenant).
create table if not exists global_options (
    business_unit_guid uuid not null,
    option_code text not null,
    option_value text not null,
    primary key (business_unit_guid, option_code)
);

create table if not exists address_book (
    address_id serial primary key,
    prefix text, first_name text, last_name text, full_name text, email_address text,
    phone_number text, fax_number text, organisation text, title text,
    street_address1 text, street_address2 text, street_suburb text, street_state text, street_postcode text, street_country text,
    postal_address1 text, postal_address2 text, postal_suburb text, postal_state text, postal_postcode text, postal_country text
);

create table if not exists app_user (
    user_id serial primary key,
    user_guid uuid not null unique,
    business_unit_guid uuid not null references business_unit,
    username text not null,
    password_hash text not null default '',
    password_salt text not null default '',
    password_format int not null default 4,
    password_set_utc timestamp,
    change_password boolean not null default false,
    disabled boolean not null default false,
    is_temporary_user boolean not null default false,
    is_guest boolean not null default false,
    access_code text unique,
    locked_until_utc timestamp not null default '2000-01-01',
    invalid_logon_attempts int not null default 0,
    two_factor_secret text not null default '',
    eula_acceptance_utc timestamp,
    selected_theme text, culture text, language text, timezone text,
    win_nt_user boolean not null default false,
    address_id int not null default 0,
    reset_pwd_token text,
    reset_pwd_expiry_utc timestamp
);
create unique index if not exists app_user_name on app_user (business_unit_guid, lower(username));

create table if not exists password_history (
    user_guid uuid not null references app_user (user_guid),
    password_hash text not null,
    date_created_utc timestamp not null
);

create table if not exists custom_field (
    custom_field_id serial primary key,
    business_unit_guid uuid not null,
    location int not null default 0,
    title text not null,
    validation_type int not null default 0
);

create table if not exists address_custom_field (
    address_custom_field_id serial primary key,
    address_id int not null,
    custom_field_id int not null references custom_field,
    value text
);

-- permissions: names of the rights the role grants (PRJ_DESIGN, USR_MANAGE, ...).
create table if not exists role (
    role_guid uuid primary key,
    business_unit_guid uuid not null,
    description text not null,
    permissions text[] not null default '{}'
);

create table if not exists user_role (
    user_guid uuid not null,
    role_guid uuid not null references role,
    primary key (user_guid, role_guid)
);

create table if not exists user_group (
    group_id serial primary key,
    group_guid uuid not null unique,
    business_unit_guid uuid not null,
    name text not null
);

create table if not exists user_group_member (
    group_id int not null references user_group,
    user_guid uuid not null,
    is_default boolean not null default false,
    primary key (group_id, user_guid)
);

create table if not exists user_session (
    session_id text primary key,
    user_guid uuid not null,
    authentication_type text not null,
    claim_types text[] not null,
    claim_values text[] not null,
    claim_value_types text[] not null,
    claim_issuers text[] not null,
    is_persistent boolean not null,
    expires_utc timestamp,
    location text,
    date_created_utc timestamp not null,
    logged_out_utc timestamp
);

create table if not exists answer_file (
    answer_file_id serial primary key,
    answer_file_guid uuid not null unique,
    user_guid uuid not null,
    project_group_guid uuid not null,
    in_progress boolean not null default true
);

create table if not exists workflow_task (
    task_list_state_guid uuid primary key,
    assigned_user_guid uuid not null,
    project_group_guid uuid not null,
    is_complete boolean not null default false
);

create table if not exists skin (
    business_unit_guid uuid primary key,
    site_title text
);

create table if not exists user_profile_mapping (
    business_unit_guid uuid not null,
    field_from text not null,
    field_to text not null,
    custom_field_id int
);

create table if not exists binary_data (
    id text primary key,
    data bytea not null,
    extension text
);

create table if not exists event_log (
    id serial primary key,
    date_created_utc timestamp not null,
    level text not null,
    message text
);

create table if not exists audit_log (
    audit_log_id serial primary key,
    date_created_utc timestamp not null,
    ip_address text,
    user_guid uuid,
    user_name text,
    message text,
    extra_details text
);

insert into business_unit (business_unit_guid, identify_business_unit, name, tenant_key)
values ('9f3c2a4e-5b1d-4c7e-8a60-1d2b3c4d5e6f', 1, 'Default',
        decode(md5(random()::text) || md5(random()::text), 'hex'))
on conflict do nothing;

insert into global_options (business_unit_guid, option_code, option_value) values
    ('00000000-0000-0000-0000-000000000000', 'DefaultTenant', '9f3c2a4e-5b1d-4c7e-8a60-1d2b3c4d5e6f'),
    ('00000000-0000-0000-0000-000000000000', 'EnableAuditing', 'true')
on conflict do nothing;
