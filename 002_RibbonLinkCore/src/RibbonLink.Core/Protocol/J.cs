using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Protocol
{
  /// <summary>
  /// JSON reading and writing for the protocol, on the Newtonsoft.Json.Linq tree API. Strings are taken verbatim,
  /// dates are not parsed, and text that is not a single valid JSON value (comments aside) is refused.
  /// </summary>
  internal static class J
  {
    // ---- JsonTextReader with no date parsing, so "2024-01-05" stays a string; anything but comments after the first
    // value is refused. -----------------
    public static JToken Parse(string text)
    {
      // JsonReaderException derives from JsonException, so malformed text gives null instead of
      // throwing. text itself must not be null.
      try
      {
        using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
        {
          var token = JToken.ReadFrom(reader);
          while (reader.Read())
            if (reader.TokenType != JsonToken.Comment) return null;
          return token;
        }
      }
      catch (JsonException) { return null; }
    }

    // Compact output with invariant culture; NaN and infinities are written as the float format's default value.
    public static string Serialize(JToken token)
    {
      var sb = new System.Text.StringBuilder();
      // The writer has to be disposed, and so flushed, before sb is read, which is why ToString
      // comes after the using block.
      using (var w = new JsonTextWriter(new StringWriter(sb, CultureInfo.InvariantCulture))
           { Formatting = Formatting.None, FloatFormatHandling = FloatFormatHandling.DefaultValue })
        token.WriteTo(w);
      return sb.ToString();
    }

    // ---- tolerant readers: missing/odd fields are null/false ----------------
    public static string Str(JObject o, string key) =>
      o.TryGetValue(key, out var t) && t.Type == JTokenType.String ? (string)t : null;
    /// <summary>
    /// A field that is present but not a number also gives null, the same as a missing one.
    /// </summary>
    public static double? Num(JObject o, string key) => o.TryGetValue(key, out var t) ? Num(t) : (double?)null;
    /// <summary>A JSON number (integer or float) read as a double; null for anything else.</summary>
    public static double? Num(JToken t) =>
      t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (double)t : (double?)null;
    public static bool Bool(JObject o, string key) => o.TryGetValue(key, out var t) && t.Type == JTokenType.Boolean && (bool)t;
    /// <summary>A non-negative integer field that fits in a ulong; null for floats, negatives and anything larger.</summary>
    public static ulong? U64(JObject o, string key)
    {
      if (o.TryGetValue(key, out var t) && t.Type == JTokenType.Integer)
        switch (((JValue)t).Value)
        {
          // Integers that fit in a long are stored as long, and negative ones fall through to
          // null.
          case long v when v >= 0: return (ulong)v;
          // Values too large for long arrive as BigInteger.
          case System.Numerics.BigInteger b when b >= 0 && b <= ulong.MaxValue: return (ulong)b;
        }
      return null;
    }
    public static int? U32(JObject o, string key)
    {
      var v = U64(o, key);
      // The uint becomes an int with no range check, so values above int.MaxValue come back
      // negative: 3000000000 gives -1294967296.
      return v.HasValue && v.Value <= uint.MaxValue ? (int)(uint)v.Value : (int?)null;
    }

    /// <summary>List extraction: elements the reader maps to null are skipped; a missing or non-array field gives an
    /// empty list.</summary>
    public static List<T> ListOf<T>(JObject o, string key, Func<JToken, T> read) where T : class
    {
      var list = new List<T>();
      // A field that is present but not an array also gives an empty list, never null.
      if (o.TryGetValue(key, out var t) && t is JArray a)
        foreach (var el in a)
        {
          var item = read(el);
          if (item != null) list.Add(item);
        }
      return list;
    }
    public static List<string> Strings(JObject o, string key) =>
      ListOf<string>(o, key, t => t.Type == JTokenType.String ? (string)t : null);

    /// <summary>Every element that IS a number, in order.</summary>
    public static List<double> Numbers(JObject o, string key)
    {
      var list = new List<double>();
      if (o.TryGetValue(key, out var t) && t is JArray a)
        foreach (var el in a)
        {
          // Strings, booleans and nulls in the array are dropped silently, so the result can be
          // shorter than the array.
          var v = Num(el);
          if (v.HasValue) list.Add(v.Value);
        }
      return list;
    }

    // null when the element is not a length-n array of numbers; otherwise an independent copy.
    public static double[] Arr(JToken t, int n)
    {
      // Unlike Numbers, one non-numeric element rejects the whole array.
      if (!(t is JArray a) || a.Count != n) return null;
      var arr = new double[n];
      for (var i = 0; i < n; i++) { var v = Num(a[i]); if (v == null) return null; arr[i] = v.Value; }
      return arr;
    }
    public static Pt? ReadPt(JToken t) => Arr(t, 2) is double[] a ? new Pt(a[0], a[1]) : (Pt?)null;
    public static List<Pt> ReadPts(JObject o, string key)
    {
      // A missing or non-array field gives null here, not an empty list. Malformed points inside
      // the array are skipped.
      if (!(o.TryGetValue(key, out var t) && t is JArray a)) return null;
      var pts = new List<Pt>();
      foreach (var el in a) { var p = ReadPt(el); if (p != null) pts.Add(p.Value); }
      return pts;
    }
    public static Rect? ReadRect(JToken t) => Arr(t, 4) is double[] a ? new Rect(a[0], a[1], a[2], a[3]) : (Rect?)null;
    public static Affine2? ReadAffine(JToken t) => Arr(t, 6) is double[] m ? Affine2.FromArray(m) : (Affine2?)null;
    public static Transform3? ReadTransform(JToken t) => Arr(t, 12) is double[] m ? Transform3.FromArray(m) : (Transform3?)null;

    public static JArray Nums(params double[] v) { var a = new JArray(); foreach (var x in v) a.Add(new JValue(x)); return a; }
    public static JArray Of(Pt p) => Nums(p.U, p.V);
    public static JArray Of(Rect r) => Nums(r.MinU, r.MinV, r.MaxU, r.MaxV);
    public static JArray Of(IEnumerable<string> items) => new JArray(items);
    public static JArray Of<T>(IEnumerable<T> items, Func<T, JToken> write)
    {
      var a = new JArray();
      foreach (var it in items) a.Add(write(it));
      return a;
    }

    /// <summary>
    /// A null value leaves the key unset instead of writing JSON null, so optional fields are
    /// simply absent.
    /// </summary>
    public static void Put(JObject o, string key, JToken v) { if (v != null) o[key] = v; }

    // ---- #RRGGBB colour strings -------------------
    public static string Hex(uint c) => "#" + (c & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
    /// <summary>
    /// It needs exactly six hex digits after '#', in either case, with no sign or spaces. The
    /// result is therefore at most 0xFFFFFF, e.g. "#00ff80" gives 0x00FF80.
    /// </summary>
    public static uint? Unhex(string s) =>
      s == null || s.Length != 7 || s[0] != '#' || !uint.TryParse(s.Substring(1), NumberStyles.AllowHexSpecifier,
        CultureInfo.InvariantCulture, out var v) ? (uint?)null : v;
  }
}
