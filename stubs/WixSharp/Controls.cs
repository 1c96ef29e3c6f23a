// Stand-in for WixSharp.Controls: the dialog sequence of the WixUI dialogs.
using System.Collections.Generic;
using System.Xml.Linq;

namespace WixSharp.Controls
{
    public static class NativeDialogs
    {
        public const string WelcomeDlg = "WelcomeDlg";
        public const string InstallDirDlg = "InstallDirDlg";
    }

    public static class Buttons
    {
        public const string Next = "Next";
        public const string Back = "Back";
    }

    public class ShowDialog
    {
        public ShowDialog(string name, string condition = "1")
        {
            Name = name;
            Condition = condition;
        }

        public string Name { get; }

        public string Condition { get; }
    }

    public class DialogSequence
    {
        private readonly List<XElement> publishes = new List<XElement>();

        /// <summary>Pressing the button on the dialog shows the action's dialog.</summary>
        public DialogSequence On(string dialog, string button, ShowDialog action)
        {
            publishes.Add(new XElement("Publish", new XAttribute("Dialog", dialog), new XAttribute("Control", button),
                new XAttribute("Event", "NewDialog"), new XAttribute("Value", action.Name), new XAttribute("Order", "5"), action.Condition));
            return this;
        }

        internal XElement ToXml()
        {
            return new XElement("UI", publishes);
        }
    }
}
