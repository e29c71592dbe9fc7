-- Stand-in for the ERP host's database: the schemas y42, std and mpm with just the tables and
-- columns that the connector and the y42Tools stand-in use. Load it into an empty database.
create schema y42;
create schema std;
create schema mpm;

create function y42.utc_now() returns timestamp language sql as $$ select (now() at time zone 'utc')::timestamp $$;

create table y42.optionen (
  id bigserial primary key,
  schluessel text not null,
  parameter text not null default '',
  wert text,
  id_benutzer integer not null default 0,
  id_computer integer not null default 0,
  unique (schluessel, parameter, id_benutzer, id_computer)
);

create table y42.tempdaten (
  id bigserial primary key,
  schluessel text not null,
  parameter text not null default '',
  wert text,
  id_benutzer integer not null default 0,
  id_computer integer not null default 0,
  gueltig_bis timestamp not null,
  unique (schluessel, parameter, id_benutzer, id_computer)
);

create table y42.gruppen (
  id serial primary key,
  name text not null,
  kurzname text unique
);
insert into y42.gruppen (name, kurzname) values ('Administratoren', 'ad');

create table y42.nachrichten (
  id bigserial primary key,
  id_gruppe integer not null references y42.gruppen (id),
  absender text,
  betreff text,
  text text,
  erstellt_am timestamp not null default y42.utc_now()
);

create table std.artikel (
  id bigserial primary key,
  artikelnummer text,
  gtin text,
  bezeichnung text,
  zusatz text,
  stand_daten timestamp not null default y42.utc_now()
);

create table std.lager (
  id bigserial primary key,
  name text,
  bemerkung text,
  import_kennung text,
  import_id text,
  hat_automatik integer not null default 0,
  script text
);

create table std.preislisten (like std.lager including all);

create table std.lagerbestaende (
  id_lager bigint not null references std.lager (id) on delete cascade,
  id_artikel bigint not null references std.artikel (id) on delete cascade,
  bestand numeric not null default 0,
  primary key (id_lager, id_artikel)
);

create table std.artikelpreise (
  id bigserial primary key,
  id_preisliste bigint not null references std.preislisten (id) on delete cascade,
  id_artikel bigint not null references std.artikel (id) on delete cascade,
  ab_menge numeric not null default 1,
  preis numeric not null
);

create table std.marktplaetze (
  id bigserial primary key,
  name text,
  bemerkung text,
  import_kennung text,
  import_id text,
  id_lager bigint not null default 0,
  id_preisliste bigint not null default 0,
  lager_bezeichnung text,
  preisliste_bezeichnung text
);

create table std.bestellungen (
  id bigserial primary key,
  id_marktplatz bigint,
  import_kennung text,
  import_id text,
  bestelldatum timestamp,
  name text,
  name2 text,
  strasse text,
  plz text,
  ort text,
  land text,
  email text,
  versandkosten numeric not null default 0
);

create table std.bestellpositionen (
  id bigserial primary key,
  id_bestellung bigint not null references std.bestellungen (id) on delete cascade,
  import_id text,
  id_artikel bigint references std.artikel (id) on delete set null,
  artikelnummer text,
  text text,
  menge numeric not null,
  preis numeric not null
);

-- As the host does for each new marketplace: its matching and temp tables, named by the id in
-- five digits.
create function mpm.lege_marktplatz_tabellen_an() returns trigger language plpgsql as $$
declare
  nr text := lpad(new.id::text, 5, '0');
begin
  execute format('create table mpm.marktplaetze_matching_%s (
    id bigserial primary key,
    id_marktplatz bigint not null,
    yanis42_typ text not null,
    yanis42_id bigint not null,
    yanis42_stand timestamp,
    marktplatz_id text,
    im_marktplatz integer not null default 0,
    zusatzinfo_1 text,
    zusatzinfo_2 text,
    fehler_anz integer not null default 0,
    fehler_am timestamp)', nr);
  execute format('create table mpm.marktplaetze_temp_%s (
    id_matching bigint,
    yanis42_id bigint,
    artikel_existiert integer not null default 0)', nr);
  return new;
end $$;

create trigger marktplaetze_tabellen after insert on std.marktplaetze
  for each row execute function mpm.lege_marktplatz_tabellen_an();
