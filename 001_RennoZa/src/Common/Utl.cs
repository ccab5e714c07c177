/*
 * Splits file paths into directory, base name and extension, and decrypts bytes with Rijndael
 * using the class's static Key and IV arrays. The four-output SplitPath chains the two-output
 * SplitPath into SplitName, so the directory keeps its trailing separator and the extension keeps
 * its dot. DecryptString pushes ciphertext through a write-mode CryptoStream into a MemoryStream
 * and reads the result back as ASCII text. LoadLicenseFile reads a whole file into bytes, hands
 * them to DecryptString and reports whether this finished without an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

  namespace Common
  {
    public class Utl
    {
    // split path into directory and file name
    //
    public static void SplitPath( string path, out string dir, out string name )
    {
      int c = path.Length;
      // Scans backward until it finds a backslash, slash or colon, leaving c just past it, or 0 if
      // there is none: "C:\dir\a.txt" gives "C:\dir\" and "a.txt", while "a.txt" gives "" and
      // "a.txt".
      for( ; c > 0; c-- )
      {
        char ch = path[c-1];
        if( ch == '\\' || ch == '/' || ch == ':' ) break;
      }
      dir = path.Substring( 0, c );
      name = path.Substring( c );
    }

    // split a path into directory, base name (without extension)
    // and extension (including .)
    //
    public static void SplitPath( string path, out string dir, out string basename,
      out string ext )
    {
      string name;
      SplitPath( path, out dir, out name );
      SplitName( name, out basename, out ext );
    }

    // split a name into base name (without extension)
    // and extension (including .)
    //
    public static void SplitName( string name, out string basename, out string ext)
    {
      // Only the last dot counts, so "a.tar.gz" gives "a.tar" and ".gz", and ".cfg" gives an empty
      // base name.
      int dot = name.LastIndexOf( '.' );
      if( dot >= 0 )
      {
        basename = name.Substring( 0, dot );
        ext = name.Substring( dot );
      }
      else
      {
        basename = name;
        ext = "";
      }
    }

    private static byte[] EncryptString( string clearText )
    {
      MemoryStream ms = new MemoryStream();

      RijndaelManaged RM = new RijndaelManaged();
      CryptoStream cs = new CryptoStream( ms, RM.CreateEncryptor( Key, IV ),
        CryptoStreamMode.Write );

      StreamWriter writer = new StreamWriter(cs);
      writer.Write(clearText);
      writer.Close();
      // Closing the writer and the CryptoStream first flushes the final padded block into ms, and
      // ToArray still works on a closed MemoryStream.
      cs.Close();
      ms.Close();
      byte[] encryptedData = ms.ToArray();
      return encryptedData;
    }

    public static string DecryptString( byte[] encryptedData )
    {
      MemoryStream ms = new MemoryStream();

      RijndaelManaged RM = new RijndaelManaged();
      CryptoStream cs = new CryptoStream( ms, RM.CreateDecryptor( Key, IV ),
        CryptoStreamMode.Write );

      cs.Write( encryptedData, 0, encryptedData.Length );
      // Closing the CryptoStream writes the final block and removes padding, so ms holds the
      // complete plaintext only after this call.
      cs.Close();
      ms.Close();

      byte[] decryptedData = ms.ToArray();

      // ASCII decoding turns any byte above 127 into '?'.
      string originalText = System.Text.Encoding.ASCII.GetString( decryptedData );
      return originalText;
    }

    public enum LicensePermissionType
    {
      None = 0x00,
      Execute = 0x01,
      Script = 0x02,
      All = 0x03
    }

    private static bool LoadLicenseFile( string file, out string name, out LicensePermissionType permissions )
    {
      bool success = false;

      name = null;
      permissions = LicensePermissionType.None;

      try
      {
        byte[] encryptedData = null;
        using( FileStream fs = new FileStream( file, FileMode.Open, FileAccess.Read ) )
        {
          BinaryReader br = new BinaryReader( fs );
          FileInfo fi = new System.IO.FileInfo( file );
          // The file length is cast to int, so the whole file is read into one array.
          int nb = (int) fi.Length;
          encryptedData = br.ReadBytes( nb );
        }
        string decrypted = DecryptString( encryptedData );

        success = true;
      }
      catch( Exception )
      {
        success = false;
      }
      return success;
    }

    /// <summary>
    /// A 32-byte key selects 256-bit Rijndael, and the 16-byte IV matches the default 128-bit block
    /// size.
    /// </summary>
    private static byte[] Key = new byte[32];
    private static byte[] IV = new byte[16];
  }
  }
