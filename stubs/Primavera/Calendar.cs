// Stand-in for the missing Primavera library, written from its callers: a P6 calendar, read from a
// CALENDAR row and its clndr_data, and the working time between two dates.
namespace Primavera
{
    public sealed class Calendar
    {
        /// <summary>Index of the calendar in Schedule.Calendars, matching Activity.CalendarId.</summary>
        public required int Id { get; init; }
        public required int XerId { get; init; }
        public required ConversionFactors ConversionFactors { get; init; }
        /// <summary>Shifts per weekday, Sunday first; an empty day is a non-work day.</summary>
        public required WorkShift[][] StandardShifts { get; init; }
        public required IReadOnlyList<CalendarException> Exceptions { get; init; }

        internal WorkShift[] ShiftsOn(DateTime day) =>
            Exceptions.FirstOrDefault(e => e.Date == day.Date)?.Shifts ?? StandardShifts[(int)day.DayOfWeek];

        // clndr_data is nested "(0||Name(key|value|...)(children...))" nodes: CalendarData holds
        // DaysOfWeek (nodes 1..7 = Sunday..Saturday) and Exceptions (d|day serial since
        // 1899-12-30), whose children are shifts "(0||k(s|08:00|f|16:00)())".
        internal static (WorkShift[][] Week, CalendarException[] Exceptions) ParseData(string data)
        {
            var pos = 0;
            var root = ClndrNode.Parse(data, ref pos);
            var week = Enumerable.Range(0, 7).Select(_ => Array.Empty<WorkShift>()).ToArray();
            foreach (var day in root.Child("DaysOfWeek")?.Children ?? [])
                week[int.Parse(day.Name) - 1] = Shifts(day);
            var exceptions = (root.Child("Exceptions")?.Children ?? [])
                .Select(e => new CalendarException(new DateTime(1899, 12, 30).AddDays(int.Parse(e.Attributes["d"])), Shifts(e)))
                .ToArray();
            return (week, exceptions);
        }

        private static WorkShift[] Shifts(ClndrNode node) =>
            node.Children.Select(s => new WorkShift(Minutes(s.Attributes["s"]), Minutes(s.Attributes["f"]) switch { 0 => 1440, var f => f })).ToArray();

        private static int Minutes(string time)
        {
            var parts = time.Split(':');
            return int.Parse(parts[0]) * 60 + int.Parse(parts[1]);
        }

        private sealed record ClndrNode(string Name, Dictionary<string, string> Attributes, List<ClndrNode> Children)
        {
            public ClndrNode? Child(string name) => Children.FirstOrDefault(c => c.Name == name);

            public static ClndrNode Parse(string s, ref int pos)
            {
                Expect(s, ref pos, '(');
                var header = Until(s, ref pos, '(');
                var bars = header.IndexOf("||", StringComparison.Ordinal);
                if (bars < 0) throw new FormatException("bad calendar node " + header);
                var text = Until(s, ref pos, ')').Trim();
                var attributes = text.Length == 0 ? [] : text.Split('|');
                if (attributes.Length % 2 != 0) throw new FormatException("bad calendar attributes");
                var node = new ClndrNode(header[(bars + 2)..].Trim(), [], []);
                for (var i = 0; i + 1 < attributes.Length; i += 2)
                    node.Attributes[attributes[i].Trim()] = attributes[i + 1].Trim();
                Expect(s, ref pos, '(');
                while (Skip(s, ref pos) != ')')
                    node.Children.Add(Parse(s, ref pos));
                pos++;
                Expect(s, ref pos, ')');
                return node;
            }

            // Whitespace and the 0x7F line breaks of XER text are skipped between tokens.
            private static char Skip(string s, ref int pos)
            {
                while (pos < s.Length && (char.IsWhiteSpace(s[pos]) || char.IsControl(s[pos]))) pos++;
                return pos < s.Length ? s[pos] : throw new FormatException("calendar data ends early");
            }

            private static void Expect(string s, ref int pos, char c)
            {
                if (Skip(s, ref pos) != c) throw new FormatException($"'{c}' expected in calendar data at {pos}");
                pos++;
            }

            private static string Until(string s, ref int pos, char c)
            {
                var end = s.IndexOf(c, pos);
                if (end < 0) throw new FormatException("calendar data ends early");
                var text = s[pos..end];
                pos = end + 1;
                return text;
            }
        }
    }

    public sealed record ConversionFactors(double HoursPerDay);

    /// <summary>A dated override of the standard week; no shifts means a holiday.</summary>
    public sealed record CalendarException(DateTime Date, WorkShift[] Shifts);

    /// <summary>A working period in minutes after midnight, both ends inclusive.</summary>
    public sealed record WorkShift(int StartMinute, int FinishMinute);
}

namespace Primavera.Scheduling
{
    public static class Calendars
    {
        /// <summary>Working minutes of the calendar from one date to another; negative when to is before from.</summary>
        public static int getWorkingMinutesBetween(Calendar calendar, DateTime from, DateTime to)
        {
            if (to < from) return -getWorkingMinutesBetween(calendar, to, from);
            var minutes = 0;
            for (var day = from.Date; day < to; day = day.AddDays(1))
                foreach (var shift in calendar.ShiftsOn(day))
                {
                    var start = day.AddMinutes(shift.StartMinute) < from ? from : day.AddMinutes(shift.StartMinute);
                    var finish = day.AddMinutes(shift.FinishMinute) > to ? to : day.AddMinutes(shift.FinishMinute);
                    if (finish > start) minutes += (int)(finish - start).TotalMinutes;
                }
            return minutes;
        }
    }
}
