/*
 * Shows a line of text inside a dialog built on DialogBase. The constructor creates a centred,
 * wrapping TextBlock and sets it as the dialog content, and Message reads or replaces its text.
 * Every access to the TextBlock goes through the base class's InvokeUICall.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Technewlogic.WpfDialogManagement.Contracts;

namespace TorbeNia
{
    internal class MessageDialog : DialogBase, IMessageDialog
    {
        private TextBlock _messageTextBlock;

        public MessageDialog(IDialogHost dialogHost, DialogMode dialogMode, string message, Dispatcher dispatcher)
            : base(dialogHost, dialogMode, dispatcher)
        {
            InvokeUICall(() =>
            {
                this._messageTextBlock = new TextBlock
                {
                    Text = message,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                this.SetContent(this._messageTextBlock);
            });
        }

        public string Message
        {
            get
            {
                string text = string.Empty;
                // The getter returns the text copied inside the lambda, so it relies on
                // InvokeUICall having run the lambda before it returns; if it has not, the getter
                // returns the empty string.
                this.InvokeUICall(() =>
                    {
                        text = this._messageTextBlock.Text;
                    });
                return text;
            }
            set
            {
                this.InvokeUICall(() =>
                    {
                        this._messageTextBlock.Text = value;
                    });
            }
        }
    }
}
