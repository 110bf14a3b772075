namespace GravadorDeAudio.Config
{
    /// <summary>None, the zero value, is a scheduler with nothing planned.</summary>
    internal enum ScheduleState { None = 0, Waiting, Starting, Recording, Completed, Missed, Cancelled, Failed }

    /// <summary>None, the zero value, is a poll with nothing to do.</summary>
    internal enum ScheduleCommand { None = 0, Start, Stop, Missed }
}
