/*
 * Writes and reads fixed 256-byte UTF-8 text fields, so a record is a plain run of fields read
 * back in the order they were written. Text is zero-padded or cut off at 256 bytes.
 */
using System;
using System.Text;
using System.IO;

namespace Alnero.Common
{
  public class FieldsFile
  {
    private const int cFieldSize = 256;

    /// <summary>
    /// A null value is written as an all-zero field, which reads back as "". Text longer than 256
    /// bytes is truncated at the byte level.
    /// </summary>
    public static void WriteField(string value, Stream writer)
    {
      if (value == null)
      {
        value = "";
      }

      byte[] valueBody = new byte[cFieldSize];
      byte[] valueBytes = Encoding.UTF8.GetBytes(value);

      Buffer.BlockCopy(valueBytes, 0, valueBody, 0, 
        valueBytes.Length < valueBody.Length ? valueBytes.Length : valueBody.Length);

      writer.Write(valueBody, 0, valueBody.Length);
    }

    public static string ReadField(Stream reader)
    {
      byte[] valueBody = new byte[cFieldSize];
      // Reads until the field is full or the stream ends; a short field leaves zeros, which read as its end.
      int offset = 0, read = 1;
      while (offset < valueBody.Length && read > 0)
      {
        read = reader.Read(valueBody, offset, valueBody.Length - offset);
        offset += read;
      }
      // The first zero byte ends the text; a field with no zero byte uses all 256 bytes.
      int findZero = Array.IndexOf(valueBody, (byte)0);
      if (findZero < 0)
      {
        findZero = valueBody.Length;
      }
      return Encoding.UTF8.GetString(valueBody, 0, findZero);
    }
  }
}
