/*
 * Runs a compiled job and turns its outcome into a single RunResult, and moves named variables to
 * and from XML. Execute calls the subclass's Main, which announces each step through Action. If
 * Main throws, the label of the last announced step goes into the result, and JobCompleted fires
 * either way. SerializedVariablesCollection writes each variable's text and full type name,
 * optionally protected for the current Windows user. Load reverses that, and
 * LoadPersistentVariablesForCompiledJobs feeds it the .config file that sits beside the entry
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using WinAutomation.Actions.Runtime.VariablesActions;
using WinAutomation.Shared.Runtime;

namespace WinAutomation.Shared.Runtime
{
    public enum RunStatus
    {
        /// <summary>
        /// Succeeded is the first member, so it is the default value that Execute relies on when
        /// Main returns normally.
        /// </summary>
        Succeeded,
        Failed
    }

    public class RunResult
    {
        public RunStatus RunStatus;
        public string FailedAction;
        public string ErrorMessage;
    }

    public class SettingsForRunningJob
    {
    }

    public class SettingsGroup
    {
    }

    public static class CompiledJob
    {
        public static List<string> CommandLineArguments = new List<string>();
        public static int ExitCode;
        // Stored as the host gives it; nothing reads it.
        public static string RawDate1;
    }
}

namespace WinAutomation.Actions.Runtime
{
    /// <summary>
    /// The base of a compiled job: its variables, its run and the events the host listens to.
    /// </summary>
    public abstract class JobBase
    {
        public event Action<RunResult> JobCompleted;
        public event Action<SettingsForRunningJob, SettingsGroup> RequestSettings;
        public event Action<string> DisplayNotification;
        public Dictionary<string, object> JobVariables = new Dictionary<string, object>();
        public string[] PersistentVariableNames = new string[0];
        public bool EncryptPersistent;
        private string _CurrentAction;

        /// <summary>The job's function Main; it names each action with Action before running it.</summary>
        protected abstract void Main();

        /// <summary>
        /// Each call overwrites the previous label, so Action(3, "Write Text to File") yields "3
        /// (Write Text to File)".
        /// </summary>
        protected void Action(int number, string name)
        {
            _CurrentAction = number + " (" + name + ")";
        }

        /// <summary>
        /// Because the catch swallows the exception, JobCompleted is raised exactly once per call,
        /// whether Main returns or throws. With no subscribers, nothing is raised.
        /// </summary>
        public void Execute()
        {
            RunResult runResult = new RunResult();
            try
            {
                Main();
            }
            catch (Exception e)
            {
                runResult.RunStatus = RunStatus.Failed;
                // This holds null if Main threw before its first Action call.
                runResult.FailedAction = _CurrentAction;
                runResult.ErrorMessage = e.Message;
            }
            JobCompleted?.Invoke(runResult);
        }

        public void LoadPersistentVariablesForCompiledJobs()
        {
            // The host writes the file beside the exe and named after it: Job.exe, Job.config.
            string location = Assembly.GetEntryAssembly().Location;
            string path = Path.Combine(Path.GetDirectoryName(location), Path.GetFileNameWithoutExtension(location) + ".config");
            // If the file is missing, JobVariables keeps whatever values were set before this
            // call. If it exists, only the names listed in the file are overwritten.
            if (File.Exists(path))
            {
                SerializedVariablesCollection.Load(File.ReadAllText(path), JobVariables);
            }
        }
    }
}

namespace WinAutomation.Actions.Runtime.VariablesActions
{
    /// <summary>
    /// Writes named variables to XML with their types, and reads them back; values are
    /// protected for the current user when encrypted.
    /// </summary>
    public class SerializedVariablesCollection
    {
        public string CollectionInXml;

        /// <summary>
        /// Every name must be a key in variables, and its value must be non-null, because GetType
        /// is called on it.
        /// </summary>
        public SerializedVariablesCollection(Dictionary<string, object> variables, string[] names, bool encrypt)
        {
            XElement root = new XElement("Variables", new XAttribute("Encrypted", encrypt));
            foreach (string name in names)
            {
                object value = variables[name];
                // The invariant culture keeps numbers such as 1.5 written as "1.5" on every
                // locale, matching the parsing in Load.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (encrypt)
                {
                    // Base64 turns the protected bytes into text that can sit inside an XML
                    // element.
                    text = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
                }
                // Storing the full type name, such as System.Int32, lets Load resolve it with
                // Type.GetType.
                root.Add(new XElement("Variable", new XAttribute("Name", name), new XAttribute("Type", value.GetType().FullName), text));
            }
            CollectionInXml = root.ToString();
        }

        public static void Load(string xml, IDictionary<string, object> variables)
        {
            XElement root = XElement.Parse(xml);
            // The Encrypted attribute applies to the whole collection, so every value is either
            // protected or plain.
            bool encrypted = (bool)root.Attribute("Encrypted");
            foreach (XElement variable in root.Elements("Variable"))
            {
                string text = variable.Value;
                if (encrypted)
                {
                    text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
                }
                // ChangeType rebuilds the typed value, so "41" with type System.Int32 becomes the
                // int 41. A repeated name keeps its last value.
                variables[(string)variable.Attribute("Name")] = Convert.ChangeType(text, Type.GetType((string)variable.Attribute("Type")), CultureInfo.InvariantCulture);
            }
        }
    }
}
