using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace UILib.Utils
{
    /// <summary>
    /// Runs work on the UI (display) thread and finds elements in the visual tree.
    /// </summary>
    public static class UIHelper
    {
        /// <summary>
        /// True when the element (or, without one, any element) is hosted by a designer.
        /// </summary>
        public static bool IsInDesignMode(DependencyObject element)
        {
            if (element != null)
            {
                return DesignerProperties.GetIsInDesignMode(element);
            }

            return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;
        }

        /// <summary>
        /// Runs the action on the display thread and waits for it; runs it in place when already there or when there is no application.
        /// </summary>
        public static void RunOnDisplayThread(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            Dispatcher dispatcher = GetDispatcher();
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action, priority);
        }

        /// <summary>
        /// Runs the function on the display thread and returns its result.
        /// </summary>
        public static T RunOnDisplayThread<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            Dispatcher dispatcher = GetDispatcher();
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return func();
            }

            return dispatcher.Invoke(func, priority);
        }

        /// <summary>
        /// Queues the action on the display thread; the task completes when it has run.
        /// </summary>
        public static Task RunOnDisplayThreadAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            Dispatcher dispatcher = GetDispatcher();
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                try
                {
                    action();
                    return Task.CompletedTask;
                }
                catch (Exception exception)
                {
                    return Task.FromException(exception);
                }
            }

            return dispatcher.InvokeAsync(action, priority).Task;
        }

        /// <summary>
        /// Queues the function on the display thread; the task gives its result.
        /// </summary>
        public static Task<T> RunOnDisplayThreadAsync<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            Dispatcher dispatcher = GetDispatcher();
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception exception)
                {
                    return Task.FromException<T>(exception);
                }
            }

            return dispatcher.InvokeAsync(func, priority).Task;
        }

        /// <summary>
        /// Runs the action on the display thread once the delay has passed.
        /// </summary>
        public static void DelayRun(Action action, TimeSpan delay)
        {
            Task.Delay(delay).ContinueWith(_ => RunOnDisplayThread(action), TaskScheduler.Default);
        }

        /// <summary>
        /// The nearest ancestor of the given type (the element itself is not counted); null if there is none.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject current = GetParent(child);
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Every element of the given type below the parent in the visual tree, parents before their children.
        /// </summary>
        public static List<T> GetVisualChildCollection<T>(DependencyObject parent) where T : Visual
        {
            List<T> children = new List<T>();
            CollectVisualChildren(parent, children);
            return children;
        }

        /// <summary>
        /// The first element below the parent (breadth first) with the given name; null if there is none.
        /// </summary>
        public static Task<FrameworkElement> FindVisualChildAsync(this FrameworkElement parent, string name)
        {
            return RunOnDisplayThreadAsync(() => FindVisualChild(parent, name));
        }

        /// <summary>
        /// The bounds of the element in the coordinates of the given ancestor.
        /// </summary>
        public static Task<Rect> GetControlRectAsync(FrameworkElement element, Visual relativeTo)
        {
            return RunOnDisplayThreadAsync(() => GetBounds(element, relativeTo));
        }

        /// <summary>
        /// The bounds of the element named elementName in the coordinates of the container; an empty (0,0,0,0) rect if it is not found.
        /// </summary>
        public static Task<Rect> GetElementPositionAsync(FrameworkElement container, string elementName)
        {
            return RunOnDisplayThreadAsync(() => GetBounds(FindElement(container, elementName), container));
        }

        /// <summary>
        /// Gives keyboard focus to the element of the main window with the given name.
        /// </summary>
        public static void SetFocus(string elementName)
        {
            RunOnDisplayThread(() =>
            {
                if (FindElement(Application.Current?.MainWindow, elementName) is IInputElement element)
                {
                    if (element is UIElement uiElement)
                    {
                        uiElement.Focus();
                    }

                    Keyboard.Focus(element);
                }
            });
        }

        private static Dispatcher GetDispatcher()
        {
            return Application.Current?.Dispatcher;
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element == null)
            {
                return null;
            }

            if (element is Visual || element is Visual3D)
            {
                return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
            }

            return LogicalTreeHelper.GetParent(element);
        }

        private static void CollectVisualChildren<T>(DependencyObject parent, List<T> children) where T : Visual
        {
            int count = parent is Visual || parent is Visual3D ? VisualTreeHelper.GetChildrenCount(parent) : 0;
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    children.Add(match);
                }

                CollectVisualChildren(child, children);
            }
        }

        private static FrameworkElement FindVisualChild(DependencyObject parent, string name)
        {
            if (parent == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Queue<DependencyObject> pending = new Queue<DependencyObject>();
            pending.Enqueue(parent);
            while (pending.Count > 0)
            {
                DependencyObject current = pending.Dequeue();
                int count = current is Visual || current is Visual3D ? VisualTreeHelper.GetChildrenCount(current) : 0;
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(current, i);
                    if (child is FrameworkElement element && element.Name == name)
                    {
                        return element;
                    }

                    pending.Enqueue(child);
                }
            }

            return null;
        }

        // The visual tree first; then the logical tree, which also reaches the content of popups.
        private static FrameworkElement FindElement(FrameworkElement root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (root.Name == name)
            {
                return root;
            }

            return FindVisualChild(root, name) ?? LogicalTreeHelper.FindLogicalNode(root, name) as FrameworkElement;
        }

        private static Rect GetBounds(FrameworkElement element, Visual relativeTo)
        {
            if (element == null)
            {
                return new Rect();
            }

            Rect bounds = new Rect(new Point(0, 0), element.RenderSize);
            if (relativeTo == null || ReferenceEquals(element, relativeTo) || !relativeTo.IsAncestorOf(element))
            {
                return bounds;
            }

            return element.TransformToAncestor(relativeTo).TransformBounds(bounds);
        }
    }
}
