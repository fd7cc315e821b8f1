using System;
using System.Collections.Generic;

namespace LandscapeSuite.Data;

/// <summary>
/// The per-variant field values and the project's ramp and step mirrors. A variant's own value for a field
/// wins; where it carries none, the profile's value is used. Both tables live in the per-project store.
/// </summary>
public static partial class Db
{
    /// <summary>
    /// The composite key allows only one value per variant per field, and the ON CONFLICT upsert in
    /// SetVariantVal depends on it.
    /// </summary>
    internal const string AccessJobDdl = @"
CREATE TABLE IF NOT EXISTS job_variant_vals(
  variant_id TEXT NOT NULL, field TEXT NOT NULL, value TEXT,
  PRIMARY KEY(variant_id, field));
CREATE TABLE IF NOT EXISTS job_access(
  id TEXT PRIMARY KEY, kind TEXT, name TEXT, block_id TEXT, variant_key TEXT, variant_id TEXT,
  drawing TEXT, json TEXT, updated_utc TEXT, by_seat TEXT);";

    /// <summary>
    /// One variant's own field values, keyed by field name (ordinal). No project (or a variant with no
    /// values at all) is no values; a read that fails is read as "use the profile's".
    /// </summary>
    public static Dictionary<string, string> VariantVals(string variantId)
    {
        // Field names are matched by ordinal comparison, so "Width" and "width" are different
        // fields.
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(variantId)) return o;
        EnsureCreated();
        // With no current project there is no store to read, so the result is empty rather than an
        // error.
        if (ScopeId().Length == 0) return o;
        try
        {
            using var c = Open();
            ReadVariantVals(c, variantId, o);
        }
        catch (Exception ex)
        {
            Core.Fault.Note("Db.VariantVals — the variant's values could not be read (the profile's are used)", ex);
        }
        return o;
    }
    /// <summary>Another project's variant values, read from that project's store.</summary>
    public static Dictionary<string, string> VariantValsFor(string pid, string variantId)
    {
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        // This method does not check the current project's scope, because it opens the store of
        // the named project.
        if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(variantId)) return o;
        EnsureCreated();
        try
        {
            using var c = OpenForProject(pid);
            ReadVariantVals(c, variantId, o);
        }
        catch (Exception ex)
        {
            Core.Fault.Note("Db.VariantValsFor — another project's variant values could not be read", ex);
        }
        return o;
    }
    private static void ReadVariantVals(Microsoft.Data.Sqlite.SqliteConnection c, string variantId, Dictionary<string, string> o)
    {
        using var q = c.CreateCommand();
        // The table name is unqualified because this read serves both the current project's
        // connection and another project's.
        q.CommandText = "SELECT field, value FROM job_variant_vals WHERE variant_id=$v;";
        q.Parameters.AddWithValue("$v", variantId);
        using var r = q.ExecuteReader();
        while (r.Read())
            if (!r.IsDBNull(0)) o[r.GetString(0)] = r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A variant's values when it is named by its block and its variant key; the variant's id comes
    /// out, "" when either name is missing or no variant is found.</summary>
    public static Dictionary<string, string> VariantValsOf(string blockId, string variantKey, out string variantId)
    {
        variantId = "";
        if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(variantKey)) return new Dictionary<string, string>(StringComparer.Ordinal);
        // A failed lookup is logged and leaves the id as "", so VariantVals returns no values.
        try { variantId = VariantIdFor(blockId, variantKey) ?? ""; }
        catch (Exception ex) { Core.Fault.Note("Db.VariantValsOf — the variant's id", ex); variantId = ""; }
        return VariantVals(variantId);
    }
    /// <summary>One variant's value changed — "" or null to use the profile's again; false when there is no
    /// variant, field or project.</summary>
    public static bool SetVariantVal(string variantId, string field, string value)
    {
        if (string.IsNullOrEmpty(variantId) || string.IsNullOrEmpty(field)) return false;
        EnsureCreated();
        if (ScopeId().Length == 0) return false;
        // Unlike the reads, a failed write is not caught here and reaches the caller.
        using (var c = Open())
        {
            // An empty or null value deletes the row rather than storing "", so the variant falls
            // back to the profile's value instead of holding a blank of its own.
            if (string.IsNullOrEmpty(value))
                ExecParam(c, "DELETE FROM proj.job_variant_vals WHERE variant_id=$v AND field=$f;", "$v", variantId, "$f", field);
            else
                ExecParam(c, @"INSERT INTO proj.job_variant_vals(variant_id, field, value) VALUES($v,$f,$x)
                                   ON CONFLICT(variant_id, field) DO UPDATE SET value=$x;", "$v", variantId, "$f", field, "$x", value);
        }
        return true;
    }

    /// <summary>One ramp or step, staged into the per-project store under its stable id, so the record
    /// outlasts the drawn ramp. False when there is no id or no project.</summary>
    public static bool AccessMirrorUpsert(AccessMirrorRow m)
    {
        if (m == null || string.IsNullOrEmpty(m.Id)) return false;
        EnsureCreated();
        if (ScopeId().Length == 0) return false;
        // A seat label that cannot be read is recorded as "" and does not stop the mirror from
        // being written.
        string who; try { who = Core.Seat.Label; } catch { who = ""; }
        using (var c = Open())
            ExecParam(c, @"INSERT INTO proj.job_access(id,kind,name,block_id,variant_key,variant_id,drawing,json,updated_utc,by_seat)
                               VALUES($i,$k,$n,$b,$vk,$v,$d,$j,$u,$s)
                               ON CONFLICT(id) DO UPDATE SET kind=$k, name=$n, block_id=$b, variant_key=$vk, variant_id=$v, drawing=$d,
                                 json=$j, updated_utc=$u, by_seat=$s;",
                "$i", m.Id, "$k", m.Kind ?? "", "$n", m.Name ?? "", "$b", m.BlockId ?? "", "$vk", m.VariantKey ?? "", "$v", m.VariantId ?? "", "$d", m.Drawing ?? "",
                "$j", m.Json ?? "", "$u", Core.Iso.Second(DateTime.UtcNow), "$s", who ?? "");
        return true;
    }
    /// <summary>Every staged mirror, ordered by kind and name.</summary>
    public static List<AccessMirrorRow> AccessMirrors()
    {
        var o = new List<AccessMirrorRow>();
        EnsureCreated();
        if (ScopeId().Length == 0) return o;
        try
        {
            using var c = Open();
            using var q = c.CreateCommand();
            q.CommandText = "SELECT id,kind,name,block_id,variant_key,variant_id,drawing,json,updated_utc,by_seat FROM proj.job_access ORDER BY kind, name;";
            using var r = q.ExecuteReader();
            // Every column except the id goes through CpS.
            while (r.Read())
                o.Add(new AccessMirrorRow { Id = r.GetString(0), Kind = CpS(r, 1), Name = CpS(r, 2), BlockId = CpS(r, 3), VariantKey = CpS(r, 4), VariantId = CpS(r, 5), Drawing = CpS(r, 6), Json = CpS(r, 7), UpdatedUtc = CpS(r, 8), BySeat = CpS(r, 9) });
        }
        catch (Exception ex) { Core.Fault.Note("Db.AccessMirrors — the project's ramps and steps could not be read", ex); }
        return o;
    }
    /// <summary>A mirror's row removed.</summary>
    public static bool AccessMirrorDelete(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        EnsureCreated();
        if (ScopeId().Length == 0) return false;
        // A failure is not caught and reaches the caller. Deleting an id with no row still returns
        // true.
        using (var c = Open()) ExecParam(c, "DELETE FROM proj.job_access WHERE id=$i;", "$i", id);
        return true;
    }
}
