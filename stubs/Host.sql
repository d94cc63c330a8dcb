-- Host stand-in: the host's own tables that the plug-in reads and writes. A company turns signing on for an
-- entity with a bit column of the entity's name (alter table companies add column <entity> bit).
create table companies (Company text primary key);
create table customparameters (customparameter text primary key, value text);
create table document (DocGuid text primary key, EntityObject text, Data text, Descrip text, Category text, Entity text, SelectType int not null default 0);
create table storeddocument (DocumentGuid text primary key, Path text);
create table documentcategories (categoryId integer primary key, category text, Entity text);
create table HTMLAttachments (AttachmentID integer primary key, Data text, Path text, Category text, OriginalAttachment text, [default] bit not null default 0);
