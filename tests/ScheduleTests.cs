/*
 * Checks the NextRunning and PreviousRunning dates of once, daily, weekly and monthly schedules
 * against DateTime.Today. It also checks clone independence and which job a ScheduleJobCollection
 * picks. MinValue stands for no next run and, for a once schedule, MaxValue for no previous one.
 */
using System;
using System.Globalization;
using System.Threading;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	public class ScheduleTests
	{
		private static readonly TimeSpan Midnight = TimeSpan.Zero;

		[Fact]
		public void OnceRunsOnlyOnItsDay()
		{
			ScheduleOnce tomorrow = new ScheduleOnce { RunOn = DateTime.Today.AddDays(1), RunningTimeOfDay = Midnight };
			ScheduleOnce yesterday = new ScheduleOnce { RunOn = DateTime.Today.AddDays(-1), RunningTimeOfDay = Midnight };
			Assert.Equal(DateTime.Today.AddDays(1), tomorrow.NextRunning);
			Assert.Equal(DateTime.MaxValue, tomorrow.PreviousRunning);
			Assert.Equal(DateTime.MinValue, yesterday.NextRunning);
			Assert.Equal(DateTime.Today.AddDays(-1), yesterday.PreviousRunning);
		}

		[Fact]
		public void DailyCountsDaysFromItsStart()
		{
			ScheduleDaily daily = new ScheduleDaily { DayCount = 3, RunningTimeOfDay = Midnight };
			daily.DateStartEndSettings.StartDate = DateTime.Today.AddDays(-10);
			// Every 3 days from 10 days back gives runs on days -10, -7, -4, -1 and 2, so the last
			// run was yesterday and the next is in two days.
			Assert.Equal(DateTime.Today.AddDays(-1), daily.PreviousRunning);
			Assert.Equal(DateTime.Today.AddDays(2), daily.NextRunning);
			Assert.Throws<ArgumentException>(() => daily.DayCount = 0);
		}

		[Fact]
		public void WeeklyRunsOnItsDaysOfTheCulturesWeek()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Set to en-US, whose weeks start on Sunday, so the week counting does not depend on
			// the machine's culture; finally restores the caller's culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			try
			{
				// DayOfWeek numbers Sunday as 0, matching the RunningDays index that Weekly sets.
				int t = (int)DateTime.Today.DayOfWeek;
				TimeSpan lastSecond = new TimeSpan(23, 59, 59);
				// Today at 23:59:59 is still ahead unless the test runs in the day's last second.
				Assert.Equal(DateTime.Today.Add(lastSecond), Weekly(1, 30, lastSecond, t, 6).NextRunning);
				Assert.Equal(DateTime.Today, Weekly(1, 30, Midnight, t, 5).PreviousRunning);
				// With every 2 weeks from 28 days back, 28 days is 4 whole weeks, so today's week
				// is a running week.
				Assert.Equal(DateTime.Today, Weekly(2, 28, Midnight, t).PreviousRunning);
				// Only tomorrow's weekday is set, with % 7 wrapping Saturday to Sunday, so the
				// last run fell on that weekday six days ago.
				Assert.Equal(DateTime.Today.AddDays(-6), Weekly(1, 30, Midnight, (t + 1) % 7).PreviousRunning);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		private static ScheduleWeekly Weekly(int weekCount, int daysBack, TimeSpan time, params int[] days)
		{
			ScheduleWeekly weekly = new ScheduleWeekly { WeekCount = weekCount, RunningTimeOfDay = time, RunningDays = new bool[7] };
			weekly.DateStartEndSettings.StartDate = DateTime.Today.AddDays(-daysBack);
			foreach (int day in days)
			{
				weekly.RunningDays[day] = true;
			}
			return weekly;
		}

		[Fact]
		public void MonthlyRunsOnItsDayOfTheMonth()
		{
			ScheduleMonthly monthly = new ScheduleMonthly { DayCount = 1, RunningTimeOfDay = Midnight };
			monthly.DateStartEndSettings.StartDate = DateTime.Today.AddMonths(-3);
			DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
			// DayCount 1 is the first of the month, so the last run is this month's first at
			// midnight and the next is next month's first.
			Assert.Equal(first, monthly.PreviousRunning);
			Assert.Equal(first.AddMonths(1), monthly.NextRunning);
			Assert.Throws<ArgumentException>(() => monthly.DayCount = 0);
		}

		[Fact]
		public void ClonesKeepTheirOwnDaysAndMonths()
		{
			ScheduleWeekly weekly = new ScheduleWeekly();
			((ScheduleWeekly)weekly.Clone()).RunningDays[0] = false;
			ScheduleMonthly monthly = new ScheduleMonthly();
			((ScheduleMonthly)monthly.Clone()).RunningMonths[0] = false;
			Assert.True(weekly.RunningDays[0]);
			Assert.True(monthly.RunningMonths[0]);
		}

		[Fact]
		public void SchedulesWithoutARunningDayHaveNoNextRun()
		{
			Assert.Equal(DateTime.MinValue, Weekly(1, 0, Midnight).NextRunning);
			ScheduleMonthly monthly = new ScheduleMonthly { DayCount = 31, RunningMonths = new bool[12] };
			// Day 31 in February alone never occurs, so there is no next run.
			monthly.RunningMonths[1] = true;
			Assert.Equal(DateTime.MinValue, monthly.NextRunning);
		}

		[Fact]
		public void CollectionSkipsJobsWithoutARun()
		{
			ScheduleJob tomorrow = new ScheduleJob { ScheduleSettings = new ScheduleOnce { RunOn = DateTime.Today.AddDays(1) } };
			ScheduleJob yesterday = new ScheduleJob { ScheduleSettings = new ScheduleOnce { RunOn = DateTime.Today.AddDays(-1) } };
			// A once job for yesterday has no next run, and one for tomorrow has no previous run,
			// so each query picks the same job whatever the order of adding.
			Assert.Same(tomorrow, new ScheduleJobCollection { tomorrow, yesterday }.NextRunningJob);
			Assert.Same(yesterday, new ScheduleJobCollection { yesterday, tomorrow }.PreviousRunningJob);
		}
	}
}
