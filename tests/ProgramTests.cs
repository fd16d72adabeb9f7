/*
 * Runs the built executable under Mono as a separate process and checks its exit codes, pointing
 * Mono's registry at either a stub directory or a temporary one built for each case. One test
 * changes the SYSDBA password on a running server and then restores it; the theory fakes registry
 * states that stop the program at each early check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FbUserPasswordModify.Tests
{
    public class ProgramTests
    {
        // 仓库根目录，程序从这里启动
        private static readonly string RepoRoot =
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>
        /// 像用户一样在 Mono 下运行程序，返回退出码
        /// </summary>
        private static int Run(string registryPath, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = RepoRoot };
            info.ArgumentList.Add("src/bin/Release/net48/FbUserPasswordModify.exe");
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["MONO_IOMAP"] = "all";
            // This replaces the real registry, so each call chooses its own fake key tree.
            info.Environment["MONO_REGISTRY_PATH"] = registryPath;
            using (Process proc = Process.Start(info))
            {
                // ExitCode can only be read after the process has exited.
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        [Fact]
        public void ChangesSysdbaPasswordThroughRunningServer()
        {
            // Groups[1] is empty if the file has no ISC_PASSWORD line.
            string password = Regex.Match(File.ReadAllText("/etc/firebird/3.0/SYSDBA.password"),
                @"ISC_PASSWORD=""(.*)""").Groups[1].Value;
            string newPassword = "n\"w\\";

            // Order matters: the second run changes the password, so the third run with the old
            // password expects 206, and the last run restores the original so the test can run
            // again.
            Assert.Equal(207, Run("stubs/registry", password, "a b"));
            Assert.Equal(0, Run("stubs/registry", password, newPassword));
            Assert.Equal(206, Run("stubs/registry", password, newPassword));
            Assert.Equal(0, Run("stubs/registry", newPassword, password));
        }

        // DefaultInstance 的值以临时目录 {0} 开头
        private const string Instance = "<values><value name=\"DefaultInstance\" type=\"string\">{0}";

        // 只传一个参数：检查 200 到 204 先于参数检查，所以仍返回各自的代码
        [Theory]
        [InlineData(null, null, 201)]
        [InlineData(null, "<values/>", 202)]
        [InlineData(null, Instance + "missing/</value></values>", 203)]
        [InlineData(null, Instance + "</value></values>", 204)]
        [InlineData("stubs/registry", null, 205)]
        public void FailedChecksBeforeGsecReturnTheirCodes(string registry, string values, int expected)
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string keyPath = Path.Combine(temp, "LocalMachine", "software", "firebird project",
                "firebird server", "instances");
            // With no values only the bare root exists, giving 201; otherwise values.xml goes
            // under the instances key.
            Directory.CreateDirectory(values == null ? temp : keyPath);
            if (values != null)
                File.WriteAllText(Path.Combine(keyPath, "values.xml"), string.Format(values, temp + "/"));

            Assert.Equal(expected, Run(registry ?? temp, "old"));
        }
    }
}
