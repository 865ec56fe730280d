/*
 * Shared constants and helpers for the installer and uninstaller. Path properties derive the
 * install folder, under LocalApplicationData\Programs plus Kalit, and both per-user shortcut
 * paths. Ichidami, a separator-aware containment check, is the guard the other helpers use to act
 * only on this app's processes and shortcuts. Process helpers find "dorratec" processes by name
 * and keep only those whose executable lies in a given folder. Shortcuts are written and read
 * through the shell's link COM object, cast to IShellLinkW and IPersistFile, and YorliqOchir
 * combines YorliqNishoni with Ichidami.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace LorriTo
{
    internal static class Umumiy
    {
        public const string Nomi = "Kelajakka ta'lim";
        public const string Kalit = "DorraTecIlova";   // Uninstall\<Kalit> — Programs va Uskunalar ro'yxati
        public const string ExeNomi = "dorratec.exe";   // o'rnatilgan nusxa uchun
        /// <summary>
        /// Process.GetProcessesByName expects the name without ".exe", hence ExeNomi minus its
        /// extension.
        /// </summary>
        public const string JarayonNomi = "dorratec";      // ishlayotganini bilish uchun
        public const string OchirishExe = "Ochirish.exe";
        public const string Sayt = "https://onlayn-maktab.example";
        /// <summary>
        /// The last segment repeats Kalit's value literally, so a change to Kalit needs this key
        /// changed as well.
        /// </summary>
        public const string Reyestr = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorraTecIlova";
        public const string Sxema = @"Software\Classes\dorratec";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>Ilova papkasi — o'rnatuvchi aynan shu yerga qo'yadi.</summary>
        public static string Papka
        {
            // Recomputed on each read and per-user, so writing there needs no administrator
            // rights.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Kalit); }
        }
        public static string Exe { get { return Path.Combine(Papka, ExeNomi); } }

        /// <summary>Boshlat menyudagi yorliq (per-user).</summary>
        public static string PuskYorligi
        {
            // Both shortcuts share one file name and differ only in their per-user base folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kelajakka ta'lim.lnk"); }
        }
        /// <summary>Ish stoli yorlig'i (per-user).</summary>
        public static string StolYorligi
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Kelajakka ta'lim.lnk"); }
        }

        /// <summary>Argumentlar ichida shu nomlarning biri bormi?</summary>
        public static bool Bormi(string[] args, params string[] nomlar)
        {
            // Returns true on the first case-insensitive match; empty args give false.
            foreach (string a in args)
                foreach (string n in nomlar)
                    if (string.Equals(a, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>yol shu papkaning ichida (yoki o'zi) bo'lsa — true.</summary>
        public static bool Ichidami(string yol, string papka)
        {
            try
            {
                // Trailing separators are trimmed so "C:\A\" and "C:\A" compare equal.
                string y = Path.GetFullPath(yol).TrimEnd(Path.DirectorySeparatorChar);
                string p = Path.GetFullPath(papka).TrimEnd(Path.DirectorySeparatorChar);
                // The separator suffix stops a sibling such as "C:\AppX" counting as inside "C:\App".
                // An invalid path, or "" from an unreadable shortcut, throws in GetFullPath and
                // yields false.
                return y.Equals(p, StringComparison.OrdinalIgnoreCase)
                    || y.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Shu papka ichidagi ilova ishlayaptimi?</summary>
        public static bool IlovaIshlayapti(string papka)
        {
            // Matching by name alone could hit an unrelated "dorratec" process, so each one is also
            // checked by executable location.
            foreach (Process p in Process.GetProcessesByName(JarayonNomi))
            {
                // MainModule can throw for processes it cannot inspect, and the catch skips those;
                // finally disposes every process returned.
                try { if (Ichidami(p.MainModule.FileName, papka)) return true; }
                catch { }
                finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>Shu papka ichidagi ilova jarayonlarini yopadi.</summary>
        public static void IlovaniYop(string papka)
        {
            foreach (Process p in Process.GetProcessesByName(JarayonNomi))
            {
                try
                {
                    if (!Ichidami(p.MainModule.FileName, papka)) continue;
                    p.CloseMainWindow();            // toza yopish
                    // Each matching process gets 3 s to close its main window and, failing that,
                    // is killed and waited on up to 3 s more, so about 6 s at most per process.
                    if (!p.WaitForExit(3000)) { p.Kill(); p.WaitForExit(3000); }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        /// <summary>
        /// Explorer'ga berilgan fayllar yangilanganini (SHCNE_UPDATEITEM) va
        /// assotsiatsiyalar o'zgarganini (SHCNE_ASSOCCHANGED) bildiradi.
        /// </summary>
        public static void BelgilarniYangila(params string[] yollar)
        {
            try
            {
                foreach (string yol in yollar)
                {
                    // Empty or missing paths are skipped, but the association notice below is
                    // still sent.
                    if (string.IsNullOrEmpty(yol) || !File.Exists(yol)) continue;
                    // The path is copied to unmanaged memory as a wide string for the SHCNF_PATHW
                    // call and freed in finally even if the call throws.
                    IntPtr p = Marshal.StringToHGlobalUni(yol);
                    try { SHChangeNotify(0x00002000, 0x0005, p, IntPtr.Zero); }   // SHCNE_UPDATEITEM, SHCNF_PATHW
                    finally { Marshal.FreeHGlobal(p); }
                }
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);          // SHCNE_ASSOCCHANGED
            }
            catch { }
        }

        /// <summary>.lnk yorliq yaratish (COM orqali — PowerShell'ni ishlatmaymiz).</summary>
        public static void YorliqYoz(string lnkYoli, string exe, string tavsif)
        {
            // Unlike the other helpers, failures here propagate to the caller; finally still
            // releases the COM object.
            IShellLinkW sl = (IShellLinkW)(new ShellLink());
            try
            {
                sl.SetPath(exe);
                // The working directory and the icon (index 0) both come from the target
                // executable.
                sl.SetWorkingDirectory(Path.GetDirectoryName(exe));
                sl.SetDescription(tavsif);
                sl.SetIconLocation(exe, 0);
                // Creates the shortcut's folder when it is missing and does nothing when it
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(lnkYoli));
                ((IPersistFile)sl).Save(lnkYoli, true);
            }
            finally { Marshal.ReleaseComObject(sl); }
        }

        /// <summary>Yorliq nishoni — qayerga olib borishi (foydalanuvchi o'zgartirib yubormaganini tekshirish uchun).</summary>
        public static string YorliqNishoni(string lnkYoli)
        {
            // "" stands for "no target", whether the file is missing or unreadable, and Ichidami
            // rejects it.
            if (!File.Exists(lnkYoli)) return "";
            IShellLinkW sl = (IShellLinkW)(new ShellLink());
            try
            {
                ((IPersistFile)sl).Load(lnkYoli, 0);
                StringBuilder yol = new StringBuilder(1024);
                // A 1024-character buffer is passed with no find-data pointer and no flags.
                sl.GetPath(yol, yol.Capacity, IntPtr.Zero, 0);
                return yol.ToString();
            }
            catch { return ""; }
            finally { Marshal.ReleaseComObject(sl); }
        }

        /// <summary>Faqat shu ilovaga olib boradigan yorliqni o'chiradi (boshqasini tegmaydi).</summary>
        public static void YorliqOchir(string lnkYoli, string papka)
        {
            try
            {
                if (!File.Exists(lnkYoli)) return;
                // Only a shortcut that still points inside the install folder is removed; one the
                // user retargeted elsewhere stays.
                if (Ichidami(YorliqNishoni(lnkYoli), papka)) File.Delete(lnkYoli);
            }
            catch { }
        }

        // --- COM interfeyslari (Windows shell orqali) -------------------------------
        [Guid("00021401-0000-0000-C000-000000000046"), ClassInterface(ClassInterfaceType.None)]
        [ComImport]
        private class ShellLink { }

        /// <summary>
        /// Methods must keep the native interface's slot order, since COM calls by position; that
        /// is why unused methods are declared too.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
