using LORVEVEL.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LORVEVEL
{
    /// <summary>
    /// Read-only dialog listing activity values parsed from one delimited message string.
    /// </summary>
    internal class DetailListDialogViewModel : ViewModel
    {
        private string message = "";

        private string title = "";
        private List<activityValue> theValues;

        private string? columnTitle = "";

		public string Message 
		{
			get { return message; }
		}

		public string Title 
		{
			get { return title; }
		}

        public List<activityValue> TheValues { get { return theValues; } }

		public string? ColumnTitle { get { return columnTitle; } }

		public void ShowDialog(string message, string title, System.Windows.Window parent)
        {
            this.message = message;
            theValues = convertMessageToActivityValues(this.message);
            this.title = title;
            var dialog = new DetailListDialog();
            dialog.Owner = parent;
            dialog.DataContext = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Entries are separated by "**||**". Each one must start with "CODE:"; those that do not
        /// match are skipped.
        /// </summary>
        private List<activityValue> convertMessageToActivityValues(string? x)
        {
            Regex rx;
            var a = new List<activityValue>();
            var b = x.Split("**||**").ToList();
            foreach (var c in b)
            {
                // The pattern always has four groups, so a match yields Groups.Count 5 and a
                // non-match yields 1; the Count == 4 branch cannot be reached with this pattern.
                rx = new Regex("^CODE:(.*)NAME:(.*)VALUE:(.*)TITLE:(.*)");
                var v = rx.Match(c.Trim());
                if (v.Groups.Count == 4)
                {
                    a.Add(new activityValue(v.Groups[1].Value, v.Groups[2].Value, "", v.Groups[3].Value.Contains("Start") || v.Groups[3].Value.Contains("Finish") ? true : false));
                    columnTitle = v.Groups[3].Value;
                }
                else if (v.Groups.Count == 5)
                {
                    // A value of "N/A" is shown as blank. A title containing "Start" or "Finish"
                    // right-aligns the value for date-style columns.
                    a.Add(new activityValue(v.Groups[1].Value, v.Groups[2].Value, v.Groups[3].Value.Trim() == "N/A" ? "" : v.Groups[3].Value.Trim(), v.Groups[4].Value.Contains("Start") || v.Groups[4].Value.Contains("Finish") ? true : false));
                    // The column header takes the title of the last matched entry.
                    columnTitle = v.Groups[4].Value;
                }
            }

            return a;
        }

        public class activityValue
        {
            public string Id { get; }
            public string Name { get; }
            public string Val { get; }
            public System.Windows.HorizontalAlignment Align { get; }

            public activityValue(string id, string name, string val, bool doAlignRight)
            {
                Id = id;
                Name = name;
                Val = val;
                Align = doAlignRight ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
            }
        }

    }
}
