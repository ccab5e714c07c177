/*
 * Declares integer codes for log entry kinds, processing steps and threads, with no logic; every
 * value is set explicitly, so reordering members leaves the numbers unchanged.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseLog
{
    [System.FlagsAttribute()]
    public enum LogType
    {
        Success = 1,
        Failure = 2,
        Status  = 3,
        StartOfStep = 4,
        EndOfStep = 5
        

    }

    /// <summary>
    /// Steps run from 1 to 35 without gaps; adding new steps at the end keeps every existing number
    /// tied to the same name.
    /// </summary>
    public enum StepType
    {
        Schedule  = 1,
        Email  = 2,
        OCR  = 3,
        PSV  = 4,
        NPDBRecv  = 5,
        NPDBSend  = 6,
        PrepareFax  = 7,
        SendFax  = 8,
        SendFaxEmail  = 9,
        OutboundFilter  = 10,
        OutboundTrack  = 11,
        OutboundLetter  = 12,
        NoRsp  = 13,
        Oppe  = 14,
        CleanupGARLADORServiceLog  = 15,
        Monitor  = 16,
        Main  = 17,
        CleanupActiveUser  = 18,
        CleanupRosterData  = 19,
        Cleanup  = 20,
        Outbound  = 21,
        Fax  = 22,
        NPDB  = 23,
        TimerInit  = 24,
        DeleteTempRecords  = 25,
        TimeZone  = 26,
        ClinicalAdvisorCleanup  = 27,
        Workflow  = 28,
        Graphs  = 29,
        CompressLetter  = 30,
        SendFaxAPI = 31,
        UpdatePatches = 32,
        ReporterTempTableCleanup = 33,
        UpdateInvalidEmailCount = 34,
        UpdateProvSurveySummary = 35

    }

    /// <summary>
    /// None of these enums names 0, so an unset field of any of them holds a value that matches no
    /// member.
    /// </summary>
    public enum ThreadType
    {
        ThreadA = 1,
        ThreadB  = 2,
        ThreadC  = 3,
        ThreadD  = 4,
        ThreadE  = 5
    }
}
