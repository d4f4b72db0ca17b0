/*
 * Groups the error conditions as empty exception types that carry no message, so callers catch
 * Return.X by its type and map it to an outcome.
 */
using System;

namespace Lannoro.Client
{
    // the exceptions that the client throws and catches as Return.X
    sealed class Return
    {
        public class AccessDenied : Exception { }
        public class CorruptedData : Exception { }
        public class FileNotFound : Exception { }
        public class WhitelistNotFound : Exception { }
        public class DeviceIDError : Exception { }
        public class ValidationError : Exception { }
        public class ExpiredError : Exception { }
        public class ClockError : Exception { }
        public class NoConnection : Exception { }
    }
}
