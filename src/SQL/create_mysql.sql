create table app_counters (
    part bigint not null,
    counter_type int not null,
    counter_value bigint not null,
    unique (part, counter_type)
);

create table partitions (
    id bigint auto_increment primary key,
    name varchar(255),
    prefix_url varchar(255),
    active tinyint(1),
    last_update_string varchar(255),
    settings_data text
);

create table agent (
    id bigint auto_increment primary key,
    user_login varchar(255),
    user_pass varchar(255),
    ext_id varchar(255),
    part bigint,
    tag_data text
);

create table client (
    id bigint auto_increment primary key,
    name varchar(255),
    address varchar(255),
    category_id varchar(255),
    price_id varchar(255),
    payment_id varchar(255),
    comment text,
    contact varchar(255),
    phone varchar(255),
    gps_lat varchar(255),
    gps_lon varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table client_category (
    id bigint auto_increment primary key,
    name varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table client_agent (
    id bigint auto_increment primary key,
    client_id varchar(255),
    agent_id varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table debt (
    id bigint auto_increment primary key,
    client_id varchar(255),
    doc_number varchar(255),
    doc_date datetime,
    doc_name varchar(255),
    doc_sum decimal(18,4),
    debt_sum decimal(18,4),
    paid_sum decimal(18,4),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table payment_type (
    id bigint auto_increment primary key,
    name varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table price_type (
    id bigint auto_increment primary key,
    name varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table product (
    id bigint auto_increment primary key,
    name varchar(255),
    base_unit_id varchar(255),
    category_id varchar(255),
    main_unit_id varchar(255),
    sort bigint,
    sku varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table product_category (
    id bigint auto_increment primary key,
    name varchar(255),
    parent_id varchar(255),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table product_price (
    id bigint auto_increment primary key,
    price_id varchar(255),
    product_id varchar(255),
    price decimal(18,4),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table product_unit (
    id bigint auto_increment primary key,
    name varchar(255),
    unit_id varchar(255),
    product_id varchar(255),
    coefficient decimal(18,4),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table route (
    id bigint auto_increment primary key,
    client_id varchar(255),
    agent_id varchar(255),
    visit_date datetime,
    sort int,
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table stock (
    id bigint auto_increment primary key,
    stock_qty decimal(18,4),
    part bigint,
    ext_id varchar(255),
    tag_data text,
    revision bigint,
    deleted tinyint(1)
);

create table doc_visit (
    id bigint auto_increment primary key,
    doc_number varchar(255),
    doc_date datetime,
    client_id varchar(255),
    comment text,
    gps_lat varchar(255),
    gps_lon varchar(255),
    gps_sat int,
    gps_time datetime,
    agent_id varchar(255),
    doc_import_date datetime,
    doc_export tinyint(1),
    doc_export_date datetime,
    part bigint
);

create table doc_visit_prod (
    id bigint auto_increment primary key,
    doc_id bigint,
    product_id varchar(255),
    qty decimal(18,4),
    qty_display decimal(18,4),
    part bigint,
    unit_id varchar(255),
    unit_name varchar(255),
    coefficient decimal(18,4),
    base_unit_name varchar(255)
);

create table doc_visit_payments (
    id bigint auto_increment primary key,
    doc_id bigint,
    doc_number varchar(255),
    doc_date datetime,
    doc_sum decimal(18,4),
    part bigint
);

create table doc_order (
    id bigint auto_increment primary key,
    doc_number varchar(255),
    doc_date datetime,
    doc_delivery datetime,
    client_id varchar(255),
    price_id varchar(255),
    payment_id varchar(255),
    comment text,
    agent_id varchar(255),
    doc_import_date datetime,
    doc_export tinyint(1),
    doc_export_date datetime,
    doc_sum decimal(18,4),
    visit varchar(255),
    part bigint,
    main_warehouse tinyint(1),
    call_phone tinyint(1),
    return_status tinyint(1)
);

create table doc_order_items (
    id bigint auto_increment primary key,
    doc_id bigint,
    product_id varchar(255),
    qty decimal(18,4),
    qty_display decimal(18,4),
    price decimal(18,4),
    row_sum decimal(18,4),
    part bigint,
    unit_id varchar(255),
    unit_name varchar(255),
    coefficient decimal(18,4),
    base_unit_name varchar(255),
    discount int,
    is_markup tinyint(1)
);

create table doc_order_return (
    id bigint auto_increment primary key,
    doc_id bigint,
    product_id varchar(255),
    qty decimal(18,4),
    qty_display decimal(18,4),
    price decimal(18,4),
    row_sum decimal(18,4),
    part bigint,
    unit_id varchar(255),
    unit_name varchar(255),
    coefficient decimal(18,4),
    base_unit_name varchar(255)
);

create table imp_file_hash (
    id bigint auto_increment primary key,
    file_name varchar(255),
    hash varchar(255),
    part bigint
);
