/*
 * Extends a list of jobs with two queries that pick the job whose schedule fires soonest and the
 * one that fired most recently. Both read each job's settings live, so the answers depend on the
 * current clock and can change between calls.
 */
using System;
using System.Collections.Generic;

namespace GarsaLio.GalvoNix
{
  public   class ScheduleJobCollection : List<ScheduleJob>
    {
        /// <summary>
        /// Gets the ScheduleJob object which has the earlest execute time
        /// </summary>
            public ScheduleJob NextRunningJob
            {
                get
                {
                    // MinValue means two things here: no candidate has been found yet, and, when
                    // NextRunning returns it, the job has no future run.
                    DateTime nextDateTime = DateTime.MinValue;
                    ScheduleJob retVal=null;
                    foreach (var item in this)
                    {
                        DateTime nextRunning = item.ScheduleSettings.NextRunning;
                        // While no candidate exists, each job's value is taken as the seed, and
                        // only a real time sets the result. For example, with values MinValue,
                        // 10:00 and 09:00, the second job seeds at 10:00 and the third replaces
                        // it.
                        if (nextDateTime == DateTime.MinValue)
                        {
                            nextDateTime = nextRunning;
                            if (nextRunning != DateTime.MinValue)
                            {
                                retVal = item;
                            }
                        }
                        else
                        {
                            // Because the comparison is strict, ties keep the job that appears
                            // earlier in the list.
                            if (nextRunning != DateTime.MinValue && nextDateTime > nextRunning)
                            {
                                nextDateTime = nextRunning;
                                retVal = item;
                            }

                        }
                    }

                    // The result is null when the list is empty or no job has a future run.
                    return retVal;
                }

            }

            /// <summary>
            /// Returns the ScheduleJob object which has the most recent execution time
            /// </summary>
            public ScheduleJob PreviousRunningJob
            {
                get
                {
                    // This mirrors NextRunningJob: MaxValue means no candidate yet, or that the
                    // job has no past run, and the latest past time wins.
                    DateTime previousDateTime = DateTime.MaxValue;
                    ScheduleJob retVal = null;
                    foreach (var item in this)
                    {
                        DateTime previousRunning = item.ScheduleSettings.PreviousRunning;
                        if (previousDateTime == DateTime.MaxValue)
                        {
                            previousDateTime = previousRunning;
                            if (previousRunning != DateTime.MaxValue)
                            {
                                retVal = item;
                            }
                        }
                        else
                        {
                            // Because the comparison is strict, ties keep the earlier job in the
                            // list.
                            if (previousRunning != DateTime.MaxValue && previousDateTime < previousRunning)
                            {
                                previousDateTime = previousRunning;
                                retVal = item;
                            }

                        }
                    }
                    // The result is null when the list is empty or no job has run yet.
                    return retVal;
                }

            }
        
    }
}
