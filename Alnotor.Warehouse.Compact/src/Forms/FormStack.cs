using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Alnotor.Warehouse.Compact
{
    /// <summary>
    /// The client's forms, shown one over another above the main form, and the values that they
    /// hand on to each other.
    /// </summary>
    public static class FormStack
    {
        private static readonly List<Form> stack = new List<Form>();

        /// <summary>
        /// A missing key reads null.
        /// </summary>
        public static Hashtable Session = new Hashtable();

        public static Form OwnerForm;

        private static Form endingOwner;

        /// <summary>
        /// Raised after a form has closed and left the stack, with the form as sender.
        /// </summary>
        public static event EventHandler Closed;

        public static int StackCount
        {
            get { return stack.Count; }
        }

        public static void Show(Type type)
        {
            Show(type, true);
        }

        public static void Show(Type type, bool visible)
        {
            if (OwnerForm != null && OwnerForm != endingOwner)
            {
                // Mono's loop may miss the close of its main form: the owner's close ends it.
                endingOwner = OwnerForm;
                OwnerForm.FormClosed += delegate { Application.ExitThread(); };
            }
            var form = (Form)Activator.CreateInstance(type);
            stack.Add(form);
            form.FormClosed += delegate
            {
                stack.Remove(form);
                var closed = Closed;
                if (closed != null)
                {
                    closed(form, EventArgs.Empty);
                }
            };
            if (OwnerForm != null)
            {
                form.Owner = OwnerForm;
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = OwnerForm.Bounds;
            }
            if (visible)
            {
                form.Show();
            }
            else
            {
                // A hidden form still gets its handle, so that it can run and close.
                form.Handle.ToString();
            }
        }
    }
}
