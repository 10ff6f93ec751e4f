/*
 * Day records of punches with worked and expected time, rolled up into PeriodStats that can absorb
 * single days or other stats, so months and years each hold one.
 */
using System;
using System.Collections.Generic;

namespace RallaVan
{
    internal sealed class Punch
    {
        public DateTime In;
        public DateTime? Out;
    }

    internal sealed class DayRecord
    {
        public DateTime Date;
        public List<Punch> Punches;
        public string Holiday;
        public DayKind Kind;
        public TimeSpan Worked;
        public TimeSpan Expected;

        public bool IsIncident
        {
            // Both Missing and Incident kinds count as incidents.
            get { return Kind == DayKind.Missing || Kind == DayKind.Incident; }
        }
    }

    internal sealed class PeriodStats
    {
        public TimeSpan Total;
        public int WorkedDays;
        public int Incidents;

        public TimeSpan Average
        {
            // Averages over days with positive worked time only, truncating ticks; 16h over 2 days
            // gives 8h, and zero days gives zero.
            get { return WorkedDays == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(Total.Ticks / WorkedDays); }
        }

        public void Add(DayRecord d)
        {
            Total += d.Worked;
            // A day with no worked time still adds to incidents but not to the average's divisor.
            if (d.Worked > TimeSpan.Zero) WorkedDays++;
            if (d.IsIncident) Incidents++;
        }

        /// <summary>
        /// Summing raw totals keeps Average weighted by days: 40h/5 plus 10h/1 gives 50h/6, about
        /// 8h20m.
        /// </summary>
        public void Add(PeriodStats other)
        {
            Total += other.Total;
            WorkedDays += other.WorkedDays;
            Incidents += other.Incidents;
        }
    }

    internal sealed class MonthData
    {
        public int Year;
        public int Month;
        public List<DayRecord> Days = new List<DayRecord>();
        public PeriodStats Stats = new PeriodStats();
    }

    internal sealed class YearData
    {
        public int Year;
        public List<MonthData> Months = new List<MonthData>();
        public PeriodStats Stats = new PeriodStats();
    }
}
