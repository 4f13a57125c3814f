create table People (Id int primary key, Name nvarchar(50));
insert into People (Id, Name) values (1, 'Carol'), (2, 'Alice'), (3, 'Eve'), (4, 'Bob'), (5, 'Dave');
