/*
 * Loads the device's licence data (OS name, model name, model number and version) from a file of
 * four fixed 256-byte fields. When no file exists, it first writes one with test values.
 * WriteToStream emits the same four fields in the same order, so its output matches the layout
 * ReadFromFile expects.
 */
using System;
using System.IO;


namespace Alnero.Common
{
  public struct Model
  {
    public const string L66_DisplayName = "L66-CE6";
    public const string C36SX_DisplayName = "C36SX-CE6";
    public const string LX_DisplayName = "LX-CE6";
    public const string VPC_DisplayName = "VPC-CE6";
  }

  public enum ModelEnum
  {
    /// <summary>
    /// The zero value is L66, so an unset Model reads as L66, not Undefined.
    /// </summary>
    Undefined = -1, 
    L66 = 0,
    C36SX = 1,
    LX = 2,
    VPC = 3
  }

  public class LicenceFile
  {
    private ModelEnum m_Model;
    private string m_ModelName;
    private string m_OSName;
    private string m_version;

    public LicenceFile()
    {}

    public void Init(string filePath)
    {
      ReadFromFile(filePath);
    }

    public string OSName
    {
      set { m_OSName = value; }
      get { return m_OSName; }
    }

    public ModelEnum Model
    {
      set { m_Model = value; }
      get { return m_Model; }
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

    /// <summary>
    /// Writes the model as its number, for example "0" for L66, while WriteFile writes the name
    /// "L66". Enum.Parse in ReadFromFile accepts both forms.
    /// </summary>
    public void WriteToStream(Stream stream)
    {
      FieldsFile.WriteField(OSName, stream);
      FieldsFile.WriteField(ModelName, stream);
      FieldsFile.WriteField(((int)Model).ToString(), stream);
      FieldsFile.WriteField(Version, stream);

      stream.Flush();
    }

    #region read/write licence file
    /// <summary>
    /// Enum.Parse throws on an empty or unknown model name. An undefined number such as "7" is
    /// accepted and becomes (ModelEnum)7.
    /// </summary>
    private void ReadFromFile(string filePath)
    {
      if (!File.Exists(filePath))
      {
        WriteTestFile(filePath);
      }

      using (var reader = File.OpenRead(filePath))
        {
          OSName = FieldsFile.ReadField(reader);
          ModelName = FieldsFile.ReadField(reader);
          string strModel = FieldsFile.ReadField(reader);
          Model = (ModelEnum)Enum.Parse(typeof(ModelEnum), strModel);
          Version = FieldsFile.ReadField(reader);
        }
    }

    /// <summary>
    /// Sets all four properties before writing, so after Init on a new path the object holds these
    /// same values.
    /// </summary>
    private void WriteTestFile(string filePath)
    {
      OSName = Environment.OSVersion.ToString();
      Model = ModelEnum.L66;
      ModelName = "L66-CE5";
      Version = "1.1.0.RC2";

      WriteFile(filePath);
    }

    private void WriteFile(string filePath)
    {
      // Creates the folder first, so a missing Data folder under the default DataPath does not
      // stop the write.
      Directory.CreateDirectory(Path.GetDirectoryName(filePath));

      using (var writer = File.Create(filePath))
        {
          FieldsFile.WriteField(OSName, writer);
          FieldsFile.WriteField(ModelName, writer);
          FieldsFile.WriteField(Model.ToString(), writer);
          FieldsFile.WriteField(Version, writer);

          writer.Flush();
        }
    }
    #endregion
  }
}
