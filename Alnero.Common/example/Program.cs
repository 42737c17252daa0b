using System;

namespace Alnero.Common.Example
{
  /// <summary>
  /// Prints the licence of the data folder given as the argument (macs.dat; a test licence is created there when it is missing).
  /// </summary>
  class Program
  {
    static void Main(string[] args)
    {
      GlobalSettings.DataPath = args.Length > 0 ? args[0] : "";
      GlobalSettings.InitLicenceFile();
      LicenceFile licence = GlobalSettings.Licence;
      Console.WriteLine("OS name: {0}\nModel name: {1}\nModel: {2}\nVersion: {3}", licence.OSName, licence.ModelName, licence.Model, licence.Version);
    }
  }
}
