using System;
using System.IO;
using System.Windows.Forms;

namespace ReverseEnvVar.Tests
{
    /// <summary>
    /// Runs ReverseEnvVar.exe's Main in a new AppDomain, with this process's command line, and
    /// prints what it copied: under Mono the clipboard text is gone once the process exits.
    /// </summary>
    public static class ClipboardHelper
    {
        [STAThread]
        public static void Main()
        {
            AppDomain domain = AppDomain.CreateDomain("ReverseEnvVar");
            domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReverseEnvVar.exe"));
            domain.DoCallBack(PrintClipboard);
        }

        private static void PrintClipboard()
        {
            Console.Write(Clipboard.GetText());
        }
    }
}
