// Stand-in for RhinoCommon, the API of Rhino (the CAD program that hosts the GarveVan plug-in; not
// part of this product). Only the members the plug-in calls: application events and command
// history, the active document, the plug-in and command base classes, and message dialogs.
using System.Windows.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The host's UI thread, set by the host before the plug-in loads.</summary>
        internal static Control? UiThread;

        public static Version Version { get; } = new(9, 0);

        public static event EventHandler? Idle;
        public static event EventHandler? Closing;

        /// <summary>The command history is the host's standard output.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs the delegate on the UI thread: at once from that thread, else queued to it.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (UiThread == null || !UiThread.InvokeRequired)
                method.DynamicInvoke(args);
            else
                UiThread.BeginInvoke(method, args);
        }

        /// <summary>Raises Closing, then the host ends (Rhino closes with its dialogs still open).</summary>
        public static void Exit()
        {
            Closing?.Invoke(null, EventArgs.Empty);
            (EndHost ?? Application.ExitThread)();
        }

        /// <summary>Set by the host program; without one, Exit ends the current message loop.</summary>
        internal static Action? EndHost;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    public class RhinoDoc
    {
        /// <summary>The host starts with one new, unsaved document.</summary>
        public static RhinoDoc ActiveDoc { get; } = new();

        /// <summary>Empty until the document is saved.</summary>
        public string Path { get; internal set; } = string.Empty;
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog,
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure,
        UnknownCommand,
    }

    public enum RunMode
    {
        Interactive,
        Scripted,
    }

    [Flags]
    public enum Style
    {
        None = 0,
        Hidden = 1,
        ScriptRunner = 2,
        Transparent = 4,
        DoNotRepeat = 8,
        NotUndoable = 16,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute(Style styles) : Attribute
    {
        public Style Styles { get; } = styles;
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    public enum ShowMessageButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
    }

    public enum ShowMessageIcon
    {
        None,
        Information,
        Warning,
        Error,
    }

    public enum ShowMessageResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
    }

    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            var result = MessageBox.Show(message, title,
                buttons switch
                {
                    ShowMessageButton.OKCancel => MessageBoxButtons.OKCancel,
                    ShowMessageButton.YesNo => MessageBoxButtons.YesNo,
                    ShowMessageButton.YesNoCancel => MessageBoxButtons.YesNoCancel,
                    _ => MessageBoxButtons.OK,
                },
                icon switch
                {
                    ShowMessageIcon.Information => MessageBoxIcon.Information,
                    ShowMessageIcon.Warning => MessageBoxIcon.Warning,
                    ShowMessageIcon.Error => MessageBoxIcon.Error,
                    _ => MessageBoxIcon.None,
                });
            return result switch
            {
                DialogResult.OK => ShowMessageResult.OK,
                DialogResult.Cancel => ShowMessageResult.Cancel,
                DialogResult.Yes => ShowMessageResult.Yes,
                DialogResult.No => ShowMessageResult.No,
                _ => ShowMessageResult.None,
            };
        }
    }
}
