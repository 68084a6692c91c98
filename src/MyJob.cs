using System;
using System.Collections.Generic;
using System.IO;
using WinAutomation.Shared.Runtime;

namespace WinAutomation.Actions.Runtime
{
    /// <summary>
    /// The job compiled into this exe: appends the run count and the arguments to the file that
    /// the first argument names.
    /// </summary>
    public class MyJob : JobBase
    {
        public MyJob()
        {
            JobVariables["RunCount"] = 0;
            PersistentVariableNames = new string[] { "RunCount" };
            EncryptPersistent = true;
        }

        protected override void Main()
        {
            Action(1, "Get Command Line Arguments");
            List<string> arguments = CompiledJob.CommandLineArguments;
            if (arguments.Count == 0)
            {
                CompiledJob.ExitCode = 2;
                return;
            }
            Action(2, "Increase Variable");
            JobVariables["RunCount"] = (int)JobVariables["RunCount"] + 1;
            Action(3, "Write Text to File");
            File.AppendAllText(arguments[0], JobVariables["RunCount"] + " " + string.Join(" ", arguments.GetRange(1, arguments.Count - 1)) + Environment.NewLine);
        }
    }
}
