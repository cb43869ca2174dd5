using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alnotor.Windows.Controls
{
    /// <summary>
    /// A simple control that descends from UserControl, but whose DropDownMenu is a list of buttons
    /// that normally appear on an application's Toolbar
    /// </summary>
    [System.Windows.Markup.ContentProperty("Items")]
    public partial class PopupToolboxButton : UserControl
    {
        public PopupToolboxButton()
        {
            this.InitializeComponent();
            this.ContextMenu.Closed += new RoutedEventHandler(ContextMenu_Closed);
        }

        /// <summary>
        /// Detaches the handlers attached on open. It is wired to the menu that the control starts
        /// with; later menus keep theirs, and each open takes off those of the open before.
        /// </summary>
        void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            foreach (MenuItem item in ContextMenu.Items.OfType<MenuItem>())
            {
                if (item.Command != null)
                    item.Click -= new RoutedEventHandler(menuItem_Click);
            }
        }

        void menuItem_Click(object sender, RoutedEventArgs e)
        {
            mainButton.Command = (sender as MenuItem).Command;
        }

        public ItemCollection Items
        {
            get { return this.ContextMenu.Items; }
        }

        public ICommand Command
        {
            get { return mainButton.Command; }
            set { mainButton.Command = value; }
        }

        public Object Header
        {
            get { return mainButton.Content; }
            set { mainButton.Content = value; }
        }

        void OpenContextMenu()
        {
            // Moves the menu items to a new, behind-the-scenes context menu
            // It doesn't really matter what happens to the main context menu, since it doesn't appear anywhere
            System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
            // Items are copied to a list first, because removing from ContextMenu.Items while
            // enumerating it would throw.
            System.Collections.Generic.List<object> orgItems = new System.Collections.Generic.List<object>();
            foreach (var item in this.ContextMenu.Items)
                orgItems.Add(item);
            foreach (var item in orgItems)
            {
                // Each item is removed from the old menu before being added to the new one,
                // because a WPF element can have only one logical parent.
                this.ContextMenu.Items.Remove(item);
                menu.Items.Add(item);
            }
            this.ContextMenu = menu;

            this.ContextMenu.IsOpen = false;
            this.ContextMenu.PlacementTarget = null;
            // Only menu items with a Command get the handler. Clicking one makes its command the
            // main button's command. Separators and other items are passed over. The handler
            // attached at an earlier opening is taken off first, so that each item holds it once.
            foreach (MenuItem item in ContextMenu.Items.OfType<MenuItem>())
            {
                item.Click -= new RoutedEventHandler(menuItem_Click);
                if (item.Command != null)
                    item.Click += new RoutedEventHandler(menuItem_Click);
            }

            this.ContextMenu.PlacementTarget = this;

            this.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            this.ContextMenu.IsOpen = true;
        }

        void arrowButton_Click(object sender, RoutedEventArgs e)
        {
            OpenContextMenu();

            // Marks the click handled so it does not bubble on to ancestor handlers.
            e.Handled = true;
        }

        private void mainButton_Click(object sender, RoutedEventArgs e)
        {
            // With no command assigned, the main button acts like the arrow and opens the menu.
            if (Command == null)
                OpenContextMenu();
        }

        public event RoutedEventHandler Click
        {
            add
            {
                mainButton.Click += value;
            }
            remove
            {
                mainButton.Click -= value;
            }
        }
    }
}
