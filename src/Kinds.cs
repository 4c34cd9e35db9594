namespace Teltalor
{
    /// <summary>What the tray, the dashboard and the status text are showing.</summary>
    internal enum TrayState { Starting, UpToDate, Syncing, Waiting, Problem, Paused, Offline, SignInFailed, Updating }

    /// <summary>Which kind of problem a Problem state is, for its card and its button.</summary>
    internal enum ProblemKind { Generic, NoRoom, TooLarge, CannotServe, RestartPc }

    /// <summary>Why a Waiting state is waiting.</summary>
    internal enum WaitKind { None, Settling, BusyDrive, Retry }

    /// <summary>The look of a notice.</summary>
    internal enum ToastKind { Info, Success, Warning, Problem, Update }

    /// <summary>The line glyphs the windows and the tray draw; None has no glyph of its own.</summary>
    internal enum GlyphKind { None, UpToDate, Syncing, Waiting, Problem, Paused, Done, Down, Up, Next, Success, Update, Info }

    /// <summary>How an engine run ended, read from its exit code and output.</summary>
    internal enum SyncOutcome
    {
        Success, SuccessWithConflicts, NeedsResync, FileTooLarge, FileUnavailable, NoRoom,
        OnlineOnlyUnread, Stopped, TooManyDeletes, AuthFailed, Offline, Error
    }

    /// <summary>What the change check decided about a scheduled sync.</summary>
    internal enum CheckDecision { Sync, Skip, Wait }

    /// <summary>Where one part of the first download stands.</summary>
    internal enum PartState { Waiting, Now, Done }

    /// <summary>Why a call to the drive failed.</summary>
    internal enum OdFail { NotFound, Denied, Busy, Broken, Dropped, Refused }
}
