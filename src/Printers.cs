/*
 * Reads and sets the current user's default printer through the registry rather than a printing
 * API. The Windows key's Device value holds "name,driver,port", and the Devices key maps each
 * installed printer name to its "driver,port" string. SetAsDefaultPrinter builds a new Device
 * value from the Devices entry.
 */
using System;
using Microsoft.Win32;

namespace RenbeTor.IWS.FileLink
{
    internal static class Printers
    {
        private const string PrintersKey = @"Software\Microsoft\Windows NT\CurrentVersion\";

        /// <summary>
        /// The default printer that FileLink replaced while it prints an image; "" while it has not.
        /// </summary>
        public static string OriginalPrinter = "";

        public static string GetDefaultPrinter()
        {
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(PrintersKey + "Windows"))
            {
                // A missing key gives "". Otherwise only the part before the first comma is kept,
                // so "Office Printer,winspool,LPT1:" gives "Office Printer".
                return regKey == null ? "" : Convert.ToString(regKey.GetValue("Device", "")).Split(',')[0];
            }
        }

        public static void SetAsDefaultPrinter(string PrinterName)
        {
            string device;
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(PrintersKey + "Devices"))
            {
                device = regKey == null ? null : regKey.GetValue(PrinterName) as string;
            }

            // A name with no Devices entry throws before the Windows key is changed.
            if (device == null)
            {
                throw new ApplicationException("Printer '" + PrinterName + "' is not installed.");
            }

            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(PrintersKey + "Windows"))
            {
                regKey.SetValue("Device", PrinterName + "," + device);
            }
        }
    }
}
