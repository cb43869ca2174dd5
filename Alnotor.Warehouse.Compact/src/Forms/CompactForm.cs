/*
 * Base for the client's small fixed-size windows. Derived forms build their layout in the
 * constructor through the Add helpers, each of which docks the control to the top and places it
 * below the ones added before it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.Warehouse.Compact
{
    /// <summary>
    /// A client form: its controls stacked from the top in the order they are added.
    /// </summary>
    public class CompactForm : Form
    {
        public CompactForm(string title)
        {
            Text = title;
            BackColor = SystemColors.Window;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
        }

        protected T Add<T>(T control, string name = null, int height = 0) where T : Control
        {
            control.Dock = DockStyle.Top;
            control.Name = name ?? "";
            // A height of 0 keeps the height the control already has, such as AddLabel's 36 or
            // AddButton's 30.
            if (height > 0)
            {
                control.Height = height;
            }
            Controls.Add(control);
            // Docking is laid out in reverse z-order, and Controls.Add puts the newest control at
            // the back. Without BringToFront, each new top-docked control would land above the
            // earlier ones.
            control.BringToFront();
            return control;
        }

        /// <summary>
        /// A list of the items with the first one chosen.
        /// </summary>
        protected ListBox AddList(string name, object[] items)
        {
            var list = Add(new ListBox(), name, 150);
            list.Items.AddRange(items);
            // Setting SelectedIndex on an empty list would throw, so an empty list is left with no
            // selection.
            if (items.Length > 0)
            {
                list.SelectedIndex = 0;
            }
            return list;
        }

        protected System.Windows.Forms.Label AddLabel(string text, string name = null)
        {
            return Add(new System.Windows.Forms.Label { Text = text, AutoSize = false, Height = 36 }, name);
        }

        protected Button AddButton(string name, string text, EventHandler click)
        {
            var button = Add(new Button { Text = text, Height = 30 }, name);
            button.Click += click;
            return button;
        }
    }
}
