/*
 * Visual Studio add-in entry point that registers one menu command and runs a backup when it is
 * invoked. During UI setup OnConnection adds the command to the host's command table. The host
 * then asks QueryStatus whether the command is usable, and calls Exec to run it. Exec hands the
 * DTE object kept by OnConnection to a new ClsBackup, so OnConnection must have run before any
 * Exec call.
 */
using System;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using GBackupSolution.Core;

namespace GBackupSolution
{
    /// <summary>The object for implementing an Add-in.</summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private const string CommandName = "GBackupSolution";
        /// <summary>
        /// The host identifies a command by the add-in's ProgID plus its short name. QueryStatus
        /// and Exec compare against this string, so it has to equal the class's namespace-qualified
        /// name followed by CommandName.
        /// </summary>
        private const string FullCommandName = "GBackupSolution.Connect." + CommandName;

        private DTE2 applicationObject;
        private AddIn addInInstance;

        #region IDTExtensibility2

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            applicationObject = (DTE2)application;
            addInInstance = (AddIn)addInInst;
            // Commands are added only in UI setup mode. On other loads the command registered
            // earlier is reused.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                object[] contextGUIDS = new object[] { };
                Commands2 commands = (Commands2)applicationObject.Commands;
                try
                {
                    commands.AddNamedCommand2(addInInstance, CommandName, "Backup Solution", "Backup all files of the solution",
                                              true, 59, ref contextGUIDS,
                                              (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
                                              (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
                }
                catch (ArgumentException)
                {
                    // The command already exists
                }
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        #endregion

        #region IDTCommandTarget

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Status is set only when no status text is asked for. For any other command the
            // host's status is left unchanged.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone && commandName == FullCommandName)
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // A command name or execute option that does not match leaves handled false, so the
            // host can route that command elsewhere.
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault && commandName == FullCommandName)
            {
                // Each run builds a fresh ClsBackup, so nothing carries over from one backup to
                // the next.
                new ClsBackup(applicationObject).StartToBackup();
                handled = true;
            }
        }

        #endregion
    }
}
