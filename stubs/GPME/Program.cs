// Stand-in for the Group Policy Management Editor (GPME.MSC), a Windows host program that cannot run here: a plain
// Windows Forms window over the policy file {GUID}.gpo in the current folder, whose first line is the policy's
// display name and each further line the path of one deployed package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GPME
{
    class Program
    {
        // Takes /gpobject:"LDAP://<server>/CN={GUID},CN=POLICIES,...".
        [STAThread]
        static void Main(string[] args)
        {
            Match gpobject = Regex.Match(string.Join(" ", args), "LDAP://([^/]+)/CN=([^,]+)");
            string file = gpobject.Groups[2].Value + ".gpo";
            List<string> lines = File.ReadAllLines(file).ToList();
            var editor = new Form { Text = "Group Policy Management Editor" };
            var tree = new TreeView { Dock = DockStyle.Left };
            var list = new ListView { View = View.List, MultiSelect = false, Dock = DockStyle.Fill, ContextMenuStrip = new ContextMenuStrip() };
            tree.Nodes.Add(lines[0] + " [" + gpobject.Groups[1].Value + "] Policy").Nodes.Add("Computer Configuration").Nodes.Add("Policies").Nodes.Add("Software Settings").Nodes.Add("Software installation");
            tree.AfterSelect += (s, e) =>
            {
                list.Items.Clear();
                if (e.Node.Text == "Software installation") { lines.Skip(1).ToList().ForEach(path => list.Items.Add(path)); }
            };

            var create = new ToolStripMenuItem("New");
            create.DropDownItems.Add("Package...", null, (s, e) =>
            {
                var paths = new TextBox { Name = "1148", Dock = DockStyle.Top };
                Dialog(editor, "Open", paths, () => Deploy(editor, new Queue<string>(paths.Text.Split('"').Where(path => path.Trim() != "")), path =>
                {
                    lines.Add(path);
                    list.Items.Add(path);
                    File.WriteAllLines(file, lines);
                }));
            });
            var tasks = new ToolStripMenuItem("All Tasks");
            tasks.DropDownItems.Add("Remove...", null, (s, e) => Dialog(editor, "Remove Software", null, () =>
            {
                int row = list.SelectedIndices[0];
                lines.RemoveAt(row + 1);
                list.Items.RemoveAt(row);
                File.WriteAllLines(file, lines);
            }));
            list.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { create, tasks });

            editor.Controls.Add(list);
            editor.Controls.Add(tree);
            Application.Run(editor);
        }

        // One Deploy Software dialog per path, each shown when the one before it is accepted.
        static void Deploy(Form editor, Queue<string> paths, Action<string> add)
        {
            if (paths.Count == 0) { return; }
            string path = paths.Dequeue();
            Dialog(editor, "Deploy Software", null, () => { add(path); Deploy(editor, paths, add); });
        }

        // Shows a non-modal dialog owned by the editor; its button "1" closes it and runs accept.
        static void Dialog(Form editor, string title, Control field, Action accept)
        {
            var dialog = new Form { Text = title, Owner = editor };
            var button = new Button { Name = "1", Text = "OK", Dock = DockStyle.Bottom };
            button.Click += (s, e) => { dialog.Close(); accept(); };
            if (field != null) { dialog.Controls.Add(field); }
            dialog.Controls.Add(button);
            dialog.Show();
        }
    }
}
