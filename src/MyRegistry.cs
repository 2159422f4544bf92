/*
 * Wraps the coredll registry functions for opening, creating and closing keys and for reading and
 * writing values. OpenKey and CreateKey turn a short root name into a predefined root handle and
 * return the resulting key handle. Callers pass that handle to ReadString, WriteString or
 * ReadDWord, and later to CloseKey. The status codes of the open, create, close and read calls are
 * dropped, so callers detect failure from a zero handle or from an empty or zero result.
 */
using System;
using System.Runtime.InteropServices;

// Strings reach coredll as UTF-16, as on the device.
[module: DefaultCharSet(CharSet.Unicode)]

namespace mTimeSync
{
    public class MyRegistry
    {
        /// <summary>
        /// Predefined root keys; OpenKey and CreateKey choose one of them from a short name.
        /// </summary>
        public const uint HKEY_CLASSES_ROOT = 0x80000000;
        public const uint HKEY_CURRENT_USER = 0x80000001;
        public const uint HKEY_LOCAL_MACHINE = 0x80000002;
        public const uint HKEY_USERS = 0x80000003;
        public const uint REG_SZ = 1;
        public const uint REG_EXPAND_SZ = 2;
        public const uint REG_BINARY = 3;
        public const uint REG_DWORD = 4;
        public const uint REG_MULTI_SZ = 7;

        [DllImport("coredll.dll")]
        public static extern int RegOpenKeyEx
          (uint hKey, string lpSubKey, uint ulOptions, uint samDesired,
           ref uint phkResult);

        [DllImport("coredll.dll")]
        public static extern int RegCreateKeyEx
          (uint hKey, string lpSubKey, int Reserved, string lpClass,
           int dwOptions, int samDesired, int lpSecurityAttributes,
           ref uint phkResult, int lpdwDisposition);

        [DllImport("coredll.dll")]
        public static extern int RegCloseKey(uint hKey);

        [DllImport("coredll.dll")]
        public static extern int RegQueryValueEx
          (uint hKey, string lpValueName, int lpReserved, ref uint lpType,
           char[] lpData, ref int lpcbData);

        [DllImport("coredll.dll")]
        public static extern int RegSetValueEx
          (uint hKey, string lpValueName, int Reserved, uint dwType, 
           string lpData, int cbData);

        public MyRegistry()
        {

        }

        public uint OpenKey(string stKey, string stSubKey)
        {
            //get key handle
            uint uiKey = 0;
            #region switch (stKey)
            // Matches only "HKCR", "HKCU", "HKLM" and "HKU", case-sensitively. Any other name
            // leaves uiKey at 0, which is not a root handle.
            switch (stKey)
            {
                case "HKCR":
                    uiKey = HKEY_CLASSES_ROOT;
                    break;
                case "HKCU":
                    uiKey = HKEY_CURRENT_USER;
                    break;
                case "HKLM":
                    uiKey = HKEY_LOCAL_MACHINE;
                    break;
                case "HKU":
                    uiKey = HKEY_USERS;
                    break;
                default:
                    break;
            }
            #endregion //switch (stKey)

            //open key
            uint uiResult = 0;
            // The status code is discarded. uiResult starts at 0, so callers treat a nonzero
            // result as an open key.
            RegOpenKeyEx(uiKey, stSubKey, 0, 0, ref uiResult);

            return uiResult;
        }

        public uint CreateKey(string stKey, string stSubKey)
        {
            //get key handle
            uint uiKey = 0;
            #region switch (stKey)
            switch (stKey)
            {
                case "HKCR":
                    uiKey = HKEY_CLASSES_ROOT;
                    break;
                case "HKCU":
                    uiKey = HKEY_CURRENT_USER;
                    break;
                case "HKLM":
                    uiKey = HKEY_LOCAL_MACHINE;
                    break;
                case "HKU":
                    uiKey = HKEY_USERS;
                    break;
                default:
                    break;
            }
            #endregion //switch (stKey)

            //create key
            uint uiResult = 0;
            // Passing null for the class and 0 for the disposition pointer requests neither one.
            // The created or opened handle comes back in uiResult.
            RegCreateKeyEx(uiKey, stSubKey, 0, null, 0, 0, 0, ref uiResult,0);

            return uiResult;
        }

        public void CloseKey(uint hKey)
        {
            RegCloseKey(hKey);
        }

        public string ReadString(uint hKey, string stValue)
        {
            //read value
            int iLength = 256;
            char[] cValue = new char[iLength];
            uint uiType = REG_SZ;
            // iLength is a byte count, so at most 256 bytes, which is 128 UTF-16 units, are
            // written into the 256-unit array; the rest stays zero.
            RegQueryValueEx(hKey, stValue, 0, ref uiType, cValue, ref iLength);

            //return value
            string stValue1 ="";
            int iPos = 0;
            // Copies up to the first zero unit. The array starts zeroed, so a failed read or a
            // missing value gives an empty string.
            while (cValue[iPos] != 0)
            {
                stValue1 += cValue[iPos];
                iPos++;
            }

            return stValue1;
        }

        public int WriteString(uint hKey, string stValueName, string stType, string stValue)
        {
            //get type
            uint uiType = 0;
            #region switch(stType)
            // An unrecognised type name leaves uiType at 0. The data is passed as text whichever
            // type is chosen.
            switch (stType)
            {
                case "REG_SZ":
                    uiType = REG_SZ;
                    break;
                case "REG_EXPAND_SZ":
                    uiType = REG_EXPAND_SZ;
                    break;
                case "REG_BINARY":
                    uiType = REG_BINARY;
                    break;
                case "REG_DWORD":
                    uiType = REG_DWORD;
                    break;
                case "REG_MULTI_SZ":
                    uiType = REG_MULTI_SZ;
                    break;

            }
            #endregion //switch(stType)

            //write string
            int iResult;
            // cbData is the byte size of the UTF-16 text without a terminating zero, so "ABCD"
            // gives 8. The API status, 0 on success, is returned to the caller.
            iResult = RegSetValueEx(hKey, stValueName, 0, uiType, stValue, 2* stValue.Length);

            return iResult;
        }

        /// <summary>
        /// Returns the first UTF-16 unit of the data as an int. The buffer starts zeroed, so a
        /// failed read returns 0. It has room for a four-byte DWORD as well as the two bytes
        /// that WriteString stores for one character.
        /// </summary>
        public int ReadDWord(uint hKey, string stValue)
        {
            //read value
            int iLength = 4;
            char[] cValue = new char[iLength];
            uint uiType = REG_DWORD;
            RegQueryValueEx(hKey, stValue, 0, ref uiType, cValue, ref iLength);

            //return value
            return Convert.ToInt32(cValue[0]);
        }

    }
}
