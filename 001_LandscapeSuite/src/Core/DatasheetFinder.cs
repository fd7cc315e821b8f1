/*
 * Finds a product datasheet link. Standard builds a fixed address for one brand prefix from the
 * product code. FindOnPage downloads a product page, scores its PDF-like anchors by link text and
 * address, and returns the best one as an absolute address. Failures come back as an empty string,
 * with a reason in note.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
namespace LandscapeSuite.Core
{
public static class DatasheetFinder
{
/// <summary>
/// Only a brand starting with the one known prefix, together with a code made solely of letters,
/// digits, '.' and '-', yields an address; anything else, or an empty code, gives empty.
/// </summary>
public static string Standard(string brand, string code)
{
brand = (brand ?? "").Trim();
code = (code ?? "").Trim();
if (code.Length == 0) return "";
if (brand.StartsWith("BEGA", StringComparison.OrdinalIgnoreCase))
{
for (int i = 0; i < code.Length; i++)
{
var c = code[i];
if (!(char.IsLetterOrDigit(c) || c == '.' || c == '-')) return "";
}
return "https://cdn.bega.com/bega/products/" + code + "/current/documents/data-sheets/en";
}
return "";
}

// A product page keeps its datasheet as a PDF link somewhere in the
// page; find it without the engineer fishing for the button.
public static string FindOnPage(string pageUrl, string code, out string note)
{
note = null;
var page = (pageUrl ?? "").Trim();
if (!page.StartsWith("http", StringComparison.OrdinalIgnoreCase))
{
note = "There is no product page to look on.";
return "";
}
string html;
try
{
// Adds TLS 1.2 to the protocols allowed process-wide, keeping any already enabled.
ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
var req = (HttpWebRequest)WebRequest.Create(page);
req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) LandscapeSuite";
req.Accept = "text/html,*/*";
req.Timeout = 15000;
req.AllowAutoRedirect = true;
using (var resp = (HttpWebResponse)req.GetResponse())
using (var s = resp.GetResponseStream())
using (var r = new StreamReader(s, Encoding.UTF8)) html = r.ReadToEnd();
}
catch (Exception ex)
{
Fault.Note("DatasheetFinder.FindOnPage(" + page + ")", ex);
note = "The product page did not answer — " + ex.Message;
return "";
}
string best = null;
int score = int.MinValue;
// Anchors whose href holds a '#' or a quote are not matched at all; tags inside the link text
// become spaces before scoring.
foreach (Match m in Regex.Matches(html, "<a\\b[^>]*?href\\s*=\\s*[\"']([^\"'#]+)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
{
var href = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
var text = Regex.Replace(m.Groups[2].Value, "<[^>]+>", " ");
var lh = href.ToLowerInvariant(); var lt = text.ToLowerInvariant();
// Only hrefs that look like a PDF or mention a datasheet are scored.
if (!(lh.EndsWith(".pdf") || lh.Contains(".pdf?") || lh.Contains("/pdf/") || lh.Contains("datasheet"))) continue;
int s = 0;
if (lt.Contains("data sheet") || lt.Contains("datasheet") || lt.Contains("technical") || lt.Contains("specification") || lt.Contains("scheda")) s += 40;
if (lh.Contains("datasheet") || lh.Contains("data-sheet") || lh.Contains("data_sheet") || lh.Contains("spec")) s += 30;
// The code is matched with its dots removed, so code "ABC.123" scores on an href containing
// "abc123".
if (!string.IsNullOrEmpty(code) && lh.Contains(code.ToLowerInvariant().Replace(".", ""))) s += 20;
if (lh.Contains("catalog")) s += 5;
if (lh.Contains("install") || lt.Contains("install") || lh.Contains("mounting") || lh.Contains("instruction")) s -= 25;
if (lh.Contains("ies") || lh.Contains(".ldt") || lh.Contains("photometr")) s -= 30;
if (lh.Contains("dwg") || lh.Contains("dxf") || lh.Contains("bim") || lh.Contains("revit")) s -= 30;
if (lh.Contains("certificate") || lh.Contains("warranty") || lh.Contains("declaration")) s -= 20;
// The strict comparison keeps the first of equal scores, and since score starts at int.MinValue, a
// lone candidate wins even with a negative score.
if (s > score) { score = s; best = href; }
}
if (best == null)
{
note = "The product page links no PDF that reads like a datasheet.";
return "";
}
// Relative hrefs resolve against the page address, falling back to the raw href; note stays null
// on success.
try { return new Uri(new Uri(page), best).AbsoluteUri; } catch { return best; }
}
}
}
