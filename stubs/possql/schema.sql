-- The POS tables that the program reads and writes, for the stand-in of the POS's SQL Server
-- (stubs/possql/SqlClient.cs): products (goods), suppliers (supplier) and the hand-terminal inbox
-- (purhht) that the POS turns into purchase slips. Column names are the ones the program's SQL uses.
create table goods (
    goods_code integer primary key, goods_bcode text, goods_name text,
    goods_bprice real, goods_sprice real, goods_sup integer, goods_status integer,
    goods_purdate text, goods_stype integer, goods_sspec text, goods_tax integer,
    goods_rdate text, goods_edate text);
create table supplier (sup_code integer primary key, sup_bzname text, sup_bzno text);
create table purhht (
    pht_seq integer primary key, pht_inout text, pht_supplier integer, pht_barcode text,
    pht_qty integer, pht_bprice real, pht_sprice integer, pht_date text, pht_site integer,
    pht_unitinqty integer, pht_unitname text, pht_day integer, pht_time integer,
    pht_send text, pht_emp integer, pht_headsheet text);
