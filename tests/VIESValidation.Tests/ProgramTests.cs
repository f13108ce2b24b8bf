using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VIES.Tests
{
    public class ProgramTests
    {
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/VIESValidation.exe"));

        // Starts the built program under mono, as its caller does, in a fresh working folder.
        private static Process Start(string folder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = folder };
            info.ArgumentList.Add(Exe);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void WrongArgumentCountWritesViesTxt()
        {
            string folder = NewFolder();
            using (Process process = Start(folder, "RO", "12345678"))
            {
                Assert.True(process.WaitForExit(30000));
            }
            Assert.Equal("Parametri incorecti!", File.ReadAllText(Path.Combine(folder, "vies.txt")));
        }
    }
}
