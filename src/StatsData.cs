/*
 * Defines one stored session result as a Realm object keyed by a date-time string, with RPM, time,
 * direction and revolution figures plus a user title and notes.
 */
using System;
using Realms;
namespace TopSpinApp
{
    /// <summary>
    /// Keeps every member from being removed by the linker, so Realm can still map each property.
    /// </summary>
    [Realms.Preserve(AllMembers = true)]
    public class StatsData : RealmObject
    {
        /// <summary>
        /// Copies the measured fields and the primary key but clears title, notes and HasNotes; the
        /// new object is unmanaged, and adding it beside the original clashes on the shared key.
        /// </summary>
        public StatsData(StatsData d)
        {
            SessionNumber = d.SessionNumber;
            DateAndTimeCompleted = d.DateAndTimeCompleted;
            DatetimeStringKey = d.DatetimeStringKey;
            PeakRPM = d.PeakRPM;
            AverageRPM = d.AverageRPM;
            TimeElapsed = d.TimeElapsed;
            Direction = d.Direction;
            Revs = d.Revs;
            SessionTitle = "";
            Notes = "";
            HasNotes = false;

        }

        public StatsData()
        {

        }
        public int SessionNumber
        {
            get; set;
        }

        public DateTimeOffset DateAndTimeCompleted
        {
            get; set;
        }

        [PrimaryKey]
        public string DatetimeStringKey
        {
            get;set;
        }

         public int PeakRPM // Max RPM
        {
            get;set;
        }

        public int AverageRPM
        {
            get;set;
        }

        public double TimeElapsed
        {
            get; set;
        }

        public int Direction // Clock Direction
        {
            get; set;
        }

         public int Revs
        {
            get;set;
        }

        public string SessionTitle
        {
            get;set;
        }

        public string Notes
        {
            get;set;
        }

        public bool HasNotes
        {
            get;set;
        }
    }
}
