/*
 * Converts a text file of hexadecimal MAC addresses into a compact binary .dat file, then signs
 * that file with RSA. ReadMACs turns each line into 12 nibble values and groups the lines by their
 * first nine nibbles, keeping the last three nibbles as a tail in a MACList. WriteMACs writes a
 * licence header, then writes each group's sorted tails in chunks of up to 1000. It pads the
 * stream to a 1 MiB boundary, signs it with a private key and checks the signature with a public
 * key. Main passes one shared ArrayList from reader to writer, so reading must finish before
 * writing starts.
 */
using System;
using System.Collections;
using System.IO;
using Alnero.Common;

namespace Alnero.Utils
{
    /// <summary>
    /// Orders tail arrays by comparing their first three bytes in turn; each tail holds three
    /// nibble values, so tails sort like 3-digit hex numbers, e.g. {0,15,1} comes before {1,0,0}.
    /// </summary>
    public class MyComparerClass : IComparer
    {
        // implementation of comparer for macs
        int IComparer.Compare(Object x, Object y)
        {
            byte[] x1 = (byte[]) x;
            byte[] y1 = (byte[]) y;
            for (int i = 0; i < 3; i++)
            {
                if (x1[i] < y1[i])
                {
                    return -1;
                }
                else if (x1[i] > y1[i])
                {
                    return 1;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// One group of MAC addresses that share the same first nine nibbles; root holds those nine
    /// values and list holds one 3-byte tail per address.
    /// </summary>
    public class MACList
    {
        public byte[] root = new byte[9];
        public ArrayList list = new ArrayList(); // rest of mac

        public MACList()
        {
        }
    }

    public class ReadMACs
    {
        /// <summary>
        /// Each element is a MACList, and groups appear in the order their roots first occur in the
        /// file.
        /// </summary>
        public ArrayList readedMACs = new ArrayList(); // list with all macs

        public ReadMACs()
        {
        }

        public void Do(string fileName)
        {
            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    int i;
                    int line = 0;
                    byte[] tempArray;
                    // A reused buffer that receives one nibble value per hex digit; lines shorter
                    // than 12 digits are skipped, so stale values from an earlier line are never
                    // stored.
                    byte[] one = new byte[12];
                    String strLine;
                    String tempStrLine;

                    while ((strLine = sr.ReadLine()) != null)
                    {
                        // Only outer whitespace is removed, so a separator inside the line, such
                        // as ':', is parsed as a digit.
                        tempStrLine = strLine.Trim();
                        i = 0;
                        line++;
                        one.Initialize();
                        foreach (char charCode in tempStrLine)
                        {
                            if (i >= 12)
                            {
                                Console.WriteLine("MAC address '" + tempStrLine + "' to long: Error in line " + line);
                                // Pushing i to 13 lets the length checks below skip this line
                                // without also printing the too-short message.
                                i++;
                                break;
                            }
                            // Each hex character becomes a value 0-15, e.g. 'A' gives 10; a
                            // non-hex character throws, the catch below ends reading of the whole
                            // file, and the groups already built are kept.
                            one[i] = Convert.ToByte(Convert.ToInt16(charCode.ToString(), 16));
                            i++;
                        }
                        if (i < 12) // check lenght
                        {
                            Console.WriteLine("MAC address '" + tempStrLine + "' to short: Error in line " + line);
                            continue;
                        }
                        if (i > 12)
                        {
                            continue;
                        }
                        MACList newList = null;
                        // Linear search comparing all nine root nibbles; newList is left null when
                        // no existing group matches.
                        foreach (MACList newMACList in this.readedMACs)
                        {
                            newList = newMACList;
                            for (int j = 0; j < 9; j++)
                            {
                                if (newList.root[j] != one[j])
                                {
                                    newList = null;
                                    break;
                                }
                            }
                            if (newList != null)
                            {
                                break;
                            }
                        }
                        if (newList == null)
                        {
                            newList = new MACList();
                            Array.Copy(one, 0, newList.root, 0, 9);
                            this.readedMACs.Add(newList);
                        }
                        // A fresh array per tail is needed because one is reused for the next
                        // line; duplicate addresses are added again, not merged.
                        tempArray = new byte[3];
                        Array.Copy(one, 9, tempArray, 0, 3);
                        newList.list.Add(tempArray);
                    }
                }
            }
            catch (Exception e)
            {
                // Let the user know what went wrong.
                Console.WriteLine("The file could not be read:");
                Console.WriteLine(e.Message);
            }
        }
    }

    public class WriteMACs
    {
        /// <summary>
        /// Largest number of tails written under a single chunk header.
        /// </summary>
        private const int MaxNumberInThread = 1000;
        private ArrayList readedMACs; // list with all macs
        // constructor - get list with macs
        public WriteMACs(ArrayList macs)
        {
            this.readedMACs = macs;
        }

        // write and sign file
        public void Do(string modelName, string OSName, string version, string fileName)
        {
            int len;
            int counter;
            string fNameWriter = fileName + ".dat";
            int sizeBytes;
            LicenceFile licence = new LicenceFile();

            licence.ModelName = modelName;
            licence.OSName = OSName;
            licence.Version = version;

            // An unknown model throws before any output file is created.
            if (modelName == "C36SX-CE6")
                licence.Model = ModelEnum.C36SX;
            else if (modelName == "L66-CE6")
                licence.Model = ModelEnum.L66;
            else if (modelName == "LX-CE6")
                licence.Model = ModelEnum.LX;
            else if (modelName == "VPC-CE6")
                licence.Model = ModelEnum.VPC;
            else
                throw new Exception("Unknown platform - " + modelName);
            using (FileStream streamOut = new FileStream(fNameWriter, FileMode.Create))
            using (BinaryWriter writer = new BinaryWriter(streamOut))
            {
                // The licence header goes first, ahead of all MAC chunks.
                licence.WriteToStream(streamOut);
                // write all mac in file
                foreach (MACList currList in readedMACs)
                {
                    // Sorting makes tails ascend within each chunk, so the tail stored in the
                    // chunk header is the chunk's largest.
                    currList.list.Sort(new MyComparerClass());
                    len = 0;
                    counter = 0;
                    foreach (byte[] m in currList.list)
                    {
                        // A header is written before the first tail and after every 1000 tails;
                        // e.g. 2500 tails give chunks of 1000, 1000 and 500 (len 0, 1000, 2000).
                        if (counter == 0 || (counter > (MaxNumberInThread - 1)))
                        {
                            foreach (byte m1 in currList.root)
                            {
                                writer.Write(m1);
                            }
                            // thread end cursor
                            if ((currList.list.Count - len) > MaxNumberInThread)
                            {
                                sizeBytes = MaxNumberInThread;
                            }
                            else
                            {
                                sizeBytes = currList.list.Count - len;
                            }
                            // Each header is 9 root bytes, a 2-byte count, then the chunk's last
                            // tail, followed by count tails of 3 bytes each.
                            writer.Write((Int16) sizeBytes);
                            counter = 0;
                            // For the chunk starting at len 1000 with size 1000, this reads
                            // list[1999].
                            byte[] last = (byte[]) currList.list[len + sizeBytes - 1];
                            foreach (byte m1 in last)
                            {
                                writer.Write(m1);
                            }
                        }
                        len++;
                        counter++;
                        foreach (byte m1 in m)
                        {
                            writer.Write(m1);
                        }
                    }
                }
                // pad with zeros up to the 1 Mb segment
                int free = (1048576 - (int) (streamOut.Length % 1048576L));
                // Example: a length of 1,500,000 leaves 451,424 past the boundary, so free is
                // 597,152 and the file grows to 2,097,152 bytes; each '\0' is written as one byte
                // under the writer's default UTF-8 encoding.
                for (int i = 0; i < free; i++)
                {
                    writer.Write('\0');
                }
                // Both methods rewind and reread the whole stream, so the signature covers the
                // header, chunks and padding.
                SingMACS(fileName, streamOut);
                bool test = VerifySingMACS(fileName, streamOut);
                Console.WriteLine("Result - " + test);
            }
        }

        private Stream GetSerealizedKey(string name)
        {
            // Key files are looked up in the folder of the running assembly, not in the working
            // directory.
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;
            return new FileStream(path + name, FileMode.Open, FileAccess.Read);
        }

        private bool VerifySingMACS(string filename, Stream dataStream)
        {
            // Signing left the position at the end, so the stream is rewound before it is read
            // again.
            dataStream.Position = 0;
            byte[] data = new byte[dataStream.Length];
            dataStream.Read(data, 0, (int)dataStream.Length);
            byte[] bytesSignedData;
            
            System.Security.Cryptography.RSACryptoServiceProvider RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();
            using (Stream keyStream = GetSerealizedKey("PublicKey.bin"))
            {
                byte[] key = new byte[keyStream.Length];
                keyStream.Read(key, 0, (int)keyStream.Length);
                RSAalg.ImportCspBlob(key);
            }
            using (FileStream signStream = new FileStream(filename + ".sign", FileMode.Open, FileAccess.Read))
            {
                bytesSignedData = new byte[signStream.Length];
                signStream.Read(bytesSignedData, 0, (int)signStream.Length);
                // Reverses the byte order that SingMACS applied when it wrote the signature.
                Array.Reverse(bytesSignedData);
            }


            return RSAalg.VerifyData(data, new System.Security.Cryptography.SHA1CryptoServiceProvider(), bytesSignedData);
        }

        private void SingMACS(string filename, Stream dataStream)
        {
            dataStream.Position = 0;
            System.Security.Cryptography.RSACryptoServiceProvider RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();
            using (Stream keyStream = GetSerealizedKey("PrivateKey.bin"))
            {
                byte[] key = new byte[keyStream.Length];
                keyStream.Read(key, 0, (int)keyStream.Length);
                RSAalg.ImportCspBlob(key);
            }
            // Saves the public part of the loaded key as comma-separated decimal bytes in the
            // working directory, replacing any earlier copy.
            using (StreamWriter keyTextStream = new StreamWriter("PublicKey.txt"))
            {
                byte[] pubkey = RSAalg.ExportCspBlob(false);
                foreach (byte p in pubkey)
                {
                    keyTextStream.Write(p.ToString() + ",");
                }
            }
            // CreateNew throws if the .sign file already exists, and the exception reaches Main's
            // handler after the .dat file has been written.
            using (FileStream fs = new FileStream(filename + ".sign", FileMode.CreateNew))
            using (System.Security.Cryptography.SHA1Managed hashAlgorithm = new System.Security.Cryptography.SHA1Managed())
            {
                byte[] data = new byte[dataStream.Length];
                dataStream.Read(data, 0, (int)dataStream.Length);
                byte[] arraydata = hashAlgorithm.ComputeHash(data);
                // Signs the SHA1 hash of the data; VerifyData recomputes SHA1 over the same bytes,
                // so the two match.
                byte[] bytesSignedData = RSAalg.SignHash(arraydata, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"));
                Array.Reverse(bytesSignedData);
                fs.Write(bytesSignedData, 0, bytesSignedData.Length);
            }
        }
    }

    class CompressMACs
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                ReadMACs reader = new ReadMACs();
                // The writer holds the same ArrayList reference that reader.Do fills later.
                WriteMACs writer = new WriteMACs(reader.readedMACs);

                if (args.Length != 5)
                {
                    Console.WriteLine("The syntax of the command is incorrect:" + args.Length);
                    Console.WriteLine("   Use the following syntax 'CompressMACs  ModelName OSNAme Version sourceFILE destinationFILE'");
                }
                else
                {
                    // Argument 3 is the source text file and argument 4 is the base name for the
                    // .dat and .sign files; read errors are handled inside reader.Do, so writing
                    // still runs on whatever was parsed.
                    reader.Do(args[3]);
                    writer.Do(args[0], args[1], args[2], args[4]);
                }
            }
            catch (Exception e)
            {
                Console.Write("Exception was occuried:" + e.ToString());
                Logger.Log.Error("CompressMACs: Progarm.Main error - '" + e.ToString() + "'.");
            }
        }
    }
}
