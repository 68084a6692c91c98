/*
 * Starts a Windows Forms host that runs a compiled job on a background STA thread. Main first
 * loads the assemblies embedded as manifest resources and installs a resolver that matches
 * requests by simple name against already loaded assemblies, and only then creates the form. On
 * Load the form moves off-screen, hands the command-line arguments to CompiledJob, subscribes to
 * the job's events and starts the job thread. When the job completes, the handler returns to the
 * UI thread, sets the process exit code, shows any failure in a message box, writes persistent
 * variables to a .config file beside the executable and exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using WinAutomation.Actions.Runtime.VariablesActions;
using WinAutomation.Shared.Runtime;

namespace WinAutomation.Actions.Runtime
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Preloading comes before the resolver is registered, because the resolver only
            // searches assemblies that are already loaded.
            LoadAssembliesFromResources();
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Run(args);
        }

        // Mono loads Form1's field types when it compiles the method that creates Form1, so that
        // happens here, after Main has preloaded the embedded libraries and registered the resolver.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args)
        {
            Application.Run(new Form1(args));
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            int commaIndex = args.Name.IndexOf(",");
            string requestedName = commaIndex >= 0 ? args.Name.Substring(0, commaIndex) : args.Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (requestedName == assembly.GetName().Name)
                {
                    return assembly;
                }
            }
            // Null leaves the request unresolved, so the runtime reports the load failure as
            // usual.
            return null;
        }

        private static void LoadAssembliesFromResources()
        {
            foreach (string fileName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // A resource that is not a loadable assembly raises BadImageFormatException and is
                // skipped; any other exception propagates out of Main.
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName))
                    {
                        stream.Position = 0;
                        byte[] fileData = new byte[stream.Length];
                        stream.Read(fileData, 0, fileData.Length);
                        Assembly.Load(fileData);
                    }
                }
                catch (BadImageFormatException)
                {
                }
            }
        }
    }

    public class Form1 : System.Windows.Forms.Form
    {
        private MyJob myJob;
        private string[] _CommandLineArguments;
        private Thread _JobThread;
        private string _CurrentFunction;
        private int _CurrentStepNumber;
        delegate void Job_DisplayNotificationDelegate(string message);
        delegate void Job_JobCompletedDelegate(RunResult runResult);
        public Form1(string[] args)
        {
            _CommandLineArguments = args;
            this.Load += Form1_Load;
            _CurrentFunction = "Main";
            _CurrentStepNumber = 1;
            // The icon and the title are cosmetic, so a failure in either is swallowed and the
            // form still opens.
            try
            {
                this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }
            try
            {
                this.Text = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            }
            catch
            {
            }
            this.ShowInTaskbar = true;
        }

        void Job_JobCompleted(RunResult runResult)
        {
            // The job thread raises this event; the message box and the shutdown belong on the UI
            // thread. InvokeRequired can't tell, as Mono raises Load before it records that thread.
            if (Thread.CurrentThread == _JobThread)
            {
                this.BeginInvoke(new Job_JobCompletedDelegate(Job_JobCompleted), runResult);
                return;
            }
            // The job's own exit code is applied first; a failed run that left it at 0 is raised
            // to 1, so callers still see the failure.
            Environment.ExitCode = CompiledJob.ExitCode;
            if (runResult.RunStatus == RunStatus.Failed)
            {
                MessageBox.Show("Error in action " + runResult.FailedAction + ": " + runResult.ErrorMessage, "'" + Path.GetFileName(Assembly.GetEntryAssembly().Location) + "' failed to complete", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (CompiledJob.ExitCode == 0)
                {
                    Environment.ExitCode = 1;
                }
            }
            // Variables are saved only when the job declares persistent ones; the file is named
            // after the executable, so Report.exe writes Report.config in the same folder,
            // replacing any earlier file.
            if (myJob.PersistentVariableNames.Length > 0)
            {
                SerializedVariablesCollection variablesData = new SerializedVariablesCollection(myJob.JobVariables, myJob.PersistentVariableNames, myJob.EncryptPersistent);
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) + ".config"), variablesData.CollectionInXml);
            }
            // Ends the message loop started in Run, so Main returns with the exit code set above.
            Application.Exit();
        }

        /// <summary>
        /// Notifications and settings requests from the job are accepted and ignored.
        /// </summary>
        void Job_DisplayNotification(string message)
        {
        }

        void Job_RequestSettings(SettingsForRunningJob eventArgs, SettingsGroup settingsGroup)
        {
        }

        void Form1_Load(object sender, EventArgs e)
        {
            // Moves the window far outside the visible desktop, so it stays out of sight while its
            // message loop still receives the completion call.
            this.Location = new System.Drawing.Point(-3000, -3000);
            myJob = new MyJob();
            CompiledJob.CommandLineArguments = new List<string>(_CommandLineArguments);
            CompiledJob.RawDate1 = "1%Fw<VB}qIGnR#]GzIMEgV_n";
            myJob.JobCompleted += Job_JobCompleted;
            myJob.RequestSettings += Job_RequestSettings;
            myJob.DisplayNotification += Job_DisplayNotification;
            // Runs before the job thread starts, so loading does not overlap with Execute.
            myJob.LoadPersistentVariablesForCompiledJobs();
            // _JobThread is set before Start, so Job_JobCompleted can recognise calls coming from
            // this thread.
            _JobThread = new Thread(new ThreadStart(myJob.Execute));
            // The job thread gets a single-threaded apartment, matching the UI thread marked
            // STAThread on Main.
            _JobThread.SetApartmentState(ApartmentState.STA);
            _JobThread.Start();
        }
    }
}
