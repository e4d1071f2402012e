/*
 * Drives the page's time callbacks. Times and spans are made into handles through ref arguments,
 * add and subtract change them in place, and the values are read back field by field. Details
 * reads year, month, day, hour, minute and second into six int slots.
 */
using System;
using Xunit;
using static Teltetec.MainPage;

namespace Teltetec.Tests
{
    public class TimeTests
    {
        private static int[] Details(IntPtr time)
        {
            IntPtr[] parts = Core.Ints(6);
            Core.Callback<GetTimeDetailsDelegate>()(time, parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
            return Core.Values(parts);
        }

        private static IntPtr Local(int year, int month, int day, int hour, int minute, int second)
        {
            IntPtr time = IntPtr.Zero;
            Core.Callback<MakeLocalTimeDelegate>()(ref time, year, month, day, hour, minute, second);
            return time;
        }

        [Fact]
        public void MakesTimesAndSubtractsThem()
        {
            IntPtr later = Local(2024, 3, 5, 14, 30, 0);
            IntPtr utc = IntPtr.Zero;
            Core.Callback<MakeGMTimeDelegate>()(ref utc, 2024, 3, 4, 12, 0, 0);
            // Each time gives back the fields it was made with, whether it was made as local or as
            // UTC.
            Assert.Equal(new[] { 2024, 3, 5, 14, 30, 0 }, Details(later));
            Assert.Equal(new[] { 2024, 3, 4, 12, 0, 0 }, Details(utc));
            // In .NET's DayOfWeek numbering, which starts at Sunday as 0, 2 is Tuesday, the
            // weekday of that day.
            Assert.Equal(2, Core.Callback<GetDayOfWeekDelegate>()(later));

            IntPtr earlier = Local(2024, 3, 4, 12, 0, 0);
            IntPtr difference = IntPtr.Zero;
            Core.Callback<SubtractTimesDelegate>()(later, earlier, ref difference);
            // From 12:00 to 14:30 on the next day is 26.5 hours, and 26.5 × 3600 = 95400 seconds.
            Assert.Equal(95400, Core.Callback<GetTimespanSecondsDelegate>()(difference));
        }

        [Fact]
        public void AddsAndSubtractsSpansOnATimeButNotOnItsCopy()
        {
            IntPtr time = Local(2024, 12, 31, 22, 0, 0);
            IntPtr copy = IntPtr.Zero;
            Core.Callback<CopyTimeDelegate>()(time, ref copy);
            IntPtr span = IntPtr.Zero;
            // The four values are days, hours, minutes and seconds: 86400 + 7200 + 180 + 4 = 93784
            // seconds.
            Core.Callback<MakeTimespanDelegate>()(ref span, 1, 2, 3, 4);
            IntPtr spanCopy = IntPtr.Zero;
            Core.Callback<CopyTimeSpanDelegate>()(span, ref spanCopy);
            Assert.Equal(93784, Core.Callback<GetTimespanSecondsDelegate>()(spanCopy));

            // Adding changes the time in place. 22:00 plus 1 day 2:03:04 crosses midnight twice
            // and ends at 00:03:04 in the next year, while the copy keeps its old value.
            Core.Callback<AddTimeSpanDelegate>()(time, span);
            Assert.Equal(new[] { 2025, 1, 2, 0, 3, 4 }, Details(time));
            Assert.Equal(new[] { 2024, 12, 31, 22, 0, 0 }, Details(copy));
            Core.Callback<SubtractTimeSpanDelegate>()(time, spanCopy);
            // Both spans hold 93784 seconds, and the first subtraction leaves span unchanged.
            // Together they take 187568 seconds off, which ends one span before the starting time,
            // at 19:56:56.
            Core.Callback<SubtractTimeSpanDelegate>()(time, span);
            Assert.Equal(new[] { 2024, 12, 30, 19, 56, 56 }, Details(time));
        }

        [Fact]
        public void WritesTheDateAndTimeOfTheTimeAskedAbout()
        {
            IntPtr time = Local(2019, 11, 23, 8, 5, 0);
            IntPtr buffer = Core.Buf();
            DateTime expected = new DateTime(2019, 11, 23, 8, 5, 0);
            Core.Callback<GetLocalYMDStringDelegate>()(time, buffer, Core.BufSize);
            // The expected text uses the current culture's short date and short time formats, so
            // the callbacks are expected to format with that culture.
            Assert.Equal(expected.ToShortDateString(), Core.Text(buffer));
            Core.Callback<GetLocalHMStringDelegate>()(time, buffer, Core.BufSize);
            Assert.Equal(expected.ToShortTimeString(), Core.Text(buffer));
        }
    }
}
