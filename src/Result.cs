namespace Lannoro.Client
{
    // the outcome of a synchronization, as Sync.Tick returns it
    enum Result
    {
        Ok,
        SyncInProgress,
        Aborted,
        ConnectionFailed,
        NoConnection,
        UnknownDevice,
        UnsupportedVersion,
        WhiteListNotFound,
        CorruptedData,
        DeviceIDError,
        ValidationError,
        ExpiredError,
        ClockError,
        AccessDenied,
        Unknown
    }

    // the user's answer when asked to download or update scenarios
    enum SyncAnswer
    {
        Confirm,
        Cancel,
        // keep the current files and go on
        Deny
    }
}
