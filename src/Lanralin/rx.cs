using System;
using System.Text.RegularExpressions;

namespace Lanralin
{
  /// <summary>
  /// A pattern to be read case-insensitively: (rx)(rx_i)"pattern".
  /// </summary>
  public class rx_i
  {
    internal string Pattern;

    public static explicit operator rx_i(string pattern)
    {
      return new rx_i { Pattern = pattern };
    }
  }

  /// <summary>
  /// A regular expression: text == (rx)"pattern" is true when the pattern matches the text, and
  /// keeps the match's groups in D1 ... D9 for the calling thread.
  /// </summary>
  public class rx
  {
    [ThreadStatic]
    private static Match m_Last;

    private Regex m_Regex;

    private rx(string pattern, RegexOptions options)
    {
      m_Regex = new Regex(pattern, options);
    }

    public static explicit operator rx(string pattern)
    {
      return new rx(pattern, RegexOptions.None);
    }

    public static explicit operator rx(rx_i pattern)
    {
      return new rx(pattern.Pattern, RegexOptions.IgnoreCase);
    }

    public static bool operator ==(string text, rx r)
    {
      m_Last = text == null ? Match.Empty : r.m_Regex.Match(text);
      return m_Last.Success;
    }

    public static bool operator !=(string text, rx r)
    {
      return !(text == r);
    }

    private static string Group(int n)
    {
      return m_Last == null ? "" : m_Last.Groups[n].Value;
    }

    public static string D1 { get { return Group(1); } }
    public static string D2 { get { return Group(2); } }
    public static string D3 { get { return Group(3); } }
    public static string D4 { get { return Group(4); } }
    public static string D5 { get { return Group(5); } }
    public static string D6 { get { return Group(6); } }
    public static string D7 { get { return Group(7); } }
    public static string D8 { get { return Group(8); } }
    public static string D9 { get { return Group(9); } }
  }
}
