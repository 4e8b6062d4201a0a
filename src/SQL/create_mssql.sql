create table app_counters (
    part bigint not null,
    counter_type int not null,
    counter_value bigint not null,
    unique (part, counter_type)
);
GO

create table partitions (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    prefix_url nvarchar(255),
    active bit,
    last_update_string nvarchar(255),
    settings_data nvarchar(max)
);
GO

create table agent (
    id bigint identity(1,1) primary key,
    user_login nvarchar(255),
    user_pass nvarchar(255),
    ext_id nvarchar(255),
    part bigint,
    tag_data nvarchar(max)
);
GO

create table client (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    address nvarchar(255),
    category_id nvarchar(255),
    price_id nvarchar(255),
    payment_id nvarchar(255),
    comment nvarchar(max),
    contact nvarchar(255),
    phone nvarchar(255),
    gps_lat nvarchar(255),
    gps_lon nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table client_category (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table client_agent (
    id bigint identity(1,1) primary key,
    client_id nvarchar(255),
    agent_id nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table debt (
    id bigint identity(1,1) primary key,
    client_id nvarchar(255),
    doc_number nvarchar(255),
    doc_date datetime,
    doc_name nvarchar(255),
    doc_sum decimal(18,4),
    debt_sum decimal(18,4),
    paid_sum decimal(18,4),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table payment_type (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table price_type (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table product (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    base_unit_id nvarchar(255),
    category_id nvarchar(255),
    main_unit_id nvarchar(255),
    sort bigint,
    sku nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table product_category (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    parent_id nvarchar(255),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table product_price (
    id bigint identity(1,1) primary key,
    price_id nvarchar(255),
    product_id nvarchar(255),
    price decimal(18,4),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table product_unit (
    id bigint identity(1,1) primary key,
    name nvarchar(255),
    unit_id nvarchar(255),
    product_id nvarchar(255),
    coefficient decimal(18,4),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table route (
    id bigint identity(1,1) primary key,
    client_id nvarchar(255),
    agent_id nvarchar(255),
    visit_date datetime,
    sort int,
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table stock (
    id bigint identity(1,1) primary key,
    stock_qty decimal(18,4),
    part bigint,
    ext_id nvarchar(255),
    tag_data nvarchar(max),
    revision bigint,
    deleted bit
);
GO

create table doc_visit (
    id bigint identity(1,1) primary key,
    doc_number nvarchar(255),
    doc_date datetime,
    client_id nvarchar(255),
    comment nvarchar(max),
    gps_lat nvarchar(255),
    gps_lon nvarchar(255),
    gps_sat int,
    gps_time datetime,
    agent_id nvarchar(255),
    doc_import_date datetime,
    doc_export bit,
    doc_export_date datetime,
    part bigint
);
GO

create table doc_visit_prod (
    id bigint identity(1,1) primary key,
    doc_id bigint,
    product_id nvarchar(255),
    qty decimal(18,4),
    qty_display decimal(18,4),
    part bigint,
    unit_id nvarchar(255),
    unit_name nvarchar(255),
    coefficient decimal(18,4),
    base_unit_name nvarchar(255)
);
GO

create table doc_visit_payments (
    id bigint identity(1,1) primary key,
    doc_id bigint,
    doc_number nvarchar(255),
    doc_date datetime,
    doc_sum decimal(18,4),
    part bigint
);
GO

create table doc_order (
    id bigint identity(1,1) primary key,
    doc_number nvarchar(255),
    doc_date datetime,
    doc_delivery datetime,
    client_id nvarchar(255),
    price_id nvarchar(255),
    payment_id nvarchar(255),
    comment nvarchar(max),
    agent_id nvarchar(255),
    doc_import_date datetime,
    doc_export bit,
    doc_export_date datetime,
    doc_sum decimal(18,4),
    visit nvarchar(255),
    part bigint,
    main_warehouse bit,
    call_phone bit,
    return_status bit
);
GO

create table doc_order_items (
    id bigint identity(1,1) primary key,
    doc_id bigint,
    product_id nvarchar(255),
    qty decimal(18,4),
    qty_display decimal(18,4),
    price decimal(18,4),
    row_sum decimal(18,4),
    part bigint,
    unit_id nvarchar(255),
    unit_name nvarchar(255),
    coefficient decimal(18,4),
    base_unit_name nvarchar(255),
    discount int,
    is_markup bit
);
GO

create table doc_order_return (
    id bigint identity(1,1) primary key,
    doc_id bigint,
    product_id nvarchar(255),
    qty decimal(18,4),
    qty_display decimal(18,4),
    price decimal(18,4),
    row_sum decimal(18,4),
    part bigint,
    unit_id nvarchar(255),
    unit_name nvarchar(255),
    coefficient decimal(18,4),
    base_unit_name nvarchar(255)
);
GO

create table imp_file_hash (
    id bigint identity(1,1) primary key,
    file_name nvarchar(255),
    hash nvarchar(255),
    part bigint
);
GO
