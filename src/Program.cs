/*
 * Reads the default Firebird instance folder from the registry, checks that its gsec tool exists,
 * then runs gsec as sysdba with the old password and pipes it a command setting the new one. Each
 * check that fails returns its own code from 200 to 207, and success returns 0.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace FbUserPasswordModify
{
    class Program
    {
        /// <summary>
        /// 修改服务器端登录密码
        /// 现支持无存储端口情况修改
        /// </summary>
        /// <param name="args">参数1:原密码 参数2:新密码</param>
        static int Main(string[] args)
        {
            // 注册表项
            RegistryKey instancesKey;
            // 数据库实例路径
            string instancePath;
            // 数据库缺省路径
            DirectoryInfo defaultPath;
            // 工具路径
            FileInfo gsecFile;
            // 进程
            Process proc;
            // 错误信息
            string errorMsg;

            try
            {
                instancesKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Firebird Project\Firebird Server\Instances");
            }
            catch (Exception)
            {
                // 200:不能访问注册表
                return 200;
            }

            if (instancesKey == null)
                // 201:不能获取数据库实例
                return 201;

            instancePath = (string)instancesKey.GetValue("DefaultInstance");

            if (string.IsNullOrEmpty(instancePath))
                // 202:不能获取数据库实例
                return 202;
            
            defaultPath = new DirectoryInfo(instancePath);

            if (!defaultPath.Exists)
                // 203:数据库路径不存在
                return 203;

            gsecFile = new FileInfo(defaultPath.FullName + "bin\\gsec.exe");

            if (!gsecFile.Exists)
                // 204:gsec.exe不存在
                return 204;

            // Arguments are checked only after the install is found, so missing arguments yield
            // 205 only on a machine where checks 200 to 204 pass.
            if (args.Length < 2)
                // 205:参数不全
                return 205;

            proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.FileName = gsecFile.FullName;
            proc.StartInfo.Arguments = "-user sysdba -password " + QuoteArgument(args[0]) + @"  -database """ + defaultPath.FullName + @"security2.fdb""";
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.Start();

            // Commands go through redirected standard input; "quit" ends the interactive session
            // so gsec exits and closes its streams.
            proc.StandardInput.WriteLine("modify sysdba -pw " + args[1]);
            proc.StandardInput.WriteLine("quit");

            // This blocks until gsec closes standard error, so it runs before the wait below,
            // which gives up after five seconds.
            errorMsg = proc.StandardError.ReadToEnd();
            proc.WaitForExit(5000);

            // This exact message maps to 206; any other error text besides gsec's prompts maps to 207.
            if(!string.IsNullOrEmpty(errorMsg) && errorMsg.Contains("Your user name and password are not defined"))
                // 206:用户名密码不正确
                return 206;

            if (errorMsg.Replace("GSEC>", "").Trim().Length > 0)
                // 207:gsec 执行失败
                return 207;
            
            // 执行成功
            return 0;
        }

        /// <summary>
        /// 将参数加引号并转义，作为单个命令行参数传递
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Backslashes before a quote are doubled and the quote escaped, so a\"b becomes
            // a\\\"b.
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the closing quote stays a delimiter: abc\
            // becomes "abc\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
