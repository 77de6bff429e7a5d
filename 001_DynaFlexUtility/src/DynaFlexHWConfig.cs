/*
 * Turns the device's hardware configuration, given as hex, into one number per hardware part, and
 * gives an enum of codes for each part's byte. The properties hold plain ints rather than enum
 * values, so a code that an enum lacks is kept as it was read.
 */
using System;

namespace DynaFlexUtility
{
    /// <summary>
    /// An enum's values are the byte values that the matching property can hold; in each enum, 0 is
    /// the code for no part or, for BarCode, disabled.
    /// </summary>
    public enum ExtFlash { EXT_FLASH_NONE = 0, EXT_FLASH_SIZE_2MB = 1, EXT_FLASH_SIZE_4MB = 2 }
    public enum ExtRAM { EXT_RAM_NONE = 0, EXT_RAM_SIZE_1MB = 1 }
    public enum ExtEEPROM { EXT_EEPROM_NONE = 0, EXT_EEPROM_SIZE_32KB = 1, EXT_EEPROM_SIZE_64KB = 2 }
    public enum Processor { PROCESSOR_NONE = 0, PROCESSOR_PPCE = 1 }
    public enum MSR { MSR_NONE = 0, MSR_MSRE = 1 }
    public enum Chip { CHIP_NONE = 0, CHIP_EMVL1 = 1 }
    public enum BarCode { BarCode_DISABLED = 0, BarCode_ENABLED = 1 }
    public enum Contactless { CONTACTLESS_NONE = 0, CONTACTLESS_PCD_PN5180 = 1, CONTACTLESS_PCD_PN5190 = 2 }
    public enum Battery { BATTERY_NONE = 0, BATTERY_USED = 1 }
    public enum PMIC { PMIC_NONE = 0, PMIC_USED = 1 }
    public enum USB { USB_NONE = 0, USB_HOST = 1 }
    public enum RS232 { RS232_NONE = 0, RS232_HOST = 1 }
    public enum Ethernet { ETHERNET_NONE = 0, ETHERNET_USED = 1 }
    public enum WiFi { WIFI_NONE = 0, WIFI_USED = 1 }
    public enum BLE { BLE_NONE = 0, BLE_USED = 1 }
    public enum LCD { LCD_NONE = 0, LCD_USED = 1 }
    public enum Touch { TOUCH_NONE = 0, TOUCH_USED = 1 }
    public enum LED { LED_NONE = 0, LED_USED = 1 }
    public enum Buzzer { BUZZER_NONE = 0, BUZZER_USED = 1 }

    /// <summary>
    /// The device's hardware configuration: a version byte, then one byte per part in the order
    /// of the properties below; a part the data does not reach reads as 0 (absent).
    /// </summary>
    public class DynaFlexHWConfig
    {
        /// <summary>
        /// Byte 0 of the data; each later property reads the next byte, in the order in which the
        /// properties are declared.
        /// </summary>
        public int Version { get; }
        public int ExtFlash { get; }
        public int ExtRAM { get; }
        public int ExtEEPROM { get; }
        public int Processor { get; }
        public int MSR { get; }
        public int Chip { get; }
        public int BarCode { get; }
        public int Contactless { get; }
        public int Battery { get; }
        public int PMIC { get; }
        public int USB { get; }
        public int RS232 { get; }
        public int Ethernet { get; }
        public int Wifi { get; }
        public int BLE { get; }
        public int LCD { get; }
        public int Touch { get; }
        public int LED { get; }
        public int Buzzer { get; }
        /// <summary>
        /// Byte 20 is the last byte read, so any bytes after the 21st are ignored.
        /// </summary>
        public int Button { get; }

        public DynaFlexHWConfig(string hex)
        {
            // Spaces are removed first, so "01 02" and "0102" give the same bytes.
            byte[] b = utils.HexStringToByteArray(utils.removeSpaces(hex));
            // A read past the end gives 0, so short or empty data does not throw here: "0102" sets
            // Version 1 and ExtFlash 2, and every other part reads 0.
            int at(int i) => i < b.Length ? b[i] : 0;
            Version = at(0);
            ExtFlash = at(1);
            ExtRAM = at(2);
            ExtEEPROM = at(3);
            Processor = at(4);
            MSR = at(5);
            Chip = at(6);
            BarCode = at(7);
            Contactless = at(8);
            Battery = at(9);
            PMIC = at(10);
            USB = at(11);
            RS232 = at(12);
            Ethernet = at(13);
            Wifi = at(14);
            BLE = at(15);
            LCD = at(16);
            Touch = at(17);
            LED = at(18);
            Buzzer = at(19);
            Button = at(20);
        }
    }
}

namespace DynaFlexUtility.Hardware
{
    /// <summary>Kept apart from the other parts: WPF's Button has the same name.</summary>
    public enum Button { BUTTON_NONE = 0, BUTTON_USED = 1 }
}
