/*
 * Key strings for the manager's query handlers; the scheduler registers ScheduleDelay to report
 * its delay and mode.
 */
namespace Ixrodor {
    public static class NetworkQueries {
        public const string UpTime = "APP/UPTIME";
        public const string LiveMode = "UI/LIVEMODE";
        public const string ScheduleDelay = "SCHED/DELAY";

        public const string SystemVersion = "SYS/VERSION";
        public const string ProcessorCount = "SYS/PROCCOUNT";
    }

    public enum SubsystemType {
        DataManager,
        Channel2,
        PeerToPeerNetwork
    }
}
