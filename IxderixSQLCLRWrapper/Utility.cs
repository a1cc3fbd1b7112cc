/*
 * Provides string checks, a reversible character XOR, a hex text encoding, and gzip-compressed XML
 * file storage. The key-store classes use these together: on save each field is XORed with a key
 * derived from the machine name, hex-encoded, then serialized and compressed; on load the steps
 * run in reverse.
 */
using Ixderix.SecureData.Enterprise.SqlClr;
using System;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text;

namespace IxderixSQLCLRWrapper
{
  public class Utility
  {
    public static bool IsEmptyOrNull(string arg)
    {
      if (arg == null || arg.Length == 0) return true;

      return false;
    }

    /// <summary>
    /// Returns false for null and for empty strings, so an empty argument counts as absent.
    /// </summary>
    public static bool NotNull(string arg)
    {
      if (arg == null || arg.Length == 0) return false;

      return true;
    }

    /// <summary>
    /// Each character is XORed with the key character at the same index modulo the key length.
    /// Running the result through again with the same seed restores the input. For example, with
    /// seed "PC1" the key has 23 characters, so input index 23 reuses key[0]. A null seed leaves a
    /// 20-character key.
    /// </summary>
    public static string encryptDecrypt(string input, string seed)
    {
      if (input == null) return null;
      char[] key = ("KEY_PREFIX" + seed + "KEY_SUFFIX").ToCharArray();
      char[] output = new char[input.Length];
      for (int i = 0; i < input.Length; i++)
      {
        output[i] = (char)(input[i] ^ key[i % key.Length]);
      }
      return new string(output);
    }

    /// <summary>
    /// Each character becomes uppercase hex with no padding, and every value is followed by a
    /// space, so "AB" gives "41 42 " and "" gives "".
    /// </summary>
    public static string GetHexString(string input)
    {
      if (input == null) return null;
      StringBuilder myBuilder = new StringBuilder();
      foreach (char c in input.ToCharArray())
      {
        int tmp = Convert.ToInt32(c);
        string hex = String.Format("{0:X}", tmp);
        myBuilder.Append(hex + " ");
      }

      return myBuilder.ToString();
    }

    /// <summary>
    /// Reverses GetHexString; empty entries from the trailing space are dropped, and a non-hex
    /// token makes Convert.ToInt32 throw FormatException.
    /// </summary>
    public static string GetStringFromHex(string input)
    {
      if (input == null) return null;
      StringBuilder myBuilder = new StringBuilder();
      string[] hexValuesSplit = input.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

      foreach (String hex in hexValuesSplit)
      {
        string value = ((char)Convert.ToInt32(hex, 16)).ToString();
        myBuilder.Append(value);
      }

      return myBuilder.ToString();
    }

    public static void WriteToXmlZipFile<T>(string filePath, T objectToWrite) where T : new()
    {
      // File.Create overwrites an existing file. Disposal runs inside out, so the writer flushes
      // into the gzip stream before the gzip trailer is written and the file closes.
      using (FileStream outfile = File.Create(filePath))
      {
        using (GZipStream gzipStream = new GZipStream(outfile, CompressionMode.Compress))
        {
          using (StreamWriter streamWriter = new StreamWriter(gzipStream))
          {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(streamWriter, objectToWrite);
          }
        }
      }
    }

    public static T ReadFromXmlZipFile<T>(string filePath) where T : new()
    {
      using (FileStream infile = File.OpenRead(filePath))
      {
        // leaveOpen is true here, but the outer using still closes the file stream.
        using (GZipStream gzipStream = new GZipStream(infile, CompressionMode.Decompress, true))
        {
          using (StreamReader streamReader = new StreamReader(gzipStream))
          {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(streamReader);
          }
        }
      }
    }

    [Serializable]
    public class MyFileCryptoKey
    {
      public List<MyCryptoKey> KeyStore { get; set; }

      /// <summary>
      /// Encodes in place, writes, then decodes again, so the caller's object holds plain values
      /// once the call returns normally.
      /// </summary>
      public static void SaveKeyStore(string fileName, MyFileCryptoKey ks)
      {
        ks.EncryptKeyStore();
        Utility.WriteToXmlZipFile<MyFileCryptoKey>(fileName, ks);
        ks.DecryptKeyStore();
      }

      public static MyFileCryptoKey ReadKeyStore(string fileName)
      {
        MyFileCryptoKey returnValue = Utility.ReadFromXmlZipFile<MyFileCryptoKey>(fileName);
        returnValue.DecryptKeyStore();
        return returnValue;
      }

      /// <summary>
      /// Fields are XORed, then hex-encoded, so the file holds only space-separated hex digits.
      /// Null fields stay null because both helpers return null for null. The key depends on
      /// Environment.MachineName, so a file read on a machine with another name decodes to
      /// different text.
      /// </summary>
      private void EncryptKeyStore()
      {
        for (int i = 0; i < KeyStore.Count; i++)
        {
          KeyStore[i].URL = Utility.GetHexString(Utility.encryptDecrypt(KeyStore[i].URL, Environment.MachineName));
          KeyStore[i].Password = Utility.GetHexString(Utility.encryptDecrypt(KeyStore[i].Password, Environment.MachineName));
          KeyStore[i].KeyName = Utility.GetHexString(Utility.encryptDecrypt(KeyStore[i].KeyName, Environment.MachineName));
          KeyStore[i].UserName = Utility.GetHexString(Utility.encryptDecrypt(KeyStore[i].UserName, Environment.MachineName));
          KeyStore[i].Identifier = Utility.GetHexString(Utility.encryptDecrypt(KeyStore[i].Identifier, Environment.MachineName));
        }
      }

      /// <summary>
      /// Reverses EncryptKeyStore: hex is decoded first, then the same XOR is applied.
      /// </summary>
      private void DecryptKeyStore()
      {
        for (int i = 0; i < KeyStore.Count; i++)
        {
          KeyStore[i].URL = Utility.encryptDecrypt(Utility.GetStringFromHex(KeyStore[i].URL), Environment.MachineName);
          KeyStore[i].Password = Utility.encryptDecrypt(Utility.GetStringFromHex(KeyStore[i].Password), Environment.MachineName);
          KeyStore[i].KeyName = Utility.encryptDecrypt(Utility.GetStringFromHex(KeyStore[i].KeyName), Environment.MachineName);
          KeyStore[i].UserName = Utility.encryptDecrypt(Utility.GetStringFromHex(KeyStore[i].UserName), Environment.MachineName);
          KeyStore[i].Identifier = Utility.encryptDecrypt(Utility.GetStringFromHex(KeyStore[i].Identifier), Environment.MachineName);
        }
      }
    }

    [Serializable]
    public class MyCryptoKey
    {
      public string UserName { get; set; }

      public string Password { get; set; }

      public string URL { get; set; }

      public string KeyName { get; set; }

      public string Identifier { get; set; }

      /// <summary>
      /// Shows the key name wherever the object is turned into text.
      /// </summary>
      public override string ToString()
      {
        return KeyName;
      }
    }
  }
}
