// Stand-in for Chilkat.JsonObject (Chilkat .NET library, which is paid and not available here),
// handing on to Newtonsoft.Json's JObject. Path syntax as the callers use it: "a.b", "arr[0].x",
// a quoted member name that contains a dot ("\".tag\""), and "[i]" meaning the value of I.
// Update*/Append* create whatever is missing on the path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    public class JsonObject
    {
        private JObject root = new JObject();

        public bool EmitCompact { get; set; } = true;
        public int I { get; set; }

        public bool Load(string json)
        {
            if (json == null) return false;
            try
            {
                // Dates stay as the strings the server sent.
                var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                var obj = JToken.ReadFrom(reader) as JObject;
                if (obj == null) return false;
                root = obj;
                return true;
            }
            catch (JsonException) { return false; }
        }

        public string Emit() { return root.ToString(EmitCompact ? Formatting.None : Formatting.Indented); }

        public bool EmitSb(StringBuilder sb) { sb.Sb.Append(Emit()); return true; }

        public bool AppendString(string name, string value) { root[name] = value; return true; }
        public bool AppendBool(string name, bool value) { root[name] = value; return true; }

        public bool UpdateString(string jsonPath, string value) { return Update(jsonPath, new JValue(value)); }
        public bool UpdateBool(string jsonPath, bool value) { return Update(jsonPath, new JValue(value)); }

        public string StringOf(string jsonPath)
        {
            JToken t = Find(jsonPath);
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t is JValue v)
            {
                if (v.Type == JTokenType.Boolean) return (bool)v ? "true" : "false";
                return Convert.ToString(v.Value, CultureInfo.InvariantCulture);
            }
            return t.ToString(Formatting.None);
        }

        public int IntOf(string jsonPath)
        {
            JValue v = Find(jsonPath) as JValue;
            if (v == null || v.Value == null) return 0;
            try { return Convert.ToInt32(v.Value, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }

        public bool BoolOf(string jsonPath)
        {
            JValue v = Find(jsonPath) as JValue;
            if (v == null) return false;
            if (v.Type == JTokenType.Boolean) return (bool)v;
            return v.Type == JTokenType.String && string.Equals((string)v, "true", StringComparison.OrdinalIgnoreCase);
        }

        public int SizeOfArray(string jsonPath)
        {
            JArray a = Find(jsonPath) as JArray;
            return a == null ? -1 : a.Count;
        }

        public bool HasMember(string jsonPath) { return Find(jsonPath) != null; }

        // One step of a path: a member name, or an array index when Name is null.
        private struct Step { public string Name; public int Index; }

        private List<Step> Parse(string path)
        {
            var steps = new List<Step>();
            int p = 0;
            while (p < path.Length)
            {
                if (path[p] == '.') { p++; continue; }
                if (path[p] == '[')
                {
                    int e = path.IndexOf(']', p);
                    if (e < 0) throw new FormatException("Unclosed [ in JSON path: " + path);
                    string idx = path.Substring(p + 1, e - p - 1).Trim();
                    steps.Add(new Step { Index = idx == "i" ? I : int.Parse(idx, CultureInfo.InvariantCulture) });
                    p = e + 1;
                }
                else if (path[p] == '"')
                {
                    int e = path.IndexOf('"', p + 1);
                    if (e < 0) throw new FormatException("Unclosed quote in JSON path: " + path);
                    steps.Add(new Step { Name = path.Substring(p + 1, e - p - 1) });
                    p = e + 1;
                }
                else
                {
                    int e = path.IndexOfAny(new[] { '.', '[' }, p);
                    if (e < 0) e = path.Length;
                    steps.Add(new Step { Name = path.Substring(p, e - p) });
                    p = e;
                }
            }
            return steps;
        }

        private JToken Find(string path)
        {
            if (path == null) return null;
            List<Step> steps;
            try { steps = Parse(path); } catch (FormatException) { return null; }
            JToken cur = root;
            foreach (Step s in steps)
            {
                if (s.Name != null) cur = (cur as JObject)?.Property(s.Name)?.Value;
                else cur = (cur is JArray a && s.Index >= 0 && s.Index < a.Count) ? a[s.Index] : null;
                if (cur == null) return null;
            }
            return cur;
        }

        private bool Update(string path, JToken value)
        {
            if (path == null) return false;
            List<Step> steps;
            try { steps = Parse(path); } catch (FormatException) { return false; }
            if (steps.Count == 0) return false;
            JToken cur = root;
            for (int k = 0; k < steps.Count; k++)
            {
                Step s = steps[k];
                bool last = k == steps.Count - 1;
                // What a missing step is created as: the value itself, or the container the next step needs.
                Func<JToken> make = () => last ? value : (steps[k + 1].Name != null ? (JToken)new JObject() : new JArray());
                if (s.Name != null)
                {
                    var obj = cur as JObject;
                    if (obj == null) return false;
                    JToken next = obj[s.Name];
                    if (last || next == null || next.Type == JTokenType.Null) { next = make(); obj[s.Name] = next; }
                    cur = next;
                }
                else
                {
                    var arr = cur as JArray;
                    if (arr == null || s.Index < 0) return false;
                    while (arr.Count < s.Index) arr.Add(JValue.CreateNull());
                    if (s.Index == arr.Count) arr.Add(make());
                    else if (last || arr[s.Index].Type == JTokenType.Null) arr[s.Index] = make();
                    cur = arr[s.Index];
                }
            }
            return true;
        }
    }
}
