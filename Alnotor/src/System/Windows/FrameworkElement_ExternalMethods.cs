/*
 * Extension methods that search a WPF element tree upward for an ancestor of a given type or a
 * resource under a key, and downward for a descendant of a given type. The DependencyObject
 * overload picks the FrameworkElement or FrameworkContentElement overload, and those two call each
 * other as the walk moves between element kinds. Upward searches test the direct Parent and
 * TemplatedParent first, then climb the Parent chain, then the templated parent's chain. Each
 * method returns the first match it reaches, or null.
 */
using System.Windows.Controls;

namespace System.Windows
{
    /// <summary>
    /// Class FrameworkElement_ExternalMethods
    /// </summary>
    public static class FrameworkElement_ExternalMethods
    {
        /// <summary>
        /// Finds the parent.
        /// </summary>
        /// <typeparam name="TParent">The type of the parent.</typeparam>
        /// <param name="element">The element.</param>
        /// <returns>TParent.</returns>
        public static TParent FindParent<TParent>(this DependencyObject element) where TParent : DependencyObject
        {
            // Dispatches to the typed overload; any other DependencyObject, such as a pure visual,
            // yields null.
            if (element is FrameworkElement)
            {
                return (element as FrameworkElement).FindParent<TParent>();
            }
            if (element is FrameworkContentElement)
            {
                return (element as FrameworkContentElement).FindParent<TParent>();
            }
            return null;
        }

        /// <summary>
        /// Finds the parent.
        /// </summary>
        /// <typeparam name="TParent">The type of the parent.</typeparam>
        /// <param name="element">The element.</param>
        /// <returns>TParent.</returns>
        public static TParent FindParent<TParent>(this FrameworkContentElement element) where TParent : DependencyObject
        {
            // The logical Parent is tested before TemplatedParent, so when both match, the logical
            // parent is returned.
            if (element.Parent is TParent)
            {
                return element.Parent as TParent;
            }

            if (element.TemplatedParent is TParent)
            {
                return element.TemplatedParent as TParent;
            }

            // Only after neither direct link matches does the search recurse, and the whole Parent
            // chain is exhausted before the templated parent is tried.
            TParent parent = null;
            FrameworkElement frameParent = element.Parent as FrameworkElement;
            if (frameParent != null)
            {
                parent = frameParent.FindParent<TParent>();
                if (parent != null)
                    return parent;
            }
            // A content parent, such as a Paragraph holding an inline, carries the search on
            // through this same overload.
            FrameworkContentElement frameContentParent = element.Parent as FrameworkContentElement;
            if (frameContentParent != null)
            {
                parent = frameContentParent.FindParent<TParent>();
                if (parent != null)
                    return parent;
            }
            // The templated parent is followed only when it is a FrameworkElement.
            FrameworkElement frameTemplatedParent = element.TemplatedParent as FrameworkElement;
            if (frameTemplatedParent != null)
            {
                parent = frameTemplatedParent.FindParent<TParent>();
                if (parent != null)
                    return parent;
            }
            return null;
        }

        /// <summary>
        /// Finds the parent.
        /// </summary>
        /// <typeparam name="TParent">The type of the parent.</typeparam>
        /// <param name="element">The element.</param>
        /// <returns>TParent.</returns>
        public static TParent FindParent<TParent>(this FrameworkElement element) where TParent : DependencyObject
        {
            // Example: for a TextBlock inside a Border inside a Window, FindParent<Window> finds
            // that Parent is a Border and TemplatedParent is null, recurses on the Border, and
            // returns its Parent, the Window.
            if (element.Parent is TParent)
            {
                return element.Parent as TParent;
            }
            if (element.TemplatedParent is TParent)
            {
                return element.TemplatedParent as TParent;
            }
            TParent parent = null;
            FrameworkElement frameParent = element.Parent as FrameworkElement;
            if (frameParent != null)
            {
                parent = frameParent.FindParent<TParent>();
                if (parent != null)
                    return parent;
            }
            FrameworkContentElement frameContentParent = element.Parent as FrameworkContentElement;
            if (frameContentParent != null)
            {
                parent = frameContentParent.FindParent<TParent>();
                if (parent != null)
                    return parent;
            }
            FrameworkElement frameTemplateParent = element.TemplatedParent as FrameworkElement;
            if (frameTemplateParent != null)
            {
                parent = frameTemplateParent.FindParent<TParent>();
                if (parent != null)
                    return parent;
            }
            return null;
        }

        /// <summary>
        /// Finds the child.
        /// </summary>
        /// <typeparam name="TChild">The type of the child.</typeparam>
        /// <param name="element">The dependency object.</param>
        /// <returns>TChild.</returns>
        public static TChild FindChild<TChild>(this FrameworkElement element) where TChild : class
        {
            // The element passed in is never tested itself; only its content or its children are.
            object content;
            // The Content of a ContentControl is tested first and, if it is a FrameworkElement,
            // searched further; string or other data content ends the search with null.
            if (element is ContentControl)
            {
                content = (element as ContentControl).Content;
                if (content is TChild)
                {
                    return content as TChild;
                }
                if (content is FrameworkElement)
                {
                    return FindChild<TChild>(content as FrameworkElement);
                }
            }
            else if (element is Panel)
            {
                // Children are searched depth-first in their collection order, so the first match
                // inside an earlier child wins over later children.
                foreach (var item in (element as Panel).Children)
                {
                    if (item is FrameworkElement)
                    {
                        var result = FindChild<TChild>(item as FrameworkElement);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }

            // Any other element type, such as a Border or an ItemsControl, is not descended into
            // and yields null.
            return null;
        }

        /// <summary>
        /// Finds the parent resource.
        /// </summary>
        /// <typeparam name="TResource">The type of the resource.</typeparam>
        /// <param name="element">The element.</param>
        /// <param name="key">The key.</param>
        /// <returns>TResource.</returns>
        public static TResource FindResource<TResource>(this FrameworkElement element, object key)
            where TResource : class
        {
            // The element's own Resources dictionary is read first, so the nearest definition
            // wins; an entry under the key that is not a TResource counts as missing, and the
            // search moves upward.
            TResource resource = element.Resources[key] as TResource;
            if (resource != null)
            {
                return resource;
            }
            FrameworkElement parent = element.Parent as FrameworkElement;
            if (parent != null)
            {
                resource = parent.FindResource<TResource>(key);
                if (resource != null)
                {
                    return resource;
                }
            }

            // The templated parent's chain is tried only when the whole Parent chain has returned
            // null.
            FrameworkElement templatedParent = element.TemplatedParent as FrameworkElement;
            if (templatedParent != null)
            {
                resource = templatedParent.FindResource<TResource>(key);
                if (resource != null)
                {
                    return resource;
                }
            }
            // Only Resources dictionaries of elements along these chains are read;
            // application-level resources are not consulted.
            return null;
        }
    }
}
