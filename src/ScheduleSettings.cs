using System;
using System.Threading;
using System.Xml.Serialization;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// Base class for task settings of running jobs
    /// </summary>
    public abstract class ScheduleSettings : ICloneable
    {
        #region Fields

        private TimeSpan runningTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0);

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Gets The ScheduleRepeatMode of current task job
        /// </summary>
        public abstract ScheduleRepeatMode ScheduleRepeatMode { get; }
      
      
        /// <summary>
        /// Gets the running time of day the task will be executed
        /// </summary>
        [XmlIgnore]
        public TimeSpan RunningTimeOfDay
        {
            get { return runningTime; }
            set { runningTime = value; }
        }

        /// <summary>
        /// Gets the next running time of day the task will be executed
        /// </summary>
        public  virtual  DateTime NextRunning
        {
            get { return DateTime.MinValue; }
        }

        /// <summary>
        /// Gets the previous running time of day the task was executed
        /// </summary>
        public virtual DateTime PreviousRunning
        {
            get { return DateTime.MaxValue; }
        }
     
      
        /// <summary>
        /// gets or sets the encoded running time
        /// </summary>
        public string EncodedRunningTime
        {
            get { return RunningTimeOfDay.ToString(); }
            set
            {
                TimeSpan newValue;
                if (TimeSpan.TryParse(value, out newValue))
                {
                    RunningTimeOfDay = newValue;
                }
            }
        }

        #endregion // Properties

        #region ICloneable Members

        /// <summary>
        /// Computes a deep copy
        /// </summary>
        /// <returns>deep copy</returns>
        public virtual ScheduleSettings Clone()
        {
            return (ScheduleSettings)this.MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion
    }

    /// <summary>
    /// Once running Job
    /// </summary>
    public class ScheduleOnce : ScheduleSettings
    {
        private DateTime runOn = DateTime.Now.Date;

        /// <summary>
        /// Gets or sets the running date//time of the job once
        /// </summary>
        public DateTime RunOn
        {
            get { return runOn; }
            set { runOn = value; }
        }
     
        /// <summary>
        /// Gets The ScheduleRepeatMode of current task job
        /// </summary>
        public override ScheduleRepeatMode ScheduleRepeatMode
        {
            get { return ScheduleRepeatMode.Once; }
        }

        /// <summary>
        /// Overriden. Gets the next running (returns MinValue if the task does not should be executed in the future; 
        /// </summary>
        public override DateTime NextRunning
        {
            get
            {
                var nextRun = this.RunOn.Add(this.RunningTimeOfDay);
                if (nextRun <= DateTime.Now)
                {
                    nextRun = base.NextRunning;
                }

               
                return nextRun;
            }
        }

        /// <summary>
        /// Gets the previous running  (retunrs maxvalue if the task will be executed only once)
        /// gets date.minvalue if the task will be executed in the future
        /// </summary>
        public override DateTime PreviousRunning
        {
            get
            {
                var nextRun = this.RunOn.Add(this.RunningTimeOfDay);
                if (nextRun >= DateTime.Now)
                {
                    nextRun = base.PreviousRunning;
                }


                return nextRun;
            }
        }

        
        
    }

    /// <summary>
    /// Models the daily running schedule settings
    /// </summary>
    public class ScheduleDaily : ScheduleSettings
    {
        private int dayCount = 1;

        private DateStartEndSettings dateStartEndSettings = new DateStartEndSettings();

        /// <summary>
        /// Gets or sets the number of days between two running
        /// </summary>
        public int DayCount
        {
            get { return dayCount; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("The value must be larger than 0");
                }
                dayCount = value;
            }
        }

        /// <summary>
        /// Gets or Sets the start and end running date
        /// </summary>
        public DateStartEndSettings DateStartEndSettings
        {
            get
            {
                return dateStartEndSettings;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                dateStartEndSettings = value;
            }
        }
      
        /// <summary>
        /// Gets The ScheduleRepeatMode of current task job
        /// </summary>
        public override ScheduleRepeatMode ScheduleRepeatMode
        {
            get { return ScheduleRepeatMode.Daily; }
        }

        /// <summary>
        /// Computes a deep copy of the ScheduleDaily object
        /// </summary>
        /// <returns>deep copy of the object</returns>
        public override ScheduleSettings Clone()
        {
            ScheduleDaily obj = (ScheduleDaily)base.Clone();
            obj.DateStartEndSettings = this.DateStartEndSettings.Clone();

            return obj;
        }

        /// <summary>
        /// overriden property, to calculate the next running time of the job setted to run daily
        /// </summary>
        public override DateTime NextRunning
        {
            get
            {
                var dateTimeToWaitFor = this.PreviousRunning;
                if (dateTimeToWaitFor == DateTime.MaxValue)
                {
                    dateTimeToWaitFor = this.DateStartEndSettings.StartDate.Add(this.RunningTimeOfDay);
                }
                if (dateTimeToWaitFor < DateTime.Now)
                {
                    dateTimeToWaitFor = dateTimeToWaitFor.AddDays(this.DayCount);
                }
                if (dateTimeToWaitFor.Date > this.DateStartEndSettings.EndDate && !this.DateStartEndSettings.IsEndless)
                {
                    dateTimeToWaitFor = base.NextRunning;
                }
                return dateTimeToWaitFor;
            }
        }

        /// <summary>
        /// overriden property, to calculate the previous running time of the job setted to run daily
        /// </summary>
        public override DateTime PreviousRunning
        {
            get
            {
                DateTime currentDate = DateTime.Today;
                DateTime previousRun;

                if (DateTime.Now < this.DateStartEndSettings.StartDate.Add(this.RunningTimeOfDay))
                {
                    previousRun = base.PreviousRunning;
                }
                else
                {
                    if (currentDate > this.DateStartEndSettings.EndDate && !this.DateStartEndSettings.IsEndless)
                        currentDate = this.DateStartEndSettings.EndDate;

                    TimeSpan span = currentDate.Subtract(this.DateStartEndSettings.StartDate);
                    int daysSpan = (int)span.TotalDays;
                    int daysDif = daysSpan % this.DayCount;
                    previousRun = currentDate.AddDays(-daysDif);
                    previousRun = previousRun.Add(this.RunningTimeOfDay);

                    if (previousRun > DateTime.Now)
                    {
                        previousRun = previousRun.AddDays(-this.DayCount);
                    }
                    if (previousRun < this.DateStartEndSettings.StartDate)
                    {
                        previousRun = base.PreviousRunning;
                    }
                }

                return previousRun;
            }
        }
        
    }

    /// <summary>
    /// Weekly executing GarsaLio task
    /// 
    /// </summary>
    public class ScheduleWeekly : ScheduleSettings
    {
        private int weekCount = 1;
        
         private bool[] runningDays = {true,true,true,true,true,true,true};

        private DateStartEndSettings dateStartEndSettings = new DateStartEndSettings();

        /// <summary>
        /// Gets or sets the number of weeks untill the GarsaLio task will be executed
        /// </summary>
        public int WeekCount
        {
            get { return weekCount; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("The passed value must be larger than 0");
                }
                 weekCount = value;
            }
        }

        /// <summary>
        /// Gets or sets a array of boolean values showing if the GarsaLio task sects running in a certain day
        /// </summary>
        public bool[] RunningDays
        {
            get { return runningDays; }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                if (value.Length != 7)
                {
                    throw new IndexOutOfRangeException("The length of passed array must be equal with 7");
                }
                runningDays = value;
            }
        }

        /// <summary>
        /// Gets or sets the Stat and End date settings
        /// </summary>
        public DateStartEndSettings DateStartEndSettings
        {
            get
            {
                return dateStartEndSettings;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                dateStartEndSettings = value;
            }
        }
      
        /// <summary>
        /// Gets The ScheduleRepeatMode of current task job
        /// </summary>
        public override ScheduleRepeatMode ScheduleRepeatMode
        {
            get { return ScheduleRepeatMode.Weekly; }
        }

        /// <summary>
        /// Computes a deep copy of the current ScheduleWeekly object
        /// </summary>
        /// <returns>deep copy of this</returns>
        public override ScheduleSettings Clone()
        {
            ScheduleWeekly obj = (ScheduleWeekly)base.Clone();
            obj.DateStartEndSettings = this.DateStartEndSettings.Clone();
            obj.RunningDays = (bool[])this.RunningDays.Clone();

            return obj;
        }


        /// <summary>
        /// returns the date time when the job was last started
        /// </summary>
        public override DateTime PreviousRunning
        {
            get
            {
                DateTime retVal = DateTime.MinValue;
                if (DateTime.Today < this.DateStartEndSettings.StartDate)
                {
                    retVal = base.PreviousRunning;
                }
                else
                {
                    DateTime startWeek = this.GetDateOfFirstDayOfWeek(this.DateStartEndSettings.StartDate);
                    DateTime thisWeek = this.GetDateOfFirstDayOfWeek(DateTime.Today);
                    TimeSpan span = thisWeek.Subtract(startWeek);
                    int spanWeeks = (int)span.TotalDays / 7;
                    DateTime periodStart = startWeek.AddDays((spanWeeks / this.WeekCount) * this.WeekCount * 7);
                    int i = 6;
                    while (retVal == DateTime.MinValue && periodStart >= startWeek)
                    {
                        DateTime runTime = periodStart.AddDays(i).Add(this.RunningTimeOfDay);
                        if (this.RunningDays[i] && runTime < DateTime.Now && runTime >= this.DateStartEndSettings.StartDate)
                        {
                            if (this.DateStartEndSettings.IsEndless || this.DateStartEndSettings.EndDate>=runTime)
                            {
                                retVal = runTime;
                            }
                            else
                            {
                                i--;
                            }
                        }
                        else
                        {
                            i--;
                        }
                        if (i < 0)
                        {
                            i = 7 + i;
                            periodStart = periodStart.AddDays(-7 * this.WeekCount);
                        }
                    }

                    if (retVal == DateTime.MinValue)
                    {
                        retVal = base.PreviousRunning;
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// overriden property, to calculate the next running time of the job setted to run weekly
        /// </summary>
        public override DateTime NextRunning
        {
            get
            {
                DateTime retVal = DateTime.MinValue;
                if (DateTime.Today > this.DateStartEndSettings.EndDate && !this.DateStartEndSettings.IsEndless)
                {
                    retVal = base.NextRunning;
                }
                else
                {
                    DateTime startWeek = this.GetDateOfFirstDayOfWeek(this.DateStartEndSettings.StartDate);
                    DateTime thisWeek = this.GetDateOfFirstDayOfWeek(DateTime.Today);
                    int spanWeeks = 0;
                    if (thisWeek >= startWeek)
                    {
                        TimeSpan span = thisWeek.Subtract(startWeek);
                        spanWeeks = (int)span.TotalDays / 7;
                    }

                    DateTime periodStart;
                    if (spanWeeks % this.WeekCount != 0)
                    {
                        periodStart = startWeek.AddDays((spanWeeks / this.WeekCount) * this.WeekCount * 7);
                    }
                    else
                    {
                        periodStart = startWeek.AddDays(spanWeeks * 7);
                    }

                    int i = 0;

                    while (retVal == DateTime.MinValue && Array.IndexOf(this.RunningDays, true) >= 0)
                    {
                        for (int j = 0; j < this.RunningDays.Length && retVal == DateTime.MinValue; j++)
                        {
                            DateTime runTime = periodStart.AddDays(i).Add(this.RunningTimeOfDay);

                            if (this.RunningDays[i] && runTime > DateTime.Now && runTime >= this.DateStartEndSettings.StartDate)
                            {
                                if (this.DateStartEndSettings.IsEndless || this.DateStartEndSettings.EndDate >= runTime)
                                {
                                    retVal = runTime;
                                }
                                else
                                {
                                    i++;
                                    if (i > 6)
                                    {
                                        i = 0;
                                    }
                                }
                            }
                            else
                            {
                                i++;
                                if (i > 6)
                                {
                                    i = 0;
                                }
                            }
                        }

                        if (retVal == DateTime.MinValue)
                        {
                            periodStart = periodStart.AddDays(7 * this.WeekCount);
                        }

                        if (this.DateStartEndSettings.EndDate < periodStart && !this.DateStartEndSettings.IsEndless)
                        {
                            break;
                        }
                    }

                    if (retVal > this.DateStartEndSettings.EndDate.Add(this.RunningTimeOfDay) && !this.DateStartEndSettings.IsEndless)
                    {
                        retVal = base.NextRunning;
                    }
                }

                return retVal;
            }
        }

        private DateTime GetDateOfFirstDayOfWeek(DateTime date)
        {
            int firstDayOfWeek = (int)Thread.CurrentThread.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            int dayOfWeek = (int)date.DayOfWeek;
            int offsetDays = firstDayOfWeek - dayOfWeek;
            if (offsetDays > 0)
            {
                offsetDays = offsetDays - 7;
            }
            return date.AddDays(offsetDays);
        }

        
    }

    /// <summary>
    /// monthly scheduler data
    /// </summary>
    public class ScheduleMonthly : ScheduleSettings
    {
        #region Fields

        private bool isSpecial;
        private int dayCount = 1;
        private DayOfWeek dayOfWeek = DayOfWeek.Monday;
        private WeeklyScheduleDayIndex dayIndex;
        private bool[] runningMonths = {true, true, true, true, true, true, true, true, true, true, true, true};

        private DateStartEndSettings dateStartEndSettings = new DateStartEndSettings();

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Gets or Sets a value indicating that the schedule uses the special datetime settings defined by properties like:Day of week, day index, running months
        /// if the value is false, the schedule uses the custom datetime defined by day index, and running months properties
        /// </summary>
        public bool IsSpecial
        {
            get { return isSpecial; }
            set { isSpecial = value; }
        }

        /// <summary>
        /// Gets or sets the common day index od the month
        /// </summary>
        public int DayCount
        {
            get { return dayCount; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("This property must be larger than 0");
                }
                dayCount = value;
            }
        }

        /// <summary>
        /// Gets or Sets The day of week the job runs
        /// </summary>
        public DayOfWeek DayOfWeek
        {
            get { return dayOfWeek; }
            set { dayOfWeek = value; }
        }

        /// <summary>
        /// Gets or sets the index of the day on week (e.g the second Saturday) the job runs in the selected months
        /// </summary>
        public WeeklyScheduleDayIndex DayIndex
        {
            get { return dayIndex; }
            set { dayIndex = value; }
        }

        /// <summary>
        /// Gets or Sets a list of 12 values indicating the running month
        /// </summary>
        public bool[] RunningMonths
        {
            get
            {
                return runningMonths;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                if (value.Length != 12)
                {
                    throw new IndexOutOfRangeException("The length of passed array must be 12");
                }
                runningMonths = value;
            }
        }

        /// <summary>
        /// Gets or Sets the start and end calendar dates of the running period
        /// </summary>
        public DateStartEndSettings DateStartEndSettings
        {
            get
            {
                return dateStartEndSettings;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                dateStartEndSettings = value;
            }
        }
   

        /// <summary>
        /// Gets The ScheduleRepeatMode of current task job
        /// </summary>
        public override ScheduleRepeatMode ScheduleRepeatMode
        {
            get { return ScheduleRepeatMode.Monthly; }
        }
      

        #endregion // Properties

        #region Overriden Methods

        /// <summary>
        /// Computes a deep copy of the object
        /// </summary>
        /// <returns>deep copy of the project</returns>
        public override ScheduleSettings Clone()
        {
            var obj = (ScheduleMonthly)base.Clone();
            obj.DateStartEndSettings = this.DateStartEndSettings.Clone();
            obj.RunningMonths = (bool[])this.RunningMonths.Clone();

            return obj;
        }

        #endregion // Overriden Methods

        #region Custom Properties

        /// <summary>
        /// returns the date time when the job was last started
        /// </summary>
        public override DateTime PreviousRunning
        {
            get
            {
                DateTime retVal = DateTime.MinValue;
                if (DateTime.Today < this.DateStartEndSettings.StartDate)
                {
                    retVal = base.PreviousRunning;
                }
                else
                {
                    DateTime scanDate = DateTime.Today > this.DateStartEndSettings.EndDate && !this.DateStartEndSettings.IsEndless ?
                        this.DateStartEndSettings.EndDate : DateTime.Today;
                   
                    while (retVal == DateTime.MinValue && scanDate >= this.DateStartEndSettings.StartDate)
                    {

                        DateTime runningDay = this.RunningDayInMonth(scanDate.Year, scanDate.Month);
                        if (runningDay == DateTime.MinValue || runningDay > scanDate)
                        {
                            scanDate = scanDate.AddMonths(-1);
                            scanDate = scanDate.AddDays(DateTime.DaysInMonth(scanDate.Year, scanDate.Month) - scanDate.Day);
                        }
                        else if (runningDay.Add(this.RunningTimeOfDay) <= DateTime.Now)
                        {
                            retVal = runningDay.Add(this.RunningTimeOfDay);
                        }
                        else
                        {
                            scanDate = scanDate.AddMonths(-1);
                            scanDate = scanDate.AddDays(DateTime.DaysInMonth(scanDate.Year, scanDate.Month) - scanDate.Day);
                        }
                    }
                    if (retVal == DateTime.MinValue)
                    {
                        retVal = base.PreviousRunning;
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// returns the date time when the job will be started next
        /// </summary>
        public override DateTime NextRunning
        {
            get
            {
                DateTime retVal = DateTime.MinValue;
                if (DateTime.Today > this.DateStartEndSettings.EndDate && !this.DateStartEndSettings.IsEndless)
                {
                    retVal = base.NextRunning;
                }
                else
                {
                    DateTime scanDate = DateTime.Today < this.DateStartEndSettings.StartDate ?
                                     this.DateStartEndSettings.StartDate : DateTime.Today;
                    while (retVal == DateTime.MinValue
                        && (scanDate <= this.DateStartEndSettings.EndDate || this.DateStartEndSettings.IsEndless)
                        && scanDate.Year < DateTime.MaxValue.Year)
                    {
                        DateTime runningDay = this.RunningDayInMonth(scanDate.Year, scanDate.Month);

                        if (runningDay == DateTime.MinValue || runningDay < scanDate)
                        {
                            scanDate = scanDate.AddDays(DateTime.DaysInMonth(scanDate.Year, scanDate.Month) - scanDate.Day + 1);
                        }
                        else if (runningDay.Add(this.RunningTimeOfDay) > DateTime.Now)
                        {
                            retVal = runningDay.Add(this.RunningTimeOfDay);
                        }
                        else
                        {
                            scanDate = scanDate.AddDays(DateTime.DaysInMonth(scanDate.Year, scanDate.Month) - scanDate.Day + 1);
                        }
                    }
                    if (retVal == DateTime.MinValue)
                    {
                        retVal = base.NextRunning;
                    }
                }
                return retVal;
            }
        }

        #endregion // Custom Properties

        #region Private Methods

        private DateTime RunningDayInMonth(int year, int month)
        {
            DateTime retVal = DateTime.MinValue;

            if (this.RunningMonths[month - 1])
            {
                if (this.IsSpecial)
                {
                    DateTime firstOfMonth = new DateTime(year, month, 1);
                    int startDow = (int)firstOfMonth.DayOfWeek;
                    int runningDow = (int)this.DayOfWeek;
                    if (runningDow > startDow)
                    {
                        retVal = firstOfMonth.AddDays(runningDow - startDow);
                    }
                    else if (runningDow < startDow)
                    {
                        retVal = firstOfMonth.AddDays(7 - startDow + runningDow);
                    }
                    else
                    {
                        retVal = firstOfMonth;
                    }
                    if (this.DayIndex == WeeklyScheduleDayIndex.Last)
                    {
                        while (retVal.Month == month)
                        {
                            retVal = retVal.AddDays(7);
                        }
                        retVal=retVal.AddDays(-7);
                    }
                    else
                    {
                        retVal = retVal.AddDays((int)this.DayIndex*7);
                        if (retVal.Year != year || retVal.Month != month)
                            retVal = DateTime.MinValue;

                    }
                }
                else
                {
                    if (DateTime.DaysInMonth(year, month) >= this.DayCount)
                        retVal = new DateTime(year, month, this.DayCount);

                }
            }
            return retVal;
        }
        #endregion // Private Methods
    }

    /// <summary>
    /// Stores the Start and end date settings for a scheduler.
    /// </summary>
    public class DateStartEndSettings : ICloneable
    {
        #region Fields

        private DateTime startDate = DateTime.Now.Date;
        private DateTime endDate = DateTime.Now.Date.AddMonths(1);

        private bool isEndless = true;

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Gets or Sets the start date of the schedule
        /// </summary>
        public DateTime StartDate
        {
            get { return startDate; }
            set { startDate = value; }
        }

        /// <summary>
        /// Gets or Sets the end date pf the schedule
        /// </summary>
        public DateTime EndDate
        {
            get { return endDate; }
            set { endDate = value; }
        }

        /// <summary>
        /// Gets a value indicating that the scheduler job should continue the job until is turne off (default-true)
        /// </summary>
        public bool IsEndless
        {
            get { return isEndless; }
            set { isEndless = value; }
        }

        #endregion // Properties

        #region ICloneable Members

        /// <summary>
        /// Computes a deep copy of the object
        /// </summary>
        /// <returns>deep copy</returns>
        public DateStartEndSettings Clone()
        {
            return (DateStartEndSettings)this.MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion

      
    }
}
