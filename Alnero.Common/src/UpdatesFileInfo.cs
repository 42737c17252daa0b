/*
 * Describes an update package by name, description, OS, model, version and size, stored as six
 * fixed 256-byte fields. WriteInfo and ReadInfo use the same field order. ReadInfo reads either
 * from an open stream, leaving its position after the sixth field, or from a file that it opens
 * and closes itself.
 */
using System;
using System.IO;
using Alnero.Common;

namespace Alnero.Common
{
  public class UpdatesFileInfo
  {
    private string m_name;
    private string m_description;
    private string m_ModelName;
    private string m_OSName;
    private string m_version;
    private long m_updateSize;

    public UpdatesFileInfo()
    {}

    public UpdatesFileInfo(Stream stream)
    {
      ReadInfo(stream);
    }

    public UpdatesFileInfo(string fileName)
    {
      ReadInfo(fileName);
    }

    public string Name
    {
      set { m_name = value; }
      get { return m_name; }
    }

    public string Description
    {
      set { m_description = value; }
      get { return m_description; }
    }

    public string OSName
    {
      set { m_OSName = value; }
      get { return m_OSName; }
    }

    public string ModelName
    {
      set { m_ModelName = value; }
      get { return m_ModelName; }
    }

    public string Version
    {
      set { m_version = value; }
      get { return m_version; }
    }

    public long Size
    {
      set { m_updateSize = value; }
      get { return m_updateSize; }
    }

    /// <summary>
    /// Size is written as decimal text, so 1048576 becomes the field "1048576".
    /// </summary>
    public void WriteInfo(Stream fs)
    {
      FieldsFile.WriteField(Name, fs);
      FieldsFile.WriteField(OSName, fs);
      FieldsFile.WriteField(ModelName, fs);
      FieldsFile.WriteField(Version, fs);
      FieldsFile.WriteField(Description, fs);
      FieldsFile.WriteField(Size.ToString(), fs);
      fs.Flush();
    }

    public void ReadInfo(string fileName)
    {
      using (var fs = File.OpenRead(fileName))
      {
        ReadInfo(fs);
      }
    }

    /// <summary>
    /// Each call consumes six fields, 1536 bytes when the stream holds them all. Int64.Parse throws
    /// if the size field is empty or not a number, after the other five properties have already
    /// been set.
    /// </summary>
    public void ReadInfo(Stream reader)
    {
      Name = FieldsFile.ReadField(reader);
      OSName = FieldsFile.ReadField(reader);
      ModelName = FieldsFile.ReadField(reader);
      Version = FieldsFile.ReadField(reader);
      Description = FieldsFile.ReadField(reader);
      Size = Int64.Parse(FieldsFile.ReadField(reader));
    }

    /// <summary>
    /// Sets OS, model and version to fixed test values and leaves name, description and size
    /// untouched.
    /// </summary>
    private void TestInit()
    {
      OSName = "Windows CE 5.0";
      ModelName = "L66-CE5";
      Version = "1.2.0.RC2";
    }
  }
}
