using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TuyaSmart.Cloud.Model;
using TuyaSmart.Util;

namespace TuyaSmart {

  /**
   * Domain model class TuyaCredentials. Holds credentials required by Tuya API to login and use cloud functions.
   * */
  public abstract class TuyaCredentials {

    /**
     * Version of the format written by ToStorageString.
     * */
    public static long STRING_ENCODING_VERSION = 1;

    /**
     * Method to login to Tuya and fetch all information and data tokens necessary to call api functions.
     * */
    internal abstract Task<ResponseMessage> UserLogin(TuyaClient client);

    /**
     * Method to logout from Tuya and request client to delete any cached credentials. 
     * */
    internal abstract Task<ResponseMessage> UserLogout(TuyaClient client);

    /**
     * Method to request a Password Reset Code for the specified account.
     * */
    internal abstract Task<ResponseMessage> RequestPasswordResetCode(TuyaClient client);

    /**
     * Method to reset the password for the specified account.
     * */
    internal abstract Task<ResponseMessage> PasswordReset(TuyaClient client, string newPassword, string passwordResetCode);

    /**
     * Property TuyaCredentialType with getter and setter methods.
     * */
    public TuyaCredentialType TuyaCredentialType {
      get; protected internal set;
    }

    /**
     * Property CountryCode with getter and setter methods.
     * */
    public int CountryCode {
      get; protected internal set;
    }

    /**
     * Property Id with getter and setter methods.
     * */
    public string Id {
      get; protected internal set;
    }

    /**
     * Property Password with getter and setter methods.
    * */
    public string Password {
      get; protected internal set;
    }

    /**
     * Property UseEncryption with getter and setter methods.
    * */
    public bool UseEncryption {
      get; protected internal set;
    }

    /**
     * Property AccountId with only getter method.
     * */
    public string AccountId {
      get; private set;
    }

    /**
     * Property Sid with getter and setter methods.
     * */
    protected internal bool Sid {
      get; set;
    }

    /**
     * Property Uid with getter and setter methods.
     * */
    protected internal bool Uid {
      get; set;
    }

    protected TuyaCredentials(TuyaCredentialType tuyaCredentialType, int countryCode, string id, string password, bool useEncryption) {
      this.TuyaCredentialType = tuyaCredentialType;
      this.CountryCode = countryCode;
      this.Id = id;
      this.Password = password;
      this.UseEncryption = useEncryption;
      this.AccountId = ToAccountId(countryCode, id);
    }

    /**
     * Build account id from contry code and account name.
     * */
    public static string ToAccountId(int countryCode, string id) {
      return countryCode + "-" + id;
    }

    /**
     * Get server region with country code.
    * */
    public string Region {
      get {
        // Country code 1 always maps to the "us" server.
        if (this.CountryCode == 1) {
          return "us";
        }

        // Other countries are placed by the first digit of their country code, the world zone:
        // 3 and 4 are Europe, 8 and 9 Asia.
        var zone = this.CountryCode.ToString()[0];

        if (zone == '8' || zone == '9') {
          return "cn";
        }
        else if (zone == '3' || zone == '4') {
          return "de";
        }
        else {
          return "us";
        }
      }
    }

