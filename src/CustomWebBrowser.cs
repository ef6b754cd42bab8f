/*
 * Swallows every key-down message unless the focused page element is an input, so keyboard
 * handling reaches only text fields; Ctrl+V with text on the clipboard copies that text into the
 * input first.
 */
using System;
using System.Windows.Forms;

namespace Downloader
{
    public class CustomWebBrowser : WebBrowser
    {
        public CustomWebBrowser()
        {
        }

        public override bool PreProcessMessage(ref Message msg)
        {
            // WM_KEYDOWN
            if (msg.Msg == 0x0100)
            {
                // With no document or no active element this is null, which differs from "input",
                // so the key is swallowed.
                var tagName = this.Document?.ActiveElement?.TagName.ToLower();
                if (tagName != "input")
                {
                    return true;
                }

                if ((int)msg.WParam == (int)Keys.V && Control.ModifierKeys == Keys.Control &&
                    Clipboard.ContainsText())
                {
                    Document.ActiveElement.InnerText = Clipboard.GetText();
                }
            }
            return base.PreProcessMessage(ref msg);
        }
    }
}
