using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ClearViewer.Core.Protocol
{
    /// <summary>
    /// Reguli de parsare si scriere JSON cu acceptare stricta pe tip, ca in
    /// JavaScript: fara coercitie intre numere si siruri, campurile lipsa sau
    /// de tip gresit sunt respinse.
    /// </summary>
    public static class JsonJs
    {
        /// <summary>
        /// Parseaza un text cu semantica JSON.parse:
        /// fara virgula finala, fara comentarii, fara text dupa valoare.
        /// Intoarce elementul radacina CLONAT, valabil si dupa eliberarea
        /// documentului.
        /// Exceptie pe text nevalid, ca JSON.parse.
        /// </summary>
        public static JsonElement Parseaza(string text)
        {
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
            return doc.RootElement.Clone();
        }

        /// <summary>
        /// Cheile unui obiect (membrii ultimi la duplicat, ca [[Get]]);
        /// <see langword="null"/> daca elementul nu e obiect.
        /// </summary>
        public static Dictionary<string, JsonElement>? Obiect(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            var d = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var p in e.EnumerateObject()) d[p.Name] = p.Value;
            return d;
        }

        /// <summary>
        /// <c>Are</c>: prezenta campului, <b>NU tip-sensibila</b>; intoarce true
        /// pentru orice valoare prezenta, indiferent de tipul ei.
        /// </summary>
        public static bool Are(Dictionary<string, JsonElement> o, string camp, out JsonElement v)
        {
            return o.TryGetValue(camp, out v);
        }

        /// <summary>
        /// <c>Numar</c>: doar Number JSON finit; string numeric
        /// mereu respins.
        /// </summary>
        public static bool Numar(JsonElement? e, out double v)
        {
            v = 0;
            if (e is { ValueKind: JsonValueKind.Number } je
                && je.TryGetDouble(out v) && double.IsFinite(v))
                return true;
            return false;
        }

        /// <summary>
        /// <c>Intreg</c>: <c>floor(v)==v</c> + interval inclusiv.
        /// false pe valoare lipsa, de alt tip sau in afara intervalului.
        /// </summary>
        public static bool Intreg(JsonElement? e, double min, double max, out long v)
        {
            v = 0;
            if (Numar(e, out var x) && Math.Floor(x) == x && x >= min && x <= max)
            {
                v = (long)x;
                return true;
            }
            return false;
        }

        /// <summary>Intreg pentru camp obiect (absent = false).</summary>
        public static bool Intreg(Dictionary<string, JsonElement> o, string camp,
            double min, double max, out long v)
        {
            v = 0;
            return o.TryGetValue(camp, out var e)
                && Intreg(e, min, max, out v);
        }

        /// <summary>
        /// <c>Sir</c>: doar String in intervalul de lungimi; altfel
        /// false (fara coercitie, numar/null respinse).
        /// </summary>
        public static bool Sir(JsonElement? e, int min, int max, out string v)
        {
            v = "";
            if (e is { ValueKind: JsonValueKind.String } je)
            {
                v = je.GetString() ?? "";
                return v.Length >= min && v.Length <= max;
            }
            return false;
        }

        /// <summary>Sir pentru camp obiect (absent = false).</summary>
        public static bool Sir(Dictionary<string, JsonElement> o, string camp,
            int min, int max, out string v)
        {
            v = "";
            return o.TryGetValue(camp, out var e) && Sir(e, min, max, out v);
        }

        /// <summary>
        /// Valoarea campului ca String sau <see langword="null"/> daca lipseste
        /// sau are alt tip.
        /// </summary>
        public static string? SirSauNull(Dictionary<string, JsonElement> o, string camp)
            => o.TryGetValue(camp, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;

        /// <summary>
        /// <c>Are(m,&quot;N&quot;) &amp;&amp; m.N===valoare</c> — egalitate STRICTA
        /// PE TIP: un Number/bool/object nu intra niciodata egal cu un
        /// string.
        /// </summary>
        public static bool EgalCuSir(Dictionary<string, JsonElement> o, string camp, string valoare)
            => SirSauNull(o, camp) == valoare;

        /// <summary>
        /// Optiuni de scriere compacta, cu escapare relaxata (fara escape HTML).
        /// </summary>
        public static readonly JsonWriterOptions OptiuniScriere = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
        };

        /// <summary>
        /// Serializa un obiect: proprietatile in ORDINEA data, valorile null ca
        /// JSON null, valorile tipate ca tipul lor JSON (bool, int/long/uint/double),
        /// <see cref="JsonElement"/> transcris structural, perechile cheie-valoare
        /// imbricate ca obiect, celelalte colectii ca tablou.
        /// </summary>
        public static byte[] Scrie(IEnumerable<KeyValuePair<string, object?>> campuri)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, OptiuniScriere))
            {
                ScrieObiect(w, campuri);
            }
            return ms.ToArray();
        }

        private static void ScrieObiect(Utf8JsonWriter w, IEnumerable<KeyValuePair<string, object?>> campuri)
        {
            w.WriteStartObject();
            foreach (var (k, v) in campuri)
            {
                w.WritePropertyName(k);
                ScrieValoare(w, v);
            }
            w.WriteEndObject();
        }

        private static void ScrieValoare(Utf8JsonWriter w, object? v)
        {
            switch (v)
            {
                case null: w.WriteNullValue(); break;
                case string s: w.WriteStringValue(s); break;
                case bool b: w.WriteBooleanValue(b); break;
                case int i: w.WriteNumberValue(i); break;
                case long l: w.WriteNumberValue(l); break;
                case uint u: w.WriteNumberValue(u); break;
                case double d:
                    // intregii exacti se scriu fara parte zecimala
                    if (Math.Floor(d) == d && Math.Abs(d) < 9007199254740992)
                        w.WriteNumberValue((long)d);
                    else w.WriteNumberValue(d);
                    break;
                case JsonElement je: je.WriteTo(w); break;
                case IEnumerable<KeyValuePair<string, object?>> ie: ScrieObiect(w, ie); break;
                case IEnumerable arr:
                    w.WriteStartArray();
                    foreach (var x in arr) ScrieValoare(w, x);
                    w.WriteEndArray();
                    break;
                default:
                    throw new ArgumentException("tip JSON nesuportat: " + v.GetType().Name);
            }
        }
    }
}
