/*
 * Dialog that shows caller-supplied content: host, mode and dispatcher go to DialogBase, then the
 * content is set once during construction.
 */
using System.Windows.Threading;
using Technewlogic.WpfDialogManagement;
using Technewlogic.WpfDialogManagement.Contracts;

namespace TorbeNia;

internal class CustomContentDialog : DialogBase, ICustomContentDialog
{
    public CustomContentDialog(IDialogHost dialogHost, DialogMode dialogMode, object content, Dispatcher dispatcher)
        : base(dialogHost, dialogMode, dispatcher)
    {
        SetContent(content);
    }
}
