// Stand-in for the TestStack.White UI automation library, which no registry here serves, and for the Windows
// UI Automation under it: only what AddMSI's Program.cs calls, driving the Windows Forms of this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TestStack.White.UIItems;
using TestStack.White.UIItems.Finders;
using ListControl = TestStack.White.UIItems.ListBoxItems.ListControl;
using TestStack.White.UIItems.TreeItems;
using TestStack.White.UIItems.WindowItems;
using WinButton = System.Windows.Forms.Button;
using WinTextBox = System.Windows.Forms.TextBox;
using WinTreeNode = System.Windows.Forms.TreeNode;

namespace TestStack.White
{
    public class Application
    {
        // Runs the program's entry point on a UI thread of its own in this process, in place of a separate process.
        public static Application Launch(ProcessStartInfo startInfo)
        {
            Assembly program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, startInfo.FileName));
            var thread = new Thread(() =>
            {
                // The whole argument string reaches the entry point as one element of args,
                // whereas a started process would get it split into separate arguments.
                try { program.EntryPoint.Invoke(null, new object[] { new[] { startInfo.Arguments } }); }
                catch (Exception ex) { Console.Error.WriteLine((ex.InnerException ?? ex).Message); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return new Application();
        }

        public List<Window> GetWindows() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Select(form => new Window { Part = form, Ui = form }).ToList();

        public Window GetWindow(string title)
        {
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                Window window = GetWindows().FirstOrDefault(x => x.Title == title);
                if (window != null) { return window; }
            }
            throw new Exception("Window not found: " + title);
        }

        /// <summary>
        /// Closes this process's open forms, newest first, instead of ending a separate process as
        /// White does.
        /// </summary>
        public void Close() => Enumerable.Reverse(GetWindows()).ToList().ForEach(window => window.Do(((Form)window.Part).Close));
    }

    public class Desktop
    {
        public static readonly Desktop Instance = new Desktop();

        /// <summary>
        /// Searches only the Windows Forms of this process, starting from the first open form, not
        /// every top-level window on the desktop as White does.
        /// </summary>
        public UIItem Get(SearchCriteria criteria) => UIItem.Find(System.Windows.Forms.Application.OpenForms[0], () => System.Windows.Forms.Application.OpenForms.Cast<Form>(), criteria);
    }
}

namespace TestStack.White.Configuration
{
    // Program.cs imports this namespace and uses nothing in it.
    internal class Unused { }
}

namespace TestStack.White.UIItems
{
    public class UIItem
    {
        internal object Part;
        internal Form Ui;

        internal virtual string ClassName => null;

        internal T Read<T>(Func<T> read) => Invoke(Ui, read);

        internal void Do(Action action) => Invoke(Ui, () => { action(); return 0; });

        // Runs on the form's UI thread and throws what failed there, as Windows Forms wraps it.
        static T Invoke<T>(Form ui, Func<T> run)
        {
            try { return (T)ui.Invoke(run); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Only buttons and menu items react; White clicks the mouse on any item.
        /// </summary>
        public void Click() => Do(() => { (Part as WinButton)?.PerformClick(); (Part as ToolStripItem)?.PerformClick(); });

        public void RightClick() => Do(() =>
        {
            Control control = Part as Control ?? ((ListViewItem)Part).ListView;
            control.ContextMenuStrip.Show(control, Point.Empty);
        });

        // Searches the forms, their controls, each control's context menu and its drop-down items, on the UI thread.
        internal static UIItem Find(Form ui, Func<IEnumerable<Form>> forms, SearchCriteria criteria) =>
            Invoke(ui, () => Wrap(forms().SelectMany(Parts).FirstOrDefault(criteria.Matches) ?? throw new Exception("No item matches the search"), ui));

        static IEnumerable<object> Parts(Control control) =>
            new object[] { control }.Concat(Items(control.ContextMenuStrip?.Items)).Concat(control.Controls.Cast<Control>().SelectMany(Parts));

        static IEnumerable<object> Items(ToolStripItemCollection items) =>
            items == null ? new object[0] : items.Cast<ToolStripItem>().SelectMany(item => new object[] { item }.Concat(Items((item as ToolStripDropDownItem)?.DropDownItems)));

        internal static UIItem Wrap(object part, Form ui)
        {
            UIItem item = part is TreeView ? new Tree() : part is ListView ? new ListControl() : part is WinTextBox ? new TextBox() : part is WinButton ? new Button() : new UIItem();
            item.Part = part;
            item.Ui = ui;
            return item;
        }
    }

    public class Button : UIItem
    {
        internal override string ClassName => "Button";
    }

    public class TextBox : UIItem
    {
        internal override string ClassName => "Edit";

        public void SetValue(string value) => Do(() => ((Control)Part).Text = value);
    }
}

namespace TestStack.White.UIItems.Finders
{
    public class SearchCriteria
    {
        readonly Func<object, bool> matches;

        SearchCriteria(Func<object, bool> matches) { this.matches = matches; }

        /// <summary>
        /// Only tree views, list views, text boxes and buttons have a class name here, unlike
        /// White, which reads each window's real class name.
        /// </summary>
        public static SearchCriteria ByClassName(string className) => new SearchCriteria(part => UIItem.Wrap(part, null).ClassName == className);

        public static SearchCriteria ByText(string text) => new SearchCriteria(part => (part as Control)?.Text == text || (part as ToolStripItem)?.Text == text);

        public SearchCriteria AndAutomationId(string id) => new SearchCriteria(part => matches(part) && ((part as Control)?.Name == id || (part as ToolStripItem)?.Name == id));

        internal bool Matches(object part) => matches(part);
    }
}

namespace TestStack.White.UIItems.WindowItems
{
    public class Window : UIItem
    {
        public string Title => Read(() => Ui.Text);

        public T Get<T>(SearchCriteria criteria) where T : UIItem => (T)Get(criteria);

        // A window's search takes in the dialogs that it owns.
        public UIItem Get(SearchCriteria criteria) => Find(Ui, () => new[] { Ui }.Concat(Ui.OwnedForms), criteria);

        public UIItem PopupMenu(string text) => Get(SearchCriteria.ByText(text));
    }
}

namespace TestStack.White.UIItems.ListBoxItems
{
    public class ListControl : UIItem
    {
        internal override string ClassName => "SysListView32";

        public List<ListItem> Items => Read(() => ((ListView)Part).Items.Cast<ListViewItem>().Select(row => new ListItem { Part = row, Ui = Ui }).ToList());

        public ListItem Item(int index) => Items[index];

        public ListItem Item(string text) => Items.FirstOrDefault(row => row.Read(() => ((ListViewItem)row.Part).Text) == text);
    }

    public class ListItem : UIItem
    {
        public void Select() => Do(() => ((ListViewItem)Part).Selected = true);
    }
}

namespace TestStack.White.UIItems.TreeItems
{
    public class Tree : UIItem
    {
        internal override string ClassName => "SysTreeView32";

        public TreeNode Node(params string[] path) => Read(() =>
        {
            TreeNodeCollection nodes = ((TreeView)Part).Nodes;
            WinTreeNode node = null;
            foreach (string text in path)
            {
                node = nodes.Cast<WinTreeNode>().FirstOrDefault(x => x.Text == text) ?? throw new Exception("Tree node not found: " + text);
                nodes = node.Nodes;
            }
            return new TreeNode { Part = node, Ui = Ui };
        });
    }

    public class TreeNode : UIItem
    {
        public void Select() => Do(() => { var node = (WinTreeNode)Part; node.TreeView.SelectedNode = node; });
    }
}
