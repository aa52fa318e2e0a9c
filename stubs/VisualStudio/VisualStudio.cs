// Stand-in for Visual Studio, the host that loads the GBackupSolution add-in, which can't run here.
// VisualStudio.exe <solution.sln> [settings.xml]: opens the solution, loads each add-in whose .AddIn file lies
// beside this program, sets its commands up and runs them as when the user picks them from the menu.
// It answers only the automation members the add-in calls; any other throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VisualStudio
{
    public class ClsAutomation : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> members;

        private ClsAutomation(Type type, Dictionary<string, Func<object[], object>> members) : base(type)
        {
            this.members = members;
        }

        public static T Create<T>(Dictionary<string, Func<object[], object>> members)
        {
            return (T)new ClsAutomation(typeof(T), members).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Func<object[], object> member;
            if (!members.TryGetValue(call.MethodName, out member))
                return new ReturnMessage(new NotImplementedException(call.MethodName), call);
            object[] args = call.Args;
            return new ReturnMessage(member(args), args, args.Length, call.LogicalCallContext, call);
        }
    }

    public static class Program
    {
        /// <summary>The full names of the commands the add-ins added.</summary>
        private static readonly List<string> commandNames = new List<string>();

        /// <summary>The IDE with the solution open and the settings text stored in its globals.</summary>
        public static DTE2 Open(string solutionFile, string settings)
        {
            string slnFile = Path.GetFullPath(solutionFile);
            List<Project> projects = new List<Project>();
            Regex regex = new Regex("Project\\(\"\\{.*?\\}\"\\)\\s*=\\s*\"(.*?)\",\\s*\"(.*?)\",\\s*\"\\{.*?\\}\"");
            foreach (Match mtch in regex.Matches(File.ReadAllText(slnFile)))
            {
                string name = mtch.Groups[1].Value;
                string uniqueName = mtch.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar);
                string fullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(slnFile), uniqueName));
                projects.Add(ClsAutomation.Create<Project>(new Dictionary<string, Func<object[], object>>
                {
                    { "get_Name", a => name },
                    { "get_UniqueName", a => uniqueName },
                    { "get_FileName", a => fullName },
                    { "get_FullName", a => fullName }
                }));
            }
            Projects solutionProjects = ClsAutomation.Create<Projects>(new Dictionary<string, Func<object[], object>>
            {
                { "GetEnumerator", a => projects.GetEnumerator() }
            });
            Solution solution = ClsAutomation.Create<Solution>(new Dictionary<string, Func<object[], object>>
            {
                { "get_FileName", a => slnFile },
                { "get_Projects", a => solutionProjects }
            });

            Dictionary<string, object> variables = new Dictionary<string, object>();
            if (settings != null)
                variables["GBackupSolutionData"] = settings;
            Globals globals = ClsAutomation.Create<Globals>(new Dictionary<string, Func<object[], object>>
            {
                { "get_VariableExists", a => variables.ContainsKey((string)a[0]) },
                { "get_VariableValue", a => variables[(string)a[0]] }
            });
            StatusBar statusBar = ClsAutomation.Create<StatusBar>(new Dictionary<string, Func<object[], object>>
            {
                { "set_Text", a => { Console.WriteLine(a[0]); return null; } }
            });

            Commands2 commands = ClsAutomation.Create<Commands2>(new Dictionary<string, Func<object[], object>>
            {
                { "AddNamedCommand2", a =>
                    {
                        // Adding the same command twice never throws here, whereas Visual Studio
                        // throws ArgumentException for an existing command. The Command returned
                        // answers no members.
                        commandNames.Add(((AddIn)a[0]).ProgID + "." + a[1]);
                        return ClsAutomation.Create<Command>(new Dictionary<string, Func<object[], object>>());
                    }
                }
            });
            return ClsAutomation.Create<DTE2>(new Dictionary<string, Func<object[], object>>
            {
                { "get_Solution", a => solution },
                { "get_Globals", a => globals },
                { "get_StatusBar", a => statusBar },
                { "get_Commands", a => commands }
            });
        }

        public static void Main(string[] args)
        {
            DTE2 dte = Open(args[0], args.Length > 1 ? File.ReadAllText(args[1]) : null);
            string addInsFolder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string addInFile in Directory.GetFiles(addInsFolder, "*.AddIn"))
            {
                XElement addInXml = XDocument.Load(addInFile).Root;
                XNamespace ns = addInXml.Name.Namespace;
                string assemblyFile = addInXml.Descendants(ns + "Assembly").First().Value;
                string fullClassName = addInXml.Descendants(ns + "FullClassName").First().Value;
                object connect = Assembly.LoadFrom(Path.Combine(addInsFolder, assemblyFile)).CreateInstance(fullClassName);
                AddIn addIn = ClsAutomation.Create<AddIn>(new Dictionary<string, Func<object[], object>>
                {
                    { "get_ProgID", a => fullClassName }
                });

                Array custom = new object[0];
                commandNames.Clear();
                ((IDTExtensibility2)connect).OnConnection(dte, ext_ConnectMode.ext_cm_UISetup, addIn, ref custom);
                IDTCommandTarget target = (IDTCommandTarget)connect;
                foreach (string commandName in commandNames)
                {
                    vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                    object commandText = null;
                    target.QueryStatus(commandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);
                    if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
                        continue;
                    object varIn = null, varOut = null;
                    bool handled = false;
                    // Each enabled command runs at once with the default option, instead of
                    // waiting for a user to pick it.
                    target.Exec(commandName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                }
            }
        }
    }
}
