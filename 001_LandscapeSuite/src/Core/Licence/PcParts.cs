/*
 * Builds a fingerprint of this PC from four readings: the Windows machine GUID, a motherboard
 * identity from SMBIOS firmware data or the BIOS registry values, a processor description, and the
 * system volume serial. A reading that is blank or fails becomes "none", and every reading is then
 * hashed to lowercase SHA-256 hex. Code hashes the four hashes together, and Licence compares it
 * with a licence's Pc field. The identity is read once and cached for the life of the process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LandscapeSuite.Core.Licence
{
    public sealed class PcIdentity
    {
        public string MachineGuid;   
        public string Board;         
        public string Cpu;           
        public string Disk;          
        public string MachineName;   
        /// <summary>
        /// MachineName is left out of Code, so renaming the PC does not change its code.
        /// </summary>
        public string Code { get { return PcParts.Sha(MachineGuid + "|" + Board + "|" + Cpu + "|" + Disk); } }
    }

    public static class PcParts
    {
        public static PcIdentity This
        {
            get
            {
                // Cached after the first read, so later changes to the hardware are not seen until
                // the program restarts.
                if (_read == null)
                    _read = new PcIdentity
                    {
                        MachineGuid = Sha(Part(ReadMachineGuid)),
                        Board       = Sha(Part(ReadBoard)),
                        Cpu         = Sha(Part(ReadCpu)),
                        Disk        = Sha(Part(ReadDisk)),
                        MachineName = Name()
                    };
                return _read;
            }
        }
        static PcIdentity _read;

        internal static string Sha(string s)
        {
            using (var sha = SHA256.Create())
            {
                // A null input is hashed as the empty string, and the output is always 64 hex
                // characters.
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder(64);
                foreach (var x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        static string Part(Func<string> read)
        {
            try
            {
                var v = read();
                return string.IsNullOrWhiteSpace(v) ? "none" : v.Trim();
            }
            catch { return "none"; }
        }

        static string Name()
        {
            var n = Environment.MachineName ?? "PC";
            return n.Length <= 64 ? n : n.Substring(0, 64);
        }

        static string Hklm(string key, string value)
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
            // keys as a 64-bit one.
            using (var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = view.OpenSubKey(key))
                return k == null ? null : k.GetValue(value) as string;
        }

        static string ReadMachineGuid()
        {
            return Hklm(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        }

        static string ReadCpu()
        {
            // A missing registry value adds empty text between the separators. The processor count
            // is always included.
            return Hklm(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") + "|"
                 + Hklm(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier") + "|"
                 + Environment.ProcessorCount;
        }

        static string ReadDisk()
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            uint serial, maxComp, flags;
            var name = new StringBuilder(261);
            var fs   = new StringBuilder(261);
            if (!GetVolumeInformation(root, name, name.Capacity, out serial, out maxComp, out flags, fs, fs.Capacity))
                return null;
            // Returns the serial of the volume holding the system directory, as 8 lowercase hex
            // digits.
            return serial.ToString("x8");
        }

        static string ReadBoard()
        {
            const uint RSMB = 0x52534D42;                      
            // The first call, made with no buffer, returns the size the RSMB provider needs for
            // the raw SMBIOS data.
            var size = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
            if (size == 0) return BiosWords();

            var mem = Marshal.AllocHGlobal((int)size);
            try
            {
                // Any mismatch in size between the two calls falls back to the registry values.
                if (GetSystemFirmwareTable(RSMB, 0, mem, size) != size) return BiosWords();
                var raw = new byte[size];
                Marshal.Copy(mem, raw, 0, (int)size);

                string uuid = null, board = null;
                // The raw data begins with an 8-byte header whose table length is stored at offset
                // 4. The end is clamped to the bytes actually returned.
                int at = 8, end = (int)Math.Min(size, 8 + BitConverter.ToUInt32(raw, 4));
                while (at + 4 <= end)
                {
                    var type = raw[at];
                    var len  = raw[at + 1];
                    // Each structure starts with a type byte and the length of its formatted area.
                    // A length under 4 means the data is corrupt, so parsing stops.
                    if (len < 4) break;

                    var strings = at + len;

                    // A type 1 structure gives 16 bytes at offset 8, formatted as hyphenated hex
                    // in raw byte order. For a type 2 structure, the byte at offset 7 is a string
                    // number that SmString resolves.
                    if (type == 1 && len >= 24) uuid  = BitConverter.ToString(raw, at + 8, 16);
                    if (type == 2 && len >= 8)  board = SmString(raw, strings, end, raw[at + 7]);

                    // Example: a structure at 8 with length 24 and strings "A\0B\0\0" has its
                    // strings at 32. q stops at 35, where bytes 35 and 36 are both zero, and the
                    // next structure starts at 37.
                    int q = strings;
                    while (q + 1 < end && !(raw[q] == 0 && raw[q + 1] == 0)) q++;
                    at = q + 2;
                    // Type 127 marks the end of the table.
                    if (type == 127) break;
                }

                var text = "uuid:" + uuid + "|board:" + board;  
                // The firmware result is used when at least one of the two values was found.
                return uuid == null && board == null ? BiosWords() : text;
            }
            finally { Marshal.FreeHGlobal(mem); }
        }

        static string SmString(byte[] raw, int at, int end, int index)
        {
            // String numbers are 1-based, and 0 means the field has no string.
            if (index <= 0) return null;
            // Example: index 2 in "A\0B\0\0" skips past the zero at 33, starts at 34, and returns
            // "B" at the zero at 35.
            int n = 1, start = at;         
            for (int i = at; i < end; i++)
            {
                if (raw[i] != 0) continue;
                if (n == index) return Encoding.ASCII.GetString(raw, start, i - start);
                n++; start = i + 1;
                // Two zeros in a row end the string set, so an index past the last string gives
                // null.
                if (i + 1 < end && raw[i + 1] == 0) break;    
            }
            return null;
        }

        static string BiosWords()
        {
            return Hklm(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer") + "|"
                 + Hklm(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName") + "|"
                 + Hklm(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize,
            out uint serial, out uint maxComponent, out uint flags, StringBuilder fs, int fsSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetSystemFirmwareTable(uint provider, uint id, IntPtr buffer, uint size);
    }
}
