-- The plug-in's own tables and procedures. A procedure is a view of its name whose INSTEAD OF INSERT trigger
-- does the work.
create table AbhIntegrationSettings (SettingID text primary key, RoutingWayTypeID int, Submit_Srv_Flg bit not null default 0, Retrieve_Srv_Flg bit not null default 0);
insert into AbhIntegrationSettings (SettingID) values ('Integration.Security.Submit'), ('Integration.Security.Retrieval');

create table abhSignSetting (Company text primary key, URLServer text, [user] text, id text, [key] text, password text);
create table ConfAbhSignReport (ID integer primary key, ReportName text, Descrip text, [default] bit not null default 0);
create table ConfAbhSignDoc (ID integer primary key, Entity text, Report text not null default '', [default] bit not null default 0, PublicRequest bit not null default 0,
                             IdRequestRef text, IdDocumentRef text, Location text, Reason text, description text, Doc int not null default 0, Process text);
create table ConfAbhSignAttachDocERP (ID integer primary key, Entity text, [Select] text, Item text, [default] bit not null default 0);

create table AbhSign (id text primary key, description text, plugin text, uidRecord text, objWhere text, status text, Report text, Doc int,
                      StatusNum text, DocGuid text, dateSign datetime);

create view AbhSignInsert as select id, description, plugin, uidRecord, objWhere, status, Report, Doc, StatusNum from AbhSign;
create trigger AbhSignInsertDo instead of insert on AbhSignInsert
begin
    insert into AbhSign (id, description, plugin, uidRecord, objWhere, status, Report, Doc, StatusNum)
    values (new.id, new.description, new.plugin, new.uidRecord, new.objWhere, new.status, new.Report, new.Doc, new.StatusNum);
end;

-- The requests not signed yet.
create view AbhSignSelect as select id, id as uidAbhSign, plugin, uidRecord, objWhere, Report, Doc from AbhSign where dateSign is null;

create view AbhSignUpdate as select id, status, DocGuid, dateSign from AbhSign;
create trigger AbhSignUpdateDo instead of insert on AbhSignUpdate
begin
    update AbhSign set status = new.status, DocGuid = new.DocGuid, dateSign = new.dateSign where id = new.id;
end;
