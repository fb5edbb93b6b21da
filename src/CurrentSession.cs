/*
 * Holds session values as static properties, so one set is shared by all code in the process; the
 * ints start at zero and the flags at false until assigned.
 */
namespace TopSpinApp
{
    public static class CurrentSession
    { 
            static public int CwRemaining { get; set; }
            static public int CCWRemaining { get; set; }
            static public int RemainingRevs { get; set; }
            static public bool IsCW { get; set; }
            static public bool IsCCW { get; set; }
            static public bool IncomingDir { get; set; }
            static public int ShouldGoDirection { get; set; }
            static public int TimerVal { get; set; }
            static public int PeakNum { get; set; }
    }
}
