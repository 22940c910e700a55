/*
 * Drives the Group Policy Management Editor to add or remove Windows Installer packages in a
 * policy's computer software installation list. Main checks the command, policy GUID, domain DN
 * and optional path, and maps them to one Action. It then builds the LDAP path of the policy
 * object, launches the editor on it and walks the tree to the software installation node. The
 * editor window and its list view go to Add, Remove or RemoveAll, which work the context menus and
 * dialogs by visible text and automation ids. Any exception ends the run with a printed error and
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TestStack.White;
using TestStack.White.Configuration;
using TestStack.White.UIItems;
using TestStack.White.UIItems.WindowItems;
using System.Diagnostics;
using TestStack.White.UIItems.ListBoxItems;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using TestStack.White.UIItems.Finders;
using Castle.Core.Internal;
using System.Windows.Automation;
using System.Security.Cryptography;

namespace Add_MSI
{
    class Program
    {
        /// <summary>
        /// Unknown is the starting value, so an argument combination that matches no case in the
        /// switch is rejected afterwards.
        /// </summary>
        enum Action
        {
            Unknown=0,
            Add,
            AddAll,
            Remove,
            RemoveAll
        }
        static void Main(string[] args)
        {
            try
            {
                // The arguments are the command, the policy GUID, the domain distinguished name
                // and, optionally, a path.
                if (args.Length < 3) { throw new Exception("Requires at least 3 arguments"); }
                bool DirectoryCommand = false;
                // Uppercasing the command makes "add" and "Add" match the same case below.
                string command = args[0].ToUpper();
                string guid = args[1].ToUpper();
                // Quotes are stripped so a quoted DN does not break the quoted /gpobject argument
                // built later.
                string DomainDN = args[2].ToUpper().Replace("\"", "");
                string file = "";
                if (args.Length > 3)
                {
                    file = args[3];
                    // The path must exist as either a file or a directory, and which one it is
                    // decides between Add and AddAll.
                    bool FileCommand = System.IO.File.Exists(file);
                    DirectoryCommand = System.IO.Directory.Exists(file);
                    if (!(FileCommand || DirectoryCommand)) { throw new Exception("File or directory not found (" + file + ")"); }
                }
                if ((command != "REMOVE") && (command != "ADD")) { throw new Exception("Need argument: add|remove"); }

                Guid AppGuid;
                if (Guid.TryParse(guid, out AppGuid) == false) { throw new Exception("GPO GUID is incorrect"); }

                Action action = Action.Unknown;
                // Remove with three arguments gives RemoveAll, and remove with a fourth argument
                // gives Remove. Add with a file gives Add, and add with a directory gives AddAll.
                // Any other shape, such as add with only three arguments, stays Unknown.
                switch (command)
                {
                    case "REMOVE":
                        if ((args.Length == 3) && (file.IsNullOrEmpty())) 
                        {
                            action = Action.RemoveAll;
                            break;
                        };
                        if ((!file.IsNullOrEmpty()) && (args.Length == 4))
                        {
                            action = Action.Remove;
                        };
                        break;
                    case "ADD":
                        if ((!file.IsNullOrEmpty()) && (DirectoryCommand == false) && (args.Length == 4)) 
                        {
                            action = Action.Add;
                            break;
                        };                       
                        if ((file.IsNullOrEmpty() == false) && (DirectoryCommand == true) && (args.Length == 4))
                        {
                            action = Action.AddAll;
                        }
                        break;
                }
                if (action == Action.Unknown) { throw new Exception("Incorrect arguments"); }

                string strDomainDnsName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // This machine is used as the domain controller: machine name M in domain D gives
                // "M.D", uppercased.
                string strDomainController = (Environment.MachineName + String.Concat(".", strDomainDnsName)).ToUpper();                

                // The GUID is written in its braced form because the policy container's CN uses
                // that form.
                string argsEditor = "/gpobject:\"LDAP://" + strDomainController + "/CN=" + AppGuid.ToString("B").ToUpper() + ",CN=POLICIES,CN=SYSTEM," + DomainDN + "\"";

                var startInfo = new ProcessStartInfo("GPME.MSC", argsEditor);

                Application appEditor = Application.Launch(startInfo);

                var windowEditor = appEditor.GetWindow("Group Policy Management Editor");
                // The first tree node's label joins a fixed policy name with the controller name,
                // so the path only resolves for that policy. Selecting Software installation fills
                // the list view that the action methods work on.
                windowEditor.Get<TestStack.White.UIItems.TreeItems.Tree>(SearchCriteria.ByClassName("SysTreeView32")).Node("MakerBot [" + strDomainController + "] Policy", "Computer Configuration", "Policies", "Software Settings",  "Software installation").Select();

                ListControl listControl = windowEditor.Get(SearchCriteria.ByClassName("SysListView32")) as ListControl;  

                if (action == Action.Add)
                {                    
                    Add(appEditor, windowEditor, listControl, file);
                };

                if (action == Action.AddAll)
                {
                    // Only .msi files directly in the directory are taken. Files a.msi and b.msi
                    // give "\"...a.msi\" \"...b.msi\"", the quoted multi-file form the Open
                    // dialog's name box accepts, with a count of 2. An empty directory gives
                    // "\"\"" and no deploy confirmations.
                    string[] files = Directory.GetFiles(file, "*.msi", SearchOption.TopDirectoryOnly);
                    string paths = "\"" + String.Join("\" \"", files) + "\"";
                    Add(appEditor, windowEditor, listControl, paths, files.Length);
                };

                if (action == Action.Remove)
                {
                    Remove(windowEditor, listControl, file);
                };

                if (action == Action.RemoveAll)
                {
                    RemoveAll(windowEditor, listControl);
                };

                // The editor is closed only when the action finished without an exception.
                appEditor.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR GPO UPDATE");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                // A nonzero exit code lets a calling script detect the failure, since the
                // exception is not rethrown.
                Environment.ExitCode = 1;
            };
        }

        static void Remove(Window window, ListControl listControl, string name)
        {
            // Looks the row up by its displayed text, which is matched against the argument
            // as given.
            ListItem item = listControl.Item(name);
            // Selecting the row first makes the context menu act on it. The Button with automation
            // id 1 confirms the removal prompt.
            item.Select();
            item.RightClick();
            window.PopupMenu("All Tasks").Click()  ;
            Desktop.Instance.Get(SearchCriteria.ByText("Remove...")).Click();
            window.Get<TestStack.White.UIItems.Button>(SearchCriteria.ByClassName("Button").AndAutomationId("1"))    .Click();

        }

        static void RemoveAll(Window windowEditor, ListControl listControl)
        {
            // Row 0 is taken every time because each removal shifts the rest up. The five-minute
            // deadline ends the loop quietly, raising no error, even if rows remain.
            DateTime timeout = DateTime.Now.AddMinutes(5);
            while ((listControl.Items.Count > 0) && (DateTime.Now <= timeout))
            {
                ListItem item = listControl.Item(0);
                item.Select();
                item.RightClick();
                windowEditor.PopupMenu("All Tasks").Click();
                Desktop.Instance.Get(SearchCriteria.ByText("Remove...")).Click();
                windowEditor.Get<TestStack.White.UIItems.Button>(SearchCriteria.ByClassName("Button").AndAutomationId("1")).Click();                
            }
        }

        //rem: https://github.com/TestStack/White
        static void Add(Application app, Window window, ListControl listControl, string path, int count = 1)
        {
            // Right-clicking the list body opens New, then Package..., which brings up a file Open
            // dialog.
            listControl.RightClick();
            window.PopupMenu("New").Click();
            Desktop.Instance.Get(SearchCriteria.ByText("Package...")).Click();
            // The one-second pause gives the dialog time to appear. The lookup is made only once,
            // so a slower dialog raises "Open dialog not found".
            Thread.Sleep(1000);
            Window windowOpen = app.GetWindows().FirstOrDefault(x => x.Title == "Open");
            if (windowOpen == null) { throw new Exception("Open dialog not found"); };
            // The path text, single or quoted multi-file, is typed into the dialog's edit box and
            // confirmed with its id 1 button.
            windowOpen.Get<TestStack.White.UIItems.TextBox>(SearchCriteria.ByClassName("Edit").AndAutomationId("1148")).SetValue(path);
            windowOpen.Get<TestStack.White.UIItems.Button>(SearchCriteria.ByClassName("Button").AndAutomationId("1")).Click();

            // Each chosen package raises its own Deploy Software dialog, so the dialog is
            // confirmed count times, with a pause after each for the next one to appear.
            for (int i = 0; i < count; i++)
            {
                Window windowDeploy = app.GetWindows().FirstOrDefault(x => x.Title == "Deploy Software");
                if (windowDeploy == null) { throw new Exception("Deploy Software dialog not found"); };
                windowDeploy.Get<TestStack.White.UIItems.Button>(SearchCriteria.ByClassName("Button").AndAutomationId("1")).Click();
                Thread.Sleep(1000);
            }
        }
    }
}
