/*
 * Shows a modal list of activities built from one delimited message string. ShowDialog parses the
 * message into activityValue rows before the window opens, so TheValues, Title and ColumnTitle are
 * already set when the bindings read them. The window is owned by the given parent.
 */
using LORVEVEL.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LORVEVEL
{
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
        /// Entries are split on **||**, and each trimmed entry is matched as CODE, NAME, VALUE and
        /// TITLE, in that order. Example: CODE:A100NAME:Pour slabVALUE:N/ATITLE:Actual Finish gives
        /// Id A100 and Name Pour slab. Val is empty because N/A is blanked, the row is
        /// right-aligned because the title contains Finish, and ColumnTitle becomes Actual Finish.
        /// ColumnTitle is overwritten for each entry, so the last entry's title wins.
        /// </summary>
        private List<activityValue> convertMessageToActivityValues(string? message)
        {
            Regex pattern;
            var values = new List<activityValue>();
            var entries = message.Split("**||**").ToList();
            foreach (var entry in entries)
            {
                pattern = new Regex("^CODE:(.*)NAME:(.*)VALUE:(.*)TITLE:(.*)");
                var match = pattern.Match(entry.Trim());
                if (match.Groups.Count == 4)
                {
                    values.Add(new activityValue(match.Groups[1].Value, match.Groups[2].Value, "", match.Groups[3].Value.Contains("Start") || match.Groups[3].Value.Contains("Finish")));
                    columnTitle = match.Groups[3].Value;
                }
                else if (match.Groups.Count == 5)
                {
                    values.Add(new activityValue(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value.Trim() == "N/A" ? "" : match.Groups[3].Value.Trim(), match.Groups[4].Value.Contains("Start") || match.Groups[4].Value.Contains("Finish")));
                    columnTitle = match.Groups[4].Value;
                }
            }

            return values;
        }

        /// <summary>
        /// One row of the list. Align is fixed at construction: right when doAlignRight is true,
        /// left otherwise.
        /// </summary>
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
