/*
 * Hashing helpers that return hex strings: SHA-1 of a string's UTF-8 bytes, and MD5 of a file's
 * contents read as a stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Agent.InstrumentConfigReporter.Util {
  public class HashCalculator {
    public static string SHA1HashStringForUTF8String(string s) {
      //Parse String to UTF8
      byte[] stringBytes = Encoding.UTF8.GetBytes(s);

      using (var sha1 = SHA1.Create()) {
        var hashBytes = sha1.ComputeHash(stringBytes);

        return HexStringFromBytes(hashBytes);
      }
    }

    private static String HexStringFromBytes(byte[] bytes) {
      var hex = new StringBuilder();
      foreach (byte b in bytes) {
        // Two lowercase hex digits per byte, so the 20-byte SHA-1 gives 40 characters and byte
        // 0x0A becomes "0a".
        string hexValue = b.ToString("x2");
        hex.Append(hexValue);
      }

      return hex.ToString();
    }

    public static string CalculateMd5FileHash(string localFileName) {
      using (var md5 = MD5.Create()) {
        using (var stream = File.OpenRead(localFileName)) {
          byte[] hash = md5.ComputeHash(stream);
          var stringBuilder = new StringBuilder(2 * hash.Length);
          foreach (var t in hash) {
            // Uppercase here, unlike the SHA-1 helper, so the 16-byte MD5 gives 32 characters and
            // byte 0x0A becomes "0A".
            stringBuilder.AppendFormat("{0:X2}", t);
          }

          return stringBuilder.ToString();
        }
      }
    }
  }

  public class FileHashResult {
    public string FileHash { get; set; }
  }
}
