namespace LandscapeSuite.Core
{
// The one vocabulary for change families, so the same difference
// carries the same family word, glyph and rank wherever it appears.
public static class DeltaFamily
{
/// <summary>
/// These strings are the stored family keys; renaming one breaks matching with any value already
/// saved.
/// </summary>
public const string Style = "style", Gap = "gap", Fault = "fault", Code = "code",
Untagged = "untagged", Codes = "codes", Tables = "tables", Unread = "unread",
Unit = "unit", Outside = "outside", Setup = "setup", Paper = "paper", Suite = "suite";
public const string CarParks = "carparks", Walkways = "walkways", Access = "access",
BuildUps = "buildups", SiteUse = "siteuse", Colours = "colours", Runs = "runs";
/// <summary>
/// Lists every family; Word, Glyph and Rank each give a value for all of these.
/// </summary>
public static readonly string[] All = { Unread, Unit, Fault, Style, Codes, Code, Untagged, Tables, Gap, CarParks, Walkways, Access, BuildUps, Colours, SiteUse, Runs, Outside, Setup, Paper, Suite };

// The words a family reads as to a drawing engineer or a project
// coordinator. Empty for a family this suite does not know.
public static string Word(string fam)
{
switch (fam)
{
case Style: return "Drawn Differently";
case Gap: return "Nothing Decided Yet";
case Fault: return "Drawn Wrong";
case Codes: return "Schedule Codes Out of Date";
case Code: return "Tag Out of Date";
case Untagged: return "Missing Tags";
case Tables: return "Tables";
case Unread: return "Could Not Read";
case Unit: return "Units";
case Outside: return "Changed Outside";
case Setup: return "Project Setup";
case Paper: return "Paperwork";
case Suite: return "Suite Fault";
case CarParks: return "Car Parks";
case Walkways: return "Walkways";
case Access: return "Access";
case BuildUps: return "Build-Ups";
case SiteUse: return "Site Use";
case Colours: return "Colours";
case Runs: return "Runs";
default: return "";
}
}

/// <summary>
/// Gap and Untagged share a glyph, as do the five Δ families, so the glyph alone does not tell the
/// family.
/// </summary>
public static string Glyph(string fam)
{
switch (fam)
{
case Gap: return "○";
case Untagged: return "○";
case Tables: return "▦";
case Unread: return "⛔";
case Style: case Fault: case Codes: case Code: case Unit: return "Δ";
case Outside: return "✎";
case Setup: return "◇";
case Paper: return "▤";
case Suite: return "!";
case CarParks: return "P";
case Walkways: return "W";
case Access: return "A";
case BuildUps: return "≡";
case SiteUse: return "U";
case Colours: return "◐";
case Runs: return "⇢";
default: return "";
}
}

// The order a drawing engineer would check a sheet on: what cannot be
// read first, then what is drawn wrongly, then what is tagged wrongly,
// then what is missing, then the rest. A family the suite cannot place
// sinks to the end rather than failing.
public static int Rank(string fam)
{
switch (fam)
{
case Unread: return 0;
case Unit: return 1;
case Fault: return 2;
case Style: return 3;
case Codes: return 4;
case Code: return 5;
case Untagged: return 6;
case Tables: return 7;
case Gap: return 8;
case Outside: return 9;
case Setup: return 10;
case Paper: return 11;
case Suite: return 12;
// The site families share rank 9 with Outside, so their order among each other is left to the
// caller's sort.
case CarParks: return 9;
case Walkways: return 9;
case Access: return 9;
case BuildUps: return 9;
case SiteUse: return 9;
case Colours: return 9;
case Runs: return 9;
default: return 99;
}
}
}
}
