using System.Collections.Generic;

namespace RibbonLink.Core.Publishing
{
  /// <summary>
  /// Numeric-aware, case-insensitive name ordering: runs of digits compare by their value, other characters compare
  /// upper-cased, and when one name is a prefix of the other the shorter one comes first.
  /// </summary>
  public sealed class SheetOrder : IComparer<string>
  {
    public static readonly SheetOrder Instance = new SheetOrder();

    public int Compare(string a, string b)
    {
      // A null name sorts as the empty string, before any non-empty name.
      a = a ?? string.Empty;
      b = b ?? string.Empty;
      var i = 0; var j = 0;
      while (i < a.Length && j < b.Length)
      {
        if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
        {
          var ii = i; var jj = j;
          while (i < a.Length && char.IsDigit(a[i])) i++;
          while (j < b.Length && char.IsDigit(b[j])) j++;
          // Because leading zeros are stripped, "A007" and "A7" compare as equal (0).
          var sa = a.Substring(ii, i - ii).TrimStart('0');
          var sb = b.Substring(jj, j - jj).TrimStart('0');
          // Digit runs are compared by length and then ordinally, so runs of any length work
          // without parsing: "Sheet9" comes before "Sheet10".
          if (sa.Length != sb.Length) return sa.Length < sb.Length ? -1 : 1;
          var byNumber = string.CompareOrdinal(sa, sb);
          if (byNumber != 0) return byNumber;
        }
        else
        {
          var byChar = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
          if (byChar != 0) return byChar;
          i++; j++;
        }
      }

      // Whatever is left decides, and the name with less left over comes first.
      return (a.Length - i).CompareTo(b.Length - j);
    }
  }
}