    /**
     * Get necessary data to encrypt your password for the login api call.
    * */
    protected static string EncryptPassword(string password, Dictionary<string,object> keyInfo) {
      
      // With no key info the password is sent as a plain MD5 hex digest instead of being
      // encrypted.
      if (keyInfo == null) {
        return MD5Util.GetMD5HexString(password);
      }

      BigInteger modulus;
      BigInteger exponent;
      BigInteger encryptedMessageBigInteger;
      RSAParameters rsa_param = new RSAParameters();

      // The key arrives as decimal digit strings; converting to unsigned big-endian bytes puts it
      // in RSAParameters form before it is turned back into a BigInteger below.
      rsa_param.Modulus = ToUnsignedBigEndianByteArray(BigInteger.Parse((dynamic)keyInfo["publicKey"]));
      rsa_param.Exponent = ToUnsignedBigEndianByteArray(BigInteger.Parse((dynamic)keyInfo["exponent"]));

      modulus = PrepareBigInteger(rsa_param.Modulus);
      exponent = PrepareBigInteger(rsa_param.Exponent);
      var password_bytes = Encoding.UTF8.GetBytes(MD5Util.GetMD5HexString(password));

      // This is raw RSA with no padding: the UTF-8 bytes of the 32-character MD5 hex digest are
      // read as one unsigned number and raised to the exponent mod the modulus.
      encryptedMessageBigInteger = BigInteger.ModPow(
          PrepareBigInteger(password_bytes),
          exponent, modulus
      );

      // ToByteArray is little-endian and may add a trailing zero sign byte when the top bit is
      // set; dropping it and reversing yields unsigned big-endian bytes for the hex string.
      var encrypted = encryptedMessageBigInteger.ToByteArray();
      if (encrypted[encrypted.Length - 1] == 0)
          Array.Resize(ref encrypted, encrypted.Length - 1);

      Array.Reverse(encrypted);

      return HexStrings.BytesToHexString(encrypted);
    }

    /// <summary>
    /// A zero byte is put in front before reversing so it becomes the most significant byte, which
    /// keeps the value non-negative even when the first input byte is 0x80 or higher.
    /// </summary>
    private static BigInteger PrepareBigInteger(byte[] unsignedBigEndian) {
      var newKey = new byte[unsignedBigEndian.Length + 1];
      Buffer.BlockCopy(unsignedBigEndian, 0, newKey, 1, unsignedBigEndian.Length);
      Array.Reverse(newKey);
      return new BigInteger(newKey);
    }

    private static byte[] ToUnsignedBigEndianByteArray(BigInteger value) {
      var valueByteArray = value.ToByteArray();
      // A last byte of zero is only the sign byte BigInteger.ToByteArray adds, so it is removed;
      // otherwise the bytes are only reversed.
      if (valueByteArray[valueByteArray.Length - 1] != 0) {
        if (BitConverter.IsLittleEndian)
          Array.Reverse(valueByteArray);

        return valueByteArray;
      }

      var newArray = new byte[valueByteArray.Length - 1];
      Array.Copy(valueByteArray, 0, newArray, 0, newArray.Length);

      if (BitConverter.IsLittleEndian)
        Array.Reverse(newArray);

      return newArray;
    }

    /// <summary>
    /// Six comma-separated fields: version, type, country code, Base64 Id, Base64 Password,
    /// UseEncryption, e.g. "1,Email,49,&lt;b64&gt;,&lt;b64&gt;,True". Id and Password are Base64
    /// encoded so commas inside them cannot split the fields.
    /// </summary>
    public string ToStorageString() {
      var sb = new StringBuilder();
      sb.Append(STRING_ENCODING_VERSION).Append(',');
      sb.Append(this.TuyaCredentialType).Append(',');
      sb.Append(this.CountryCode.ToString()).Append(',');
      sb.Append(Base64.EncodeTo64(this.Id)).Append(',');
      sb.Append(Base64.EncodeTo64(this.Password)).Append(',');
      sb.Append(this.UseEncryption.ToString());

      return sb.ToString();
    }

    /// <summary>
    /// Returns null instead of throwing when the field count, version, type, country code or flag
    /// is invalid; only the Email type can be rebuilt.
    /// </summary>
    public static TuyaCredentials FromStorageString(string storageString) {
      var parts = storageString.Split(',');
      if (parts.Length != 6)
        return null;

      if (parts[0] != STRING_ENCODING_VERSION.ToString())
        return null;

      TuyaCredentialType tuyaCredentialType;
      if (!Enum.TryParse(parts[1], out tuyaCredentialType))
        return null;

      int countryCode;
      if (!int.TryParse(parts[2], out countryCode))
        return null;

      if (tuyaCredentialType == TuyaCredentialType.Email) {
        bool useEncryption;
        if (!bool.TryParse(parts[5], out useEncryption))
          return null;

        return new Cloud.TuyaEmailCredentials(countryCode, Base64.DecodeFrom64(parts[3]), Base64.DecodeFrom64(parts[4]), useEncryption); 
      }

      return null;
    }
  }

}
