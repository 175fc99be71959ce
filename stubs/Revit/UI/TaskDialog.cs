// Stand-in for Revit's TaskDialog: not the real Revit. It writes its text and choices plainly on the console;
// the answer is the next one queued (for a test or a script), else read from the console, else the last choice
// (Close, Cancel) when no one can answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public partial class TaskDialog
    {
        /// <summary>Stand-in only: the answers the next dialogs take, in order.</summary>
        public static readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();

        /// <summary>Stand-in only: every dialog shown, title and text, for a test or a log to read.</summary>
        public static readonly List<string> Shown = new List<string>();

        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string VerificationText { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId linkId, string mainContent) => AddCommandLink(linkId, mainContent, null);

        public void AddCommandLink(TaskDialogCommandLinkId linkId, string mainContent, string supportingContent)
            => links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(linkId, mainContent + (string.IsNullOrEmpty(supportingContent) ? "" : " - " + supportingContent)));

        /// <summary>
        /// Always false in this stub, even when VerificationText is shown. In Revit, this tells
        /// whether the user ticked the verification box.
        /// </summary>
        public bool WasVerificationChecked() => false;

        public static TaskDialogResult Show(string title, string mainInstruction)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public TaskDialogResult Show()
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine("==== " + Title + " ====");
            if (!string.IsNullOrEmpty(MainInstruction)) text.AppendLine(MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) text.AppendLine(MainContent);
            if (!string.IsNullOrEmpty(ExpandedContent)) text.AppendLine("-- details --").AppendLine(ExpandedContent);
            var choices = new List<KeyValuePair<TaskDialogResult, string>>();
            foreach (var l in links) choices.Add(new KeyValuePair<TaskDialogResult, string>((TaskDialogResult)(int)l.Key, l.Value));
            foreach (TaskDialogCommonButtons b in new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Retry, TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Close })
                if ((CommonButtons & b) != 0) choices.Add(new KeyValuePair<TaskDialogResult, string>(ResultOf(b), b.ToString()));
            if (choices.Count == 0) choices.Add(new KeyValuePair<TaskDialogResult, string>(TaskDialogResult.Close, "Close"));
            if (!string.IsNullOrEmpty(VerificationText)) text.AppendLine("[ ] " + VerificationText);
            for (int i = 0; i < choices.Count; i++) text.AppendLine("  " + (i + 1) + ") " + choices[i].Value);
            Shown.Add(text.ToString());
            Console.Write(text.ToString());

            TaskDialogResult answer;
            if (Answers.Count > 0) answer = Answers.Dequeue();
            else answer = Ask(choices);
            Console.WriteLine("  -> " + answer);
            return answer;
        }

        private static TaskDialogResult Ask(List<KeyValuePair<TaskDialogResult, string>> choices)
        {
            TaskDialogResult fallback = choices[choices.Count - 1].Key;
            if (choices.Count == 1 || !Console.IsInputRedirected && !Environment.UserInteractive) return fallback;
            string line;
            try { line = Console.In.ReadLine(); } catch (Exception) { return fallback; }
            if (line != null && int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= choices.Count)
                return choices[n - 1].Key;
            return fallback;
        }

        private static TaskDialogResult ResultOf(TaskDialogCommonButtons b)
        {
            switch (b)
            {
                case TaskDialogCommonButtons.Ok: return TaskDialogResult.Ok;
                case TaskDialogCommonButtons.Yes: return TaskDialogResult.Yes;
                case TaskDialogCommonButtons.No: return TaskDialogResult.No;
                case TaskDialogCommonButtons.Retry: return TaskDialogResult.Retry;
                case TaskDialogCommonButtons.Cancel: return TaskDialogResult.Cancel;
                default: return TaskDialogResult.Close;
            }
        }
    }
}
