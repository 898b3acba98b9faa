/*
 * Fetches a zoning plan's fact card and its document links by passing a request path and a parser
 * to SiteData.Ask, turning the JSON replies into PlanCardInfo and PlanDocs. Parse and ParseDocs
 * return null when the reply lacks the plan number or the docs state. FromInfo builds a card for a
 * plan known only from the search index and marks it not drawable. Rows, ScopeText and Day render
 * a card as labelled Hebrew rows, and DrawAtOnce decides from Drawable and Scope whether a card is
 * drawn straight away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using Tag = System.Collections.Generic.Dictionary<string, object>;
using List = System.Collections.Generic.List<object>;

namespace Elvabex.Core {
    // One plan's fact card.
    public sealed class PlanCardInfo {
        public string Number;
        public string Name;
        public string Status;
        public string ApprovalDate;    // yyyy-MM-dd
        public string DepositDate;     // yyyy-MM-dd
        public string Updated;         // yyyy-MM-dd
        public string Kind;
        public bool Approved;
        public double AreaM2;          // 0 when unknown
        public string Scope;           // local / district / national
        public bool Drawable = true;   // false for texts we know only from the index
        public string Url;
        public string Source;
        public string Description;     // the search index's description, when that's all we have
    }

    // One plan's documents on the site (api/site/data/plan/docs).
    public sealed class PlanDocs {
        public string State;
        public string Takanon;
        public string Mamag;
        public List<string> Tasrit = new List<string>();
        public string Note;
    }

    public static class PlanCards {

        public static PlanCardInfo Card(string number, out string error) {
            // The number is URL-escaped, and a null number is sent as an empty query value.
            return SiteData.Ask<PlanCardInfo>(HttpMethod.Get,
                "/api/site/data/plan?number=" + Uri.EscapeDataString(number ?? ""),
                null, 20, Parse, out error);
        }

        public static PlanCardInfo Parse(object v) {
            object plan = Json.Get(v, "plan");
            string number = Json.Str(plan, "number");
            // Without a number there is no card, so null is returned.
            if (number == null) return null;
            // A missing scope becomes local and a missing area 0, and the URL passes through
            // Search.SafeUrl before it is kept.
            return new PlanCardInfo {
                Number = number,
                Name = Json.Str(plan, "name"),
                Status = Json.Str(plan, "status"),
                Approved = Json.Bool(plan, "approved"),
                ApprovalDate = Json.Str(plan, "approval_date"),
                DepositDate = Json.Str(plan, "deposit_date"),
                Updated = Json.Str(plan, "updated"),
                Kind = Json.Str(plan, "kind"),
                Scope = Json.Str(plan, "scope") ?? "local",
                Url = Search.SafeUrl(Json.Str(plan, "url")),
                Source = Json.Str(plan, "source"),
                AreaM2 = Json.Num(plan, "area_m2") ?? 0
            };
        }

        public static PlanDocs Docs(string number, out string error) {
            return SiteData.Ask<PlanDocs>(HttpMethod.Get,
                "/api/site/data/plan/docs?number=" + Uri.EscapeDataString(number ?? ""),
                null, 60, ParseDocs, out error);
        }

        public static PlanDocs ParseDocs(object v) {
            object d = Json.Get(v, "docs");
            string state = Json.Str(d, "state");
            if (state == null) return null;
            // Entries that are not strings are skipped, and links for which Search.SafeUrl returns
            // null are dropped, so Tasrit holds only kept links; Takanon and Mamag may still be
            // null.
            List tasrit = Json.Arr(d, "tasrit") ?? new List();
            return new PlanDocs {
                State = state,
                Takanon = Search.SafeUrl(Json.Str(d, "takanon")),
                Mamag = Search.SafeUrl(Json.Str(d, "mamag")),
                Note = Json.Str(d, "note"),
                Tasrit = tasrit.OfType<string>().Select(Search.SafeUrl)
                    .Where(u => u != null).ToList()
            };
        }

        // A national text the index knows only by its name and description: never a drawable card.
        public static PlanCardInfo FromInfo(SearchHit h) {
            // When the subtitle begins with the fixed Hebrew prefix, the text after it is the
            // number; otherwise the title serves as both number and name.
            return new PlanCardInfo {
                Number = h.Subtitle != null && h.Subtitle.StartsWith("מידע · ")
                    ? h.Subtitle.Substring("מידע · ".Length) : h.Title,
                Name = h.Title,
                Description = h.Description,
                Url = h.Url,
                Scope = "national",
                Drawable = false
            };
        }

        public static string ScopeText(string scope) {
            // Any scope other than national or district, including null, gets the local label.
            return scope == "national" ? "ארצית" : (scope == "district" ? "מחוזית" : "מקומית");
        }

        public static string Day(string iso) {
            DateTime d;
            // A yyyy-MM-dd value becomes day.month.year without leading zeros; anything that does
            // not parse, including null, is returned unchanged.
            return DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d) ? d.Day + "." + d.Month + "." + d.Year : iso;
        }

        public static bool DrawAtOnce(PlanCardInfo c) {
            // True only for drawable cards whose scope is neither national nor district, so local
            // plans and any other scope value qualify.
            return c.Drawable && c.Scope != "national" && c.Scope != "district";
        }

        // The card's lines: number, name, status, dates, kind, scope, area.
        public static List<System.ValueTuple<string, string>> Rows(PlanCardInfo c) {
            List<System.ValueTuple<string, string>> rows = new List<System.ValueTuple<string, string>>();
            // Values that are empty or whitespace are left out, so passing null is how a row is
            // omitted.
            void add(string l, string v) { if (!string.IsNullOrWhiteSpace(v)) rows.Add((l, v)); }
            add("מספר", c.Number);
            // Name and scope rows appear only for drawable cards.
            add("שם", c.Drawable ? c.Name : null);
            add("סטטוס", c.Status);
            // Approved plans show the approval date; others show the deposit date and, below it,
            // the last update.
            if (c.Approved) add("תאריך אישור", Day(c.ApprovalDate));
            else add("תאריך הפקדה", Day(c.DepositDate));
            add("עדכון אחרון", c.Approved ? null : Day(c.Updated));
            add("סוג", c.Kind);
            add("היקף", c.Drawable ? "תוכנית " + ScopeText(c.Scope) : null);
            // The area is divided by 1000 for the dunam label: 2500 m² shows as 2.5, and from
            // 100000 m² up the value is rounded with group separators, so 1250000 m² shows as
            // 1,250. An area of 0 means unknown and is left out.
            add("שטח", c.AreaM2 > 0
                ? (c.AreaM2 / 1000.0).ToString(c.AreaM2 >= 100000 ? "N0" : "0.0", CultureInfo.InvariantCulture) + " דונם"
                : null);
            return rows;
        }
    }
}
