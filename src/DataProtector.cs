using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GarsaLio.GalvoNix
{
  /// <summary>
  /// Wraps the Windows data protection api for machine or user specific encryption.
  /// </summary>
  public class DataProtector
  {

    #region Data Privates

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DATA_BLOB
    {
      public Int32 cbData;
      public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CRYPTPROTECT_PROMPTSTRUCT
    {
      public Int32 cbSize;
      public Int32 dwPromptFlags;
      public IntPtr hwndApp;
      public String szPrompt;
    }

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, String szDataDescr,
    ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved,
    ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct, Int32 dwFlags,
    ref DATA_BLOB pDataOut);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, String szDataDescr,
    ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved,
    ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct, Int32 dwFlags,
    ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern unsafe Int32 FormatMessage(
    Int32 dwFlags, ref IntPtr lpSource,
    Int32 dwMessageId, Int32 dwLanguageId,
    ref String lpBuffer, Int32 nSize,
    IntPtr* Arguments);

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    private Store _store;
    #endregion

    public DataProtector( Store store )
    {
      _store = store;
    }

    #region Convienence methods for text data

    /// <summary>
    /// Encrypt a simple string using machine specific encryption and 
    /// optional encoding of original string.
    /// </summary>
    /// <param name="dataToEncrypt">The string to encrypt.</param>
    /// <param name="encodingPhrase">The symetrical phrase used to add entropy
    ///  or null to use default entropy.</param>
    /// <returns>Encrypted string (Can only be decrypted on the same machine
    /// with the same encodingPhrase.</returns>
    public static string Encrypt(string dataToEncrypt, string encodingPhrase )
    {
      if (string.IsNullOrEmpty(dataToEncrypt))
      {
        return null;
      }
      Encoding enc = Encoding.Unicode;
      byte[] clearData = enc.GetBytes(dataToEncrypt);
      byte[] entropyData = new byte[] { };  //default to existing entropy 
      if (!string.IsNullOrEmpty(encodingPhrase))
      {
        entropyData = enc.GetBytes(encodingPhrase);
      }

      DataProtector protector = new DataProtector(Store.MachineStore);

      byte[] encryptedData = protector.Encrypt(clearData, entropyData);		// encrypt


      return Convert.ToBase64String(encryptedData);

    }


    /// <summary>
    /// Decrypts a simple string using machine specific encryption and 
    /// optional encoding of original string.
    /// </summary>
    /// <param name="dataToDecrypt">The string to decrypt.</param>
    /// <param name="encoderPhrase">The symetrical phrase used to add entropy
    ///  or null to use default entropy.</param>
    /// <returns>Null if decrypt fails or string successfully decrypted.</returns>
    public static string Decrypt( string dataToDecrypt, string encoderPhrase )
    {
      Encoding enc = Encoding.Unicode;

      byte[] decryptData = System.Convert.FromBase64String(dataToDecrypt);
      byte[] entropyData = new byte[] { };
      if (!string.IsNullOrEmpty(encoderPhrase))
      {
        entropyData = enc.GetBytes(encoderPhrase);
      }

      DataProtector protector = new DataProtector(Store.MachineStore);

      byte[] originalData = protector.Decrypt(decryptData, entropyData);		// decrypt

      if (originalData == null)
      {
        return null;
      }

      if (originalData.Length > 0)
      {
        return enc.GetString(originalData);
      }

      return null;
    }

    #endregion Text Data

    #region Table of Bytes Methods

    /// <summary>
    /// Calls the api function CryptProtectData() to encrypt data.
    /// </summary>
    /// <param name="plainText">Data to be encrypted.</param>
    /// <returns>The encrypted data</returns>
    public byte[] Encrypt(byte[] plainText)
    {
      return Encrypt(plainText, new byte[] { });
    }

    /// <summary>
    /// Calls the api function CryptProtectData() to encrypt data.
    /// </summary>
    /// <param name="plainText">Data to be encrypted.</param>
    /// <param name="entropyText">Data to add additional entropy</param>
    /// <returns>The encrypted data</returns>
    public byte[] Encrypt(byte[] plainText, byte[] entropyText)
    {
      bool retVal = false;
      DATA_BLOB plainTextBlob = new DATA_BLOB();
      DATA_BLOB cipherTextBlob = new DATA_BLOB();
      DATA_BLOB entropyBlob = new DATA_BLOB();
      CRYPTPROTECT_PROMPTSTRUCT prmpt = new CRYPTPROTECT_PROMPTSTRUCT();
      InitPromptstruct(ref prmpt);
      Int32 dwFlags;

      try
      {
        try
        {
          //allocate enough RAM to hold the plain text data
          int DataSize = plainText.Length;
          plainTextBlob.pbData = Marshal.AllocHGlobal(DataSize);
          if (plainTextBlob.pbData == IntPtr.Zero)
          {
            throw new OutOfMemoryException("Unable to allocate memory for buffer.");
          }
          plainTextBlob.cbData = DataSize;
          Marshal.Copy(plainText, 0, plainTextBlob.pbData, DataSize);
        }
        catch (Exception exc)
        {
          throw new Exception("Exception marshalling data.", exc);
        }

        //allocate enough RAM to hold the entropy data
        if (this._store == Store.MachineStore)
        {
          dwFlags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
          try
          {
            int EntropyCount = entropyText.Length;
            entropyBlob.pbData = Marshal.AllocHGlobal(EntropyCount);
            if (entropyBlob.pbData == IntPtr.Zero)
            {
              throw new OutOfMemoryException("Unable to allocate entropy data buffer.");
            }
            Marshal.Copy(entropyText, 0, entropyBlob.pbData, EntropyCount);
            entropyBlob.cbData = EntropyCount;
          }
          catch (Exception exc)
          {
            throw new Exception("Exception entropy marshalling data. ", exc);
          }
        }
        else
        {
          dwFlags = CRYPTPROTECT_UI_FORBIDDEN;
        }

        retVal = CryptProtectData(
           ref plainTextBlob,
           null,
           ref entropyBlob,
           IntPtr.Zero,
           ref prmpt,
           dwFlags,
           ref cipherTextBlob);
        if (retVal == false)
        {
          throw new DataProtectorException("Encryption failed. " + GetErrorMessage(Marshal.GetLastWin32Error()));
        }
      }
      catch (Exception exc)
      {
        throw new Exception("Exception encrypting.", exc);
      }
      finally
      {
        //cleanup plain text and entropy buffers
        Marshal.FreeHGlobal(plainTextBlob.pbData);
        Marshal.FreeHGlobal(entropyBlob.pbData);
      }
      byte[] cipherText = new byte[cipherTextBlob.cbData];
      Marshal.Copy(cipherTextBlob.pbData, cipherText, 0, cipherTextBlob.cbData);
      Marshal.FreeHGlobal(cipherTextBlob.pbData);

      return cipherText;
    }

    /// <summary>
    /// Call the API function CryptUnprotectData() to decrypt the data.
    /// </summary>
    /// <param name="cipherText">Data to decrypt</param>
    /// <returns>The decrypted data or null if the decryption fails.</returns>
    public byte[] Decrypt(byte[] cipherText)
    {
      return Decrypt(cipherText, new byte[] { });
    }


    /// <summary>
    /// Call the API function CryptUnprotectData() to decrypt the data.
    /// </summary>
    /// <param name="cipherText">Data to decrypt</param>
    /// <param name="entropyText">Addition entropy data used during encryption</param>
    /// <returns>The decrypted data or null if the decryption fails.</returns>
    public byte[] Decrypt(byte[] cipherText, byte[] entropyText)
    {
      bool retVal = false;
      DATA_BLOB plainTextBlob = new DATA_BLOB();
      DATA_BLOB cipherBlob = new DATA_BLOB();
      CRYPTPROTECT_PROMPTSTRUCT prmpt = new CRYPTPROTECT_PROMPTSTRUCT();
      InitPromptstruct(ref prmpt);

      try
      {
        try
        {
          int cipherTextSize = cipherText.Length;
          cipherBlob.pbData = Marshal.AllocHGlobal(cipherTextSize);
          if (cipherBlob.pbData == IntPtr.Zero)
          {
            throw new OutOfMemoryException("Unable to allocate cipherText buffer.");
          }
          cipherBlob.cbData = cipherTextSize;
          Marshal.Copy(cipherText, 0, cipherBlob.pbData, cipherBlob.cbData);
        }
        catch (Exception exc)
        {
          throw new Exception("Exception marshalling data.",
              exc);
        }

        DATA_BLOB entropyBlob = new DATA_BLOB();
        Int32 dwFlags;
        if (this._store == Store.MachineStore)
        {
          dwFlags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
          try
          {
            int entropyTextSize = entropyText.Length;
            entropyBlob.pbData = Marshal.AllocHGlobal(entropyTextSize);
            if (entropyBlob.pbData == IntPtr.Zero)
            {
              throw new OutOfMemoryException("Unable to allocate entropy buffer.");
            }
            entropyBlob.cbData = entropyTextSize;
            Marshal.Copy(entropyText, 0, entropyBlob.pbData,
                entropyTextSize);
          }
          catch (Exception exc)
          {
            throw new Exception("Exception entropy marshalling data. ", exc);
          }
        }
        else
        {
          dwFlags = CRYPTPROTECT_UI_FORBIDDEN;
        }

      retVal = CryptUnprotectData(ref cipherBlob, null, 
        ref entropyBlob, IntPtr.Zero, ref prmpt, dwFlags, 
                ref plainTextBlob);

        //cleanup cipher and entropy buffers
        if (cipherBlob.pbData != IntPtr.Zero)
          Marshal.FreeHGlobal(cipherBlob.pbData);
        if (entropyBlob.pbData != IntPtr.Zero)
          Marshal.FreeHGlobal(entropyBlob.pbData);
      }
      catch
      {
        retVal = false;
      }

      if (plainTextBlob.pbData.ToInt64() > 0)
      {
        byte[] plainText = new byte[plainTextBlob.cbData];
        Marshal.Copy(plainTextBlob.pbData, plainText,  0, plainTextBlob.cbData);
        Marshal.FreeHGlobal(plainTextBlob.pbData);
        return plainText;
      }

      return null;
    }

    private void InitPromptstruct(ref CRYPTPROTECT_PROMPTSTRUCT ps)
    {
      ps.cbSize = Marshal.SizeOf(typeof(CRYPTPROTECT_PROMPTSTRUCT));
      ps.dwPromptFlags = 0;
      ps.hwndApp = System.IntPtr.Zero;
      ps.szPrompt = null;

      return;
    }

    #endregion Table of Bytes

    #region Crypt Call Helpers

    /// <summary>
    /// Gets a system generated error message from the last win32 exception.
    /// </summary>
    /// <param name="errorCode">The value typically gotten from the
    /// Marshal.GetLastWin32Error() method.</param>
    /// <returns>Returns a message describing the last win 32 exception.</returns>
    private static unsafe string GetErrorMessage(int errorCode)
    {
      int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
      int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
      int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
      int messageSize = 255;

      String lpMsgBuf = "";
      Int32 dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER |
          FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS;

      IntPtr ptrlpSource = new IntPtr();
      IntPtr prtArguments = new IntPtr();

      int retVal = FormatMessage(dwFlags, ref ptrlpSource, errorCode,
          0, ref lpMsgBuf, messageSize, &prtArguments);
      if (retVal == 0)
      {
        throw new Exception("Failed to format message for error code " + 
                                errorCode + ". ");
      }

      return lpMsgBuf;
    }

    #endregion Crypt Call Helpers
  }
}
