/*
 * Joins string arrays into one semicolon-separated string and splits such strings back apart. An
 * item that itself holds a semicolon comes back from FromString as several items.
 */
using System;

namespace Alnero.Common
{
  public class ArrayToString
  {

    private const char Separator = ';';

    /// <summary>
    /// Builds the result by repeated concatenation, so an empty array gives "".
    /// </summary>
    public static string ToString(string[] strs)
    {
      string strResult = "";
      bool bFirst = true;
      foreach (string str in strs)
      {
        // Every item after the first is preceded by a separator, empty ones too: {"", "a"} gives ";a".
        if (!bFirst)
        {
          strResult += Separator;
        };

        bFirst = false;
        strResult += str;
      }

      return strResult;
    }

    /// <summary>
    /// A null string gives null, "" gives the one-item array {""}, and "a;b" gives {"a", "b"}.
    /// </summary>
    public static string[] FromString(string str)
    {
      if (str == null)
      {
        return null;
      }
      else
      {
        return str.Split(Separator);
      }
    }

    /// <summary>
    /// True only when at least one separator is present; null or empty gives false.
    /// </summary>
    public static bool IsSeparatedString(string str)
    {
      if (string.IsNullOrEmpty(str))
      {
        return false;
      }
      else
      {
        return str.IndexOf(Separator) >= 0;
      }
    }
  }
}
