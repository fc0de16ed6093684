/*
 * Supplies catalog SQL for five database providers so callers can read objects, columns and keys
 * the same way whichever engine is behind the connection. For maps a provider string to a
 * subclass, and each subclass returns three query texts whose result columns keep the same order
 * across providers. A caller takes one of those texts for a command, then calls AddSchema on that
 * same command before running it, which binds the one schema parameter each query reads. A null
 * schema is bound as DBNull, so each query falls back to its own default scope. The Oracle variant
 * also switches its command to name binding.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace RunThat.Database;

/// <summary>One SQL variant per provider that returns the same columns across providers,
/// filtered by an @schema parameter (NULL = default scope).</summary>
internal abstract class CatalogQueries
{
    /// <summary>select schema, name, kind where kind is table|view|function|procedure.</summary>
    public abstract string Objects { get; }

    /// <summary>select schema, table, column, type, nullable, identity, ordinal.</summary>
    public abstract string Columns { get; }

    /// <summary>select constraint, kind(p|f), schema, table, column, refSchema, refTable,
    /// refColumn, ordinal.</summary>
    public abstract string Keys { get; }

    /// <summary>
    /// Adds one new parameter on each call, so calling it twice on the same command leaves two
    /// schema parameters.
    /// </summary>
    public virtual void AddSchema(DbCommand command, string? schema)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = "schema";
        parameter.DbType = DbType.String;
        // The cast to object is needed because string and DBNull share no type for the ??
        // operator. DBNull makes the SQL test "@schema is null" true.
        parameter.Value = (object?)schema ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "SqlServer" or an unknown name throws
    /// ArgumentOutOfRangeException carrying the value passed.
    /// </summary>
    public static CatalogQueries For(string provider) => provider switch
    {
        "sqlserver" => new SqlServerCatalog(),
        "postgresql" => new PostgresCatalog(),
        "mysql" => new MySqlCatalog(),
        "sqlite" => new SqliteCatalog(),
        "oracle" => new OracleCatalog(),
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
    };
}

internal sealed class SqlServerCatalog : CatalogQueries
{
    /// <summary>
    /// Object types U, V and P map to table, view and procedure. FN, IF and TF (scalar, inline and
    /// table-valued functions) fall to the else branch as function. is_ms_shipped = 0 drops objects
    /// shipped with the server.
    /// </summary>
    public override string Objects => """
        select s.name, o.name,
               case o.type when 'U' then 'table' when 'V' then 'view' when 'P' then 'procedure' else 'function' end
        from sys.objects o join sys.schemas s on s.schema_id = o.schema_id
        where o.type in ('U','V','P','FN','IF','TF') and o.is_ms_shipped = 0 and (@schema is null or s.name = @schema)
        """;

    /// <summary>
    /// max_length is in bytes, so nvarchar and nchar halve it: a column with max_length 100 is
    /// reported as nvarchar(50), and -1 as nvarchar(max). Decimal and numeric report precision and
    /// scale, as in decimal(18,2).
    /// </summary>
    public override string Columns => """
        select s.name, o.name, c.name,
               case when t.name in ('nvarchar','nchar') then t.name + '(' + case when c.max_length = -1 then 'max' else cast(c.max_length / 2 as varchar(10)) end + ')'
                    when t.name in ('varchar','char','varbinary','binary') then t.name + '(' + case when c.max_length = -1 then 'max' else cast(c.max_length as varchar(10)) end + ')'
                    when t.name in ('decimal','numeric') then t.name + '(' + cast(c.precision as varchar(10)) + ',' + cast(c.scale as varchar(10)) + ')'
                    else t.name end,
               c.is_nullable, c.is_identity, c.column_id
        from sys.columns c
        join sys.objects o on o.object_id = c.object_id
        join sys.schemas s on s.schema_id = o.schema_id
        join sys.types t on t.user_type_id = c.user_type_id
        where o.type in ('U','V') and o.is_ms_shipped = 0 and (@schema is null or s.name = @schema)
        order by s.name, o.name, c.column_id
        """;

    /// <summary>
    /// The primary-key branch casts its three reference columns from null to sysname so both halves
    /// of the union have matching column types. The foreign-key branch gives one row per column
    /// pair, ordered by constraint_column_id, and filters only on the parent table's schema. The
    /// referenced table may therefore sit in another schema.
    /// </summary>
    public override string Keys => """
        select i.name, 'p', s.name, t.name, c.name, cast(null as sysname), cast(null as sysname), cast(null as sysname), cast(ic.key_ordinal as int)
        from sys.indexes i
        join sys.index_columns ic on ic.object_id = i.object_id and ic.index_id = i.index_id
        join sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id
        join sys.tables t on t.object_id = i.object_id
        join sys.schemas s on s.schema_id = t.schema_id
        where i.is_primary_key = 1 and t.is_ms_shipped = 0 and (@schema is null or s.name = @schema)
        union all
        select fk.name, 'f', ps.name, pt.name, pc.name, rs.name, rt.name, rc.name, fkc.constraint_column_id
        from sys.foreign_keys fk
        join sys.foreign_key_columns fkc on fkc.constraint_object_id = fk.object_id
        join sys.tables pt on pt.object_id = fkc.parent_object_id
        join sys.schemas ps on ps.schema_id = pt.schema_id
        join sys.columns pc on pc.object_id = fkc.parent_object_id and pc.column_id = fkc.parent_column_id
        join sys.tables rt on rt.object_id = fkc.referenced_object_id
        join sys.schemas rs on rs.schema_id = rt.schema_id
        join sys.columns rc on rc.object_id = fkc.referenced_object_id and rc.column_id = fkc.referenced_column_id
        where (@schema is null or ps.name = @schema)
        """;
}

internal sealed class PostgresCatalog : CatalogQueries
{
    // User schemas only - skip system schemas
    private const string UserSchemas =
        "n.nspname not in ('pg_catalog','information_schema') and n.nspname not like 'pg\\_%' and (cast(@schema as text) is null or n.nspname = @schema)";

    /// <summary>
    /// The relkinds are ordinary, partitioned, view, materialized view and foreign relations;
    /// materialized views are reported as view. relispartition hides individual partitions, so only
    /// the parent table is listed. Functions owned by an extension (pg_depend deptype 'e') are
    /// skipped, and prokind excludes aggregates and window functions.
    /// </summary>
    public override string Objects => $"""
        select n.nspname, c.relname, case when c.relkind in ('v','m') then 'view' else 'table' end
        from pg_class c join pg_namespace n on n.oid = c.relnamespace
        where c.relkind in ('r','p','v','m','f') and not c.relispartition and {UserSchemas}
        union all
        select n.nspname, p.proname, case p.prokind when 'p' then 'procedure' else 'function' end
        from pg_proc p join pg_namespace n on n.oid = p.pronamespace
        where p.prokind in ('f','p') and {UserSchemas}
          and not exists (select 1 from pg_depend d where d.objid = p.oid and d.deptype = 'e')
        """;

    /// <summary>
    /// attnum &gt; 0 drops system columns, and dropped columns are filtered out. A column counts as
    /// identity if it is a true identity column or if its default starts with nextval(, which is
    /// how serial columns appear. "order by 1, 2" means schema, then table.
    /// </summary>
    public override string Columns => $"""
        select n.nspname, c.relname, a.attname, format_type(a.atttypid, a.atttypmod), not a.attnotnull,
               (a.attidentity <> '' or coalesce(pg_get_expr(d.adbin, d.adrelid), '') like 'nextval(%'), a.attnum
        from pg_attribute a
        join pg_class c on c.oid = a.attrelid
        join pg_namespace n on n.oid = c.relnamespace
        left join pg_attrdef d on d.adrelid = a.attrelid and d.adnum = a.attnum
        where a.attnum > 0 and not a.attisdropped and c.relkind in ('r','p','v','m','f') and not c.relispartition and {UserSchemas}
        order by 1, 2, a.attnum
        """;

    /// <summary>
    /// unnest with ordinality gives one row per key column, with a 1-based ord. That ord also
    /// indexes confkey (Postgres arrays are 1-based), which pairs each local column with the
    /// referenced column at the same position. For primary keys confrelid is 0, so the left joins
    /// yield null reference columns.
    /// </summary>
    public override string Keys => $"""
        select con.conname, case con.contype when 'p' then 'p' else 'f' end, n.nspname, c.relname, a.attname,
               rn.nspname, rc.relname, ra.attname, k.ord
        from pg_constraint con
        join pg_class c on c.oid = con.conrelid
        join pg_namespace n on n.oid = c.relnamespace
        cross join lateral unnest(con.conkey) with ordinality as k(attnum, ord)
        join pg_attribute a on a.attrelid = con.conrelid and a.attnum = k.attnum
        left join pg_class rc on rc.oid = con.confrelid
        left join pg_namespace rn on rn.oid = rc.relnamespace
        left join pg_attribute ra on ra.attrelid = con.confrelid and ra.attnum = con.confkey[k.ord::int]
        where con.contype in ('p','f') and {UserSchemas}
        """;
}

internal sealed class MySqlCatalog : CatalogQueries
{
    private static string In(string column) =>
        $"""
        ((@schema is null and database() is null and {column} not in ('mysql','information_schema','performance_schema','sys'))
         or {column} = coalesce(@schema, database()))
        """;

    /// <summary>
    /// routine_type is PROCEDURE or FUNCTION, lowered to match the other providers. Every
    /// table_type other than VIEW is reported as table.
    /// </summary>
    public override string Objects => $"""
        select table_schema, table_name, case table_type when 'VIEW' then 'view' else 'table' end
        from information_schema.tables where {In("table_schema")}
        union all
        select routine_schema, routine_name, lower(routine_type)
        from information_schema.routines where {In("routine_schema")}
        """;

    /// <summary>
    /// column_type already includes length and sign details such as varchar(40). The two
    /// comparisons yield the nullable and auto_increment flags.
    /// </summary>
    public override string Columns => $"""
        select table_schema, table_name, column_name, column_type, is_nullable = 'YES', extra like '%auto_increment%', ordinal_position
        from information_schema.columns where {In("table_schema")}
        order by table_schema, table_name, ordinal_position
        """;

    /// <summary>
    /// MySQL names every primary key PRIMARY. Other rows are kept only when they reference a table,
    /// so columns of unique keys are excluded.
    /// </summary>
    public override string Keys => $"""
        select constraint_name, case when constraint_name = 'PRIMARY' then 'p' else 'f' end, table_schema, table_name, column_name,
               referenced_table_schema, referenced_table_name, referenced_column_name, ordinal_position
        from information_schema.key_column_usage
        where (constraint_name = 'PRIMARY' or referenced_table_name is not null) and {In("table_schema")}
        """;
}

internal sealed class SqliteCatalog : CatalogQueries
{
    /// <summary>
    /// SQLite is queried only through its main database. Any other non-null schema value makes
    /// every query return no rows.
    /// </summary>
    private const string Main = "(@schema is null or @schema = 'main')";

    public override string Objects => $"""
        select 'main', name, type from sqlite_master
        where type in ('table','view') and name not like 'sqlite_%' and {Main}
        """;

    /// <summary>
    /// Primary-key columns are reported as not nullable even without a NOT NULL declaration.
    /// Identity is always 0, and the ordinal is cid, which starts at 0.
    /// </summary>
    public override string Columns => $"""
        select 'main', m.name, p.name, p.type, case when p."notnull" = 0 and p.pk = 0 then 1 else 0 end, 0, p.cid
        from sqlite_master m join pragma_table_info(m.name) p
        where m.type in ('table','view') and m.name not like 'sqlite_%' and {Main}
        order by m.name, p.cid
        """;

    /// <summary>
    /// These rows carry built names, pk_&lt;table&gt; and fk_&lt;table&gt;_&lt;id&gt;, as the
    /// constraint name. p.pk is the column's 1-based place in the primary key. f.seq starts at 0,
    /// so it is raised by one.
    /// </summary>
    public override string Keys => $"""
        select 'pk_' || m.name, 'p', 'main', m.name, p.name, null, null, null, p.pk
        from sqlite_master m join pragma_table_info(m.name) p
        where m.type = 'table' and p.pk > 0 and m.name not like 'sqlite_%' and {Main}
        union all
        select 'fk_' || m.name || '_' || f.id, 'f', 'main', m.name, f."from", 'main', f."table", f."to", f.seq + 1
        from sqlite_master m join pragma_foreign_key_list(m.name) f
        where m.type = 'table' and m.name not like 'sqlite_%' and {Main}
        """;
}

internal sealed class OracleCatalog : CatalogQueries
{
    // Oracle names are uppercase unless quoted; the schema parameter is optional and defaults to the session schema.
    private const string Owner = "coalesce(:schema, sys_context('USERENV','CURRENT_SCHEMA'))";

    /// <summary>
    /// Names starting with BIN$ are recycle-bin objects and are skipped. Object types are lowered
    /// to match the other providers' kind values.
    /// </summary>
    public override string Objects => $"""
        select owner, object_name, lower(object_type) from all_objects
        where object_type in ('TABLE','VIEW','PROCEDURE','FUNCTION') and object_name not like 'BIN$%' and owner = {Owner}
        """;

    /// <summary>
    /// Character types report char_length, so the size is in characters. NUMBER without a precision
    /// is shown bare, and one with precision shows scale defaulting to 0, as in NUMBER(10,0).
    /// </summary>
    public override string Columns => $"""
        select owner, table_name, column_name,
               case when data_type in ('VARCHAR2','NVARCHAR2','CHAR','NCHAR') then data_type || '(' || char_length || ')'
                    when data_type = 'RAW' then 'RAW(' || data_length || ')'
                    when data_type = 'NUMBER' and data_precision is not null then 'NUMBER(' || data_precision || ',' || nvl(data_scale, 0) || ')'
                    else data_type end,
               case nullable when 'Y' then 1 else 0 end, case identity_column when 'YES' then 1 else 0 end, column_id
        from all_tab_columns where owner = {Owner} and table_name not like 'BIN$%'
        order by table_name, column_id
        """;

    /// <summary>
    /// Constraint type P becomes p, and R (referential) becomes f. Referenced columns are joined on
    /// the same position, which pairs composite foreign keys column by column. Primary-key rows get
    /// null reference columns from the left joins.
    /// </summary>
    public override string Keys => $"""
        select c.constraint_name, case c.constraint_type when 'P' then 'p' else 'f' end, cc.owner, cc.table_name, cc.column_name,
               r.owner, r.table_name, rcc.column_name, cc.position
        from all_constraints c
        join all_cons_columns cc on cc.owner = c.owner and cc.constraint_name = c.constraint_name
        left join all_constraints r on r.owner = c.r_owner and r.constraint_name = c.r_constraint_name
        left join all_cons_columns rcc on rcc.owner = r.owner and rcc.constraint_name = r.constraint_name and rcc.position = cc.position
        where c.constraint_type in ('P','R') and c.owner = {Owner}
        """;

    public override void AddSchema(DbCommand command, string? schema)
    {
        // The check is by runtime type, so a command of any other type only gets the parameter
        // added.
        if (command is OracleCommand oracle)
            oracle.BindByName = true;   // bind :schema by name, not position
        base.AddSchema(command, schema);
    }
}
