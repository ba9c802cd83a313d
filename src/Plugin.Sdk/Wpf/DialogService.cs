/*
 * Builds modal WPF windows in code, each on a new STA thread, and blocks the caller until the
 * window closes. ShowDialog resolves T from the Autofac scope with the given parameters and binds
 * a window to it. Each writable bool property becomes a check box, each other writable property a
 * labelled text box, and each public parameterless method declared on T a button that runs the
 * method and closes the window with true. ShowNotification shows a message with a single closing
 * button.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Screen = System.Windows.Forms.Screen;

namespace Plugin.Sdk.Wpf.Services
{
    /// <summary>
    /// Окна WPF, построенные в коде: поле на каждое изменяемое свойство модели и кнопка на каждый её метод без параметров.
    /// Типы WPF только внутри методов: Mono загружает все типы сборки при старте плагина
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly ILifetimeScope _scope;

        public DialogService(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public bool? ShowDialog<T>(ProcessAttachingType attachingType, Screen screen, params Parameter[] parameters) where T : class
        {
            // Resolution happens on the caller's thread before the window thread starts, so
            // resolve errors reach the caller directly.
            var viewModel = _scope.Resolve<T>(parameters);
            return RunOnStaThread(() =>
            {
                var panel = new StackPanel { Margin = new Thickness(12) };
                var window = new Window { Title = typeof(T).Name, Content = panel, DataContext = viewModel, Width = 480, SizeToContent = SizeToContent.Height, Topmost = attachingType == ProcessAttachingType.Front };
                foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                {
                    var isFlag = property.PropertyType == typeof(bool);
                    var editor = isFlag ? (FrameworkElement)new CheckBox { Content = property.Name } : new TextBox();
                    // The binding path is the property name and its source is the window's
                    // DataContext, the view model. Non-string properties depend on WPF converting
                    // the text.
                    editor.SetBinding(isFlag ? ToggleButton.IsCheckedProperty : TextBox.TextProperty, new Binding(property.Name));
                    if (!isFlag)
                        panel.Children.Add(new TextBlock { Text = property.Name });
                    panel.Children.Add(editor);
                }

                // DeclaringType excludes inherited methods such as ToString, and IsSpecialName
                // excludes property accessors. For ConfigurationViewModel, this leaves only Save.
                foreach (var method in typeof(T).GetMethods().Where(m => m.DeclaringType == typeof(T) && !m.IsSpecialName && m.GetParameters().Length == 0))
                {
                    var button = new Button { Content = method.Name, Margin = new Thickness(0, 8, 0, 0) };
                    button.Click += (sender, _) =>
                    {
                        // If the method throws, DialogResult is not set and the window stays open.
                        method.Invoke(viewModel, null);
                        // Setting DialogResult closes the modal window, and ShowDialog returns
                        // true. Closing the window from its title bar returns false instead.
                        Window.GetWindow((DependencyObject)sender).DialogResult = true;
                    };
                    panel.Children.Add(button);
                }

                // With a screen, the window's top-left corner goes to that screen's working area.
                // Without one, WPF's default placement applies.
                if (screen != null)
                {
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = screen.WorkingArea.Left;
                    window.Top = screen.WorkingArea.Top;
                }

                return window.ShowDialog();
            });
        }

        public void ShowNotification(string title, string message, string buttonText)
        {
            RunOnStaThread(() =>
            {
                // Being both cancel and default, the button closes the dialog on Esc, Enter or a
                // click. The returned result is discarded.
                var button = new Button { Content = buttonText, IsCancel = true, IsDefault = true, Margin = new Thickness(0, 12, 0, 0) };
                var panel = new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, button } };
                var window = new Window { Title = title, Content = panel, Width = 400, SizeToContent = SizeToContent.Height, Topmost = true };
                return window.ShowDialog();
            });
        }

        /// <summary>
        /// WPF windows need an STA thread. Each call gets its own thread, and any exception from
        /// show is captured there and rethrown on the calling thread.
        /// </summary>
        private static bool? RunOnStaThread(Func<bool?> show)
        {
            bool? result = null;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = show();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks the caller until the window has closed and the thread has finished.
            thread.Join();
            return error is null ? result : throw error;
        }
    }
}
