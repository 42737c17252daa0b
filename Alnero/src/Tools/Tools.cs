/*
 * Packs a text list of 12-hex-digit MAC addresses into a signed binary file. ReadMACs parses each
 * line into twelve nibble bytes and groups the addresses by their first nine nibbles, keeping the
 * last three for each address. WriteMACs holds that same ArrayList, so Main must run the read
 * before the write. The writer emits a version header and then each group's sorted suffixes in
 * chunks of at most 1000. It pads the file to a 1 MiB boundary, signs the whole file with an
 * embedded RSA private key, and checks the signature with the embedded public key.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;

namespace Tools
{
	public class MyComparerClass : IComparer
	{
		/// <summary>
		/// Orders suffix arrays by their first three bytes, compared left to right; for example
		/// {0,15,1} sorts before {1,0,0} because the first byte decides.
		/// </summary>
		int IComparer.Compare( object x, object y )
		{
			byte[] left = (byte[])x;
			byte[] right = (byte[])y;
			
			for(int i=0; i< 3; i++)
			{
				if(left[i] < right[i])
					return -1;
                else if (left[i] > right[i])
                    return 1;
			}

			return 0;
		}
	}

	/// <summary>
	/// One group: root holds the nine leading nibbles shared by every entry in it, and list holds
	/// each address's remaining three nibbles as a byte[3].
	/// </summary>
	public class MACList
	{
		public byte[] root = new byte[9];
		public ArrayList list = new ArrayList();
	}

	public class ReadMACs
	{
		public ArrayList	readedMACs = new ArrayList();

		public void Do( string fileName )
		{
			try
			{
				using ( StreamReader sr = new StreamReader(fileName) )
				{
					int			i;
					int			line=0;
					byte[]		mac;
					byte[]		macTemp		= new byte[12];
					string		readedMAC;
					string		tmp;
					
					while( (tmp = sr.ReadLine()) != null )
					{
						readedMAC = tmp.Trim();
						
						i=0;
						line++;
						macTemp.Initialize();

						// Each character becomes one byte holding a single hex nibble (0 to 15),
						// so "00A0C9" yields 0,0,10,0,12,9. A non-hex character makes the
						// conversion throw, and the outer catch reports it, which ends the read
						// for the rest of the file while keeping the groups already added.
						foreach(char x in readedMAC)
						{
							// The counter is pushed to 13 before breaking so that the length check
							// below can tell a too-long line from one of exactly twelve
							// characters.
							if( i >= 12 )
							{
								i++;
								Console.WriteLine( "MAC address '" + readedMAC + "' to long: Error in line " + line.ToString() );
								break;
							}
							macTemp[i] = (Byte)Convert.ToInt16(x.ToString(), 16);
							i++;
						}

						if( i < 12 )
							Console.WriteLine( "MAC address '" + readedMAC + "' to short: Error in line " + line.ToString() );
						else 
							if( i <= 12 )
							{
								MACList temp = null;
								// Searches the groups in order for one whose root matches all nine
								// leading nibbles; temp stays null if none matches, and a new
								// group is then created.
								foreach( MACList item in readedMACs )
								{
									temp = item;
									for(int j=0; j<9; j++)
									{
										if( temp.root[j] != macTemp[j] )
										{
											temp = null;
											break;
										}
									}
									if( temp != null ) break;
								}

								if( temp == null )
								{
									temp = new MACList();
									Array.Copy(macTemp, 0, temp.root, 0, 9);
									readedMACs.Add(temp);
								}

								mac = new byte[3];
								Array.Copy(macTemp, 9, mac, 0, 3);
								temp.list.Add(mac);
							}
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("The file could not be read:");
				Console.WriteLine(e.Message);
			}
		}
	}

	public class WriteMACs
	{
		private const int MaxNumberInThred = 1000;
		ArrayList		readedMACs;

		public WriteMACs( ArrayList macs )
		{
			readedMACs = macs;
		}

		public void Do( string version, string fileName )
		{
			using( FileStream fs = new FileStream(fileName + ".dat", FileMode.Create) )
			using( BinaryWriter bw = new BinaryWriter(fs) )
			{
				int				i;
				int				number;
				byte[]			tempX;
				int				numberInLastThread;

				// The header is always 20 chars: a longer version string is cut and a shorter one
				// is padded with '\0'. BinaryWriter's default UTF-8 encoding writes one byte per
				// ASCII char.
				for(i=0; i<20; i++)
				{
					if( i < version.Length )
						bw.Write(version[i]);
					else
					{
						bw.Write('\0');
					}
				}

				foreach( MACList item in readedMACs )
				{
					item.list.Sort( new MyComparerClass() );

					number=0;
					numberInLastThread=0;

					foreach( byte[] x in item.list )
					{
						// A chunk header is written before the first suffix and again after every
						// 1000. It holds the root (9 bytes), the chunk's count as a 2-byte short,
						// and the chunk's last suffix (3 bytes). For 2500 suffixes the counts are
						// 1000, 1000 and 500, and the third header carries item 2499.
						if( ( numberInLastThread==0 ) || ( numberInLastThread > MaxNumberInThred -1) )
						{
							foreach( byte y in item.root )
								bw.Write( y );

							if( item.list.Count - number > MaxNumberInThred )
								i = MaxNumberInThred;
							else
								i = item.list.Count - number;

							bw.Write( (short)i );

							numberInLastThread = 0;

							tempX = (byte[])item.list[number + i - 1];
							foreach( byte y in tempX )
								bw.Write( y );
						}

						number++;
						numberInLastThread++;

						foreach( byte y in x )
							bw.Write( y );
					}
				}

				// Pads the file to the next 1 MiB multiple; a file that is already an exact
				// multiple gets a full extra 1 MiB, because the remainder is 0.
				int rounding = (int)(1024*1024 - fs.Length % (1024*1024));
				for(int count =0; count<rounding ;count ++)
				{
					bw.Write('\0');
				}
			
				// Signing rewinds and reads this same stream, so the padding must be written
				// first; FileMode.Create opens the file with read access too.
				SingMACS( fileName, fs );

				bool result = VerifySingMACS( fileName, fs );
				Console.WriteLine("Result - " + result.ToString() );
			}
		}
		
		/// <summary>
		/// Returns the first manifest resource of this assembly whose name ends with the given
		/// suffix, or null when none matches.
		/// </summary>
		private Stream GetSerealizedKey( string name )
		{
			string currentAssembly = Assembly.GetExecutingAssembly().GetName().CodeBase;
			Assembly assem = Assembly.LoadFrom(currentAssembly);
			if(assem != null)
			{
				string[] names =  assem.GetManifestResourceNames();
				if(names != null && names.Length > 0)
				{
					foreach(string resoureName in names)
					{
						if(resoureName.EndsWith(name))
							return assem.GetManifestResourceStream(resoureName);
					}
				}
			}
			return null;
		}

		private bool VerifySingMACS(string filename, Stream dataStream )
		{
			dataStream.Position = 0;

			byte[] hash;
			byte[] dataByte = new byte[dataStream.Length];
            dataStream.Read( dataByte, 0, (int)dataStream.Length );

            RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
			using(Stream s = GetSerealizedKey("PublicKey.bin"))
			{
				byte[] key = new byte[s.Length];
				s.Read(key, 0, (int)s.Length);
				provider.ImportCspBlob(key);
            }

			using( FileStream fs = new FileStream(filename + ".sign", FileMode.Open) )
			{
				hash = new byte[fs.Length];
				fs.Read(hash, 0, (int)fs.Length );

				// The file holds the signature byte-reversed by SingMACS; reversing it again
				// restores the order VerifyData expects, so the two reversals must stay paired.
				Array.Reverse(hash);
			}

			return provider.VerifyData(dataByte, new SHA1CryptoServiceProvider(), hash);
		}

		private void SingMACS(string filename, Stream dataStream )
		{
			dataStream.Position = 0;
			
			RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
			using(Stream s = GetSerealizedKey("PrivateKey.bin"))
			{
				byte[] key = new byte[s.Length];
				s.Read(key, 0, (int)s.Length);
				provider.ImportCspBlob(key);
            }

 			// Writes the public half of the loaded key as comma-separated decimal bytes to
 			// PublicKey.txt in the working directory.
 			using( StreamWriter sw = new StreamWriter("PublicKey.txt"))
			{
				byte[] publicKey = provider.ExportCspBlob(false);
				for(int i=0; i< publicKey.Length; i++)
					sw.Write(publicKey[i].ToString() + ",");
			}
			
			using( FileStream fs =new FileStream( filename + ".sign", FileMode.OpenOrCreate ) )
			{
				SHA1Managed sha1;
				byte[] hash;
				byte[] dataByte;
				byte[] signature;

                sha1 = new SHA1Managed();
				dataByte = new byte[dataStream.Length];
				dataStream.Read(dataByte, 0, (int)dataStream.Length);

				hash = sha1.ComputeHash( dataByte );
				signature = provider.SignHash(hash, CryptoConfig.MapNameToOID("SHA1") );
				Array.Reverse(signature);
				
				fs.Write(signature, 0, signature.Length);
			}
		}
	}

    class CompressMAC
	{		
		[STAThread]
		static void Main(string[] args)
		{
			ReadMACs readMacs = new ReadMACs();
			// The writer keeps a reference to the reader's own list, so it sees the groups that
			// readMacs.Do adds later.
			WriteMACs writeMacs = new WriteMACs( readMacs.readedMACs );

			if( args.Length != 3 )
			{
				Console.WriteLine("The syntax of the command is incorrect.");
				Console.WriteLine("   Use the following syntax 'CompressMACs Version sourceFILE destinationFILE'");
				return;
			}

			// The arguments are version, source and destination; the output goes to the
			// destination name plus ".dat" and ".sign".
			readMacs.Do( args[1] );
			writeMacs.Do( args[0], args[2] );
		}
	}
}
