// Stand-in for the Technewlogic.WpfDialogManagement library, which no registry serves: the dialog
// manager that the launcher creates, written from its callers.
using System.Windows.Controls;
using System.Windows.Threading;
using Technewlogic.WpfDialogManagement.Contracts;

namespace Technewlogic.WpfDialogManagement
{
    public class DialogManager : IDialogManager, IDialogHost
    {
        private readonly Dispatcher dispatcher;

        public DialogManager(ContentControl parent, Dispatcher dispatcher)
        {
            Parent = parent;
            this.dispatcher = dispatcher;
        }

        public ContentControl Parent { get; }

        public ICustomContentDialog CreateCustomContentDialog(object content, string caption, DialogMode mode)
        {
            return new TorbeNia.CustomContentDialog(this, mode, content, dispatcher) { Caption = caption };
        }
    }
}
