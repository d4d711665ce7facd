// Stand-in for the Technewlogic.WpfDialogManagement library, which no registry serves: the contracts
// that the launcher calls, written from its callers. A dialog shows its content in a window of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Technewlogic.WpfDialogManagement.Contracts
{
    public enum DialogMode
    {
        None
    }

    public interface IDialog
    {
        void Show();
        void Close();
    }

    public interface ICustomContentDialog : IDialog
    {
    }

    public interface IMessageDialog : IDialog
    {
    }

    public interface IDialogManager
    {
        ICustomContentDialog CreateCustomContentDialog(object content, string caption, DialogMode mode);
    }

    public interface IDialogHost
    {
        ContentControl Parent { get; }
    }

    public abstract class DialogBase : IDialog
    {
        private readonly IDialogHost dialogHost;
        private readonly Dispatcher dispatcher;
        private object content;
        private Window window;

        protected DialogBase(IDialogHost dialogHost, DialogMode dialogMode, Dispatcher dispatcher)
        {
            this.dialogHost = dialogHost;
            this.dispatcher = dispatcher;
        }

        public string Caption { get; set; }

        /// <summary>
        /// Shows the content in a window over the host's window, titled with the caption.
        /// </summary>
        public void Show()
        {
            InvokeUICall(() =>
            {
                window = new Window
                {
                    Owner = Window.GetWindow(dialogHost.Parent),
                    Title = Caption,
                    Content = content,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.Show();
            });
        }

        public void Close()
        {
            InvokeUICall(() => window.Close());
        }

        protected void SetContent(object content)
        {
            this.content = content;
        }

        /// <summary>
        /// Runs the action on the dispatcher's thread and returns after it ran.
        /// </summary>
        protected void InvokeUICall(Action action)
        {
            dispatcher.Invoke(action);
        }
    }
}
